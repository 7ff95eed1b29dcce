/*
 * Keeps five banks of eight channel editors, lays them out in the window, saves and loads them as
 * files and exchanges them with a device over a serial port. DataSet owns the banks and turns them
 * into a 205-byte block: for each bank, five bytes per channel (three pattern bytes, brightness,
 * smoothing) followed by one speed byte. Connecting reads that block from the device with the
 * request "c" and loads it into the editors, then starts two 50 ms timers. The send timer writes
 * the whole block after "d"; the poll timer asks "a" and "b" for two 16-bit readings shown in Bar1
 * and Bar2, and may pick the bank from the first. Both timers and all serial calls run on the UI
 * dispatcher, and the poll timer is stopped around each read and write so replies do not mix.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CustomLibrary;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace light_controller
{
    internal class LightChannel
    {
        public LightChannel()
        {
            editor = new CustomControls.LightChannelEditor();
        }

        public CustomControls.LightChannelEditor editor;
    }

    /// <summary>
    /// One bank: eight channels labelled "CH 1" to "CH 8", its own speed knob and the toggle button
    /// that selects it.
    /// </summary>
    internal class DataBank
    {
        public DataBank(int index)
        {
            this.index = index;
            for (int i = 0; i < 8; i++)
            {
                lightChannels[i] = new LightChannel();
                lightChannels[i].editor.LabelText = "CH " + (i + 1).ToString();
            }
        }
        
        public int index;
        public int speed = 25;
        public CircularSLider speedSlider = new CircularSLider();
        public ToggleButton bankButton = new ToggleButton();
        public LightChannel[] lightChannels = new LightChannel[8];
    }

    internal class DataSet
    {
        public DataSet()
        {
            dataBanks = new DataBank[5];
            for (int i = 0; i < 5; i++)
            {
                // Every bank button shares the same three handlers, which find their bank by
                // comparing e.Source with each button.
                dataBanks[i] = new DataBank(i);
                dataBanks[i].bankButton.Click += BankButton_Click;
                dataBanks[i].bankButton.PreviewMouseMove += BankButton_MouseMove;
                dataBanks[i].bankButton.Drop += BankButton_Drop;
                dataBanks[i].bankButton.AllowDrop = true;
            }
        }

        private void BankButton_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 5; i++)
            {
                if (e.Source == dataBanks[i].bankButton)
                {
                    changeBank(i);
                }
            }
        }

        /// <summary>
        /// Dropping one bank's button on another selects the target bank and copies the dragged
        /// bank's values into it. Data of any type other than DataBank is ignored.
        /// </summary>
        private void BankButton_Drop(object sender, DragEventArgs e)
        {
            for (int i = 0; i < 5; i++)
            {
                if (e.Source == dataBanks[i].bankButton && e.Data.GetDataPresent(typeof(DataBank)))
                {
                    changeBank(i);
                    copyBank((DataBank)e.Data.GetData(typeof(DataBank)), dataBanks[i]);
                }
            }
        }

        private void BankButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                for (int i = 0; i < 5; i++)
                {
                    if (e.Source == dataBanks[i].bankButton)
                    {
                        // Carries the DataBank object itself as the drag data. DoDragDrop does not
                        // return until the drag ends.
                        DragDrop.DoDragDrop((DependencyObject)sender, dataBanks[i], DragDropEffects.Copy | DragDropEffects.Move);
                    }
                }  
            }
        }

        /// <summary>
        /// Builds the 205-byte block. Channel c of bank b starts at offset 41 * b + 5 * c and the
        /// bank's speed byte is at 41 * b + 40; for example, bank 1, channel 2 starts at 51. Each
        /// knob value is cast to a single byte.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] b = new byte[] { };

            for (int bank = 0; bank < 5; bank++)
            {
                for (int channel = 0; channel < 8; channel++)
                {
                    b = b.Concat(dataBanks[bank].lightChannels[channel].editor.dataBytes).ToArray();
                    b = b.Append((byte)dataBanks[bank].lightChannels[channel].editor.brightness.Value).ToArray();
                    b = b.Append((byte)dataBanks[bank].lightChannels[channel].editor.smoothing.Value).ToArray();
                }

                b = b.Append((byte)dataBanks[bank].speedSlider.Value).ToArray();
            }

            return b;
        }

        /// <summary>
        /// Reads the block in the same order as GetBytes, so it needs at least 205 bytes; any more
        /// are ignored. It writes dataBytes directly and does not refresh the switches, so callers
        /// follow it with updateButtonsFromData.
        /// </summary>
        public void SetBytes(byte[] bytes)
        {
            int index = 0;
            for (int bank = 0; bank < 5; bank++)
            {
                for (int channel = 0; channel < 8; channel++)
                {
                    dataBanks[bank].lightChannels[channel].editor.dataBytes[0] = bytes[index++];
                    dataBanks[bank].lightChannels[channel].editor.dataBytes[1] = bytes[index++];
                    dataBanks[bank].lightChannels[channel].editor.dataBytes[2] = bytes[index++];
                    dataBanks[bank].lightChannels[channel].editor.brightness.Value = bytes[index++];
                    dataBanks[bank].lightChannels[channel].editor.smoothing.Value = bytes[index++];
                }
                dataBanks[bank].speedSlider.Value = bytes[index++];
            }
        }

        /// <summary>
        /// All 40 editors sit in the same eight grid rows, so only the selected bank's editors and
        /// speed knob are made visible and every other bank's are hidden.
        /// </summary>
        public void changeBank(int index)
        {
            for (int bank = 0; bank < 5; bank++)
            {
                if (bank == index)
                {
                    dataBanks[bank].bankButton.IsChecked = true;
                    dataBanks[bank].speedSlider.Visibility = Visibility.Visible;
                }
                else
                {
                    dataBanks[bank].bankButton.IsChecked = false;
                    dataBanks[bank].speedSlider.Visibility = Visibility.Hidden;
                }

                for (int channel = 0; channel < 8; channel++)
                {
                    if (bank == index)
                    {
                        dataBanks[bank].lightChannels[channel].editor.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        dataBanks[bank].lightChannels[channel].editor.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// After the pattern bytes are copied, updateButtonsFromData is needed because the target's
        /// switches would otherwise still show its old pattern.
        /// </summary>
        public void copyBank(DataBank from, DataBank to)
        {
            to.speedSlider.Value = from.speedSlider.Value;

            for (int channel = 0; channel < 8; channel++)
            {
                to.lightChannels[channel].editor.smoothing.Value = from.lightChannels[channel].editor.smoothing.Value;
                to.lightChannels[channel].editor.brightness.Value = from.lightChannels[channel].editor.brightness.Value;
                for(int index = 0; index < 3; index++)
                {
                    to.lightChannels[channel].editor.dataBytes[index] = from.lightChannels[channel].editor.dataBytes[index];

                }
                to.lightChannels[channel].editor.updateButtonsFromData();
            }
        }

        public DataBank[] dataBanks;
    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// DispatcherTimers raise Tick on the UI thread, so the two timers never run at the same
        /// time as each other or as the button handlers.
        /// </summary>
        DispatcherTimer pollTimer = new DispatcherTimer(DispatcherPriority.Render);
        DispatcherTimer sendTimer = new DispatcherTimer(DispatcherPriority.Render);
        SerialPort sp = new SerialPort();
        DataSet dataSet = new DataSet();
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        OpenFileDialog openFileDialog = new OpenFileDialog();
        public SerialPort serialPort = new SerialPort();
     
        public MainWindow()
        {
            InitializeComponent();

            minimizeButton.Click += (object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
            maximizeButton.Click += (object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            closeButton.Click += (object s, RoutedEventArgs e) => Close();

            openButton.Click += OpenButton_Click;
            saveButton.Click += SaveButton_Click;
            writeButton.Click += WriteButton_Click;

            saveFileDialog.Filter = "Lucid Light Sequences|*.llsq";
            openFileDialog.Filter = "Lucid Light Sequences|*.llsq";

            // The port list is read when the window opens and again whenever the pointer enters
            // the box.
            portBox.ItemsSource = SerialPort.GetPortNames();
            if (portBox.Items.Count > 0) portBox.SelectedIndex = 0;
            portBox.MouseEnter += PortBox_MouseEnter;

            // 115200 baud, 8 data bits, no parity, two stop bits. The 500 ms read timeout limits
            // each Read in requestFromDevice.
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.StopBits = StopBits.Two;
            sp.Parity = Parity.None;
            sp.ReadTimeout = 500;

            pollTimer.Tick += pollTimer_Tick;
            pollTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);

            sendTimer.Tick += sendTimer_Tick;
            sendTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);

            for (int bank = 0; bank < 5; bank++)
            {
                // Rows are filled from the bottom, so Bank 1 sits in row 4 and Bank 5 in row 0.
                Grid.SetRow(dataSet.dataBanks[bank].bankButton, 4 - bank);
                this.BankGrid.Children.Add(dataSet.dataBanks[bank].bankButton);
                dataSet.dataBanks[bank].bankButton.Style = (Style)FindResource("ToggleButtonStyle2");
                dataSet.dataBanks[bank].bankButton.Content = "Bank " + (bank + 1).ToString();
                dataSet.dataBanks[bank].bankButton.Padding = new Thickness(2);
                dataSet.dataBanks[bank].bankButton.Width = 60;
                dataSet.dataBanks[bank].bankButton.Height = 60;

                this.SpeedKnobPanel.Children.Add(dataSet.dataBanks[bank].speedSlider);
                dataSet.dataBanks[bank].speedSlider.Label = "Speed";
                dataSet.dataBanks[bank].speedSlider.Value = 50;
                dataSet.dataBanks[bank].speedSlider.Height = 150;
                dataSet.dataBanks[bank].speedSlider.BarThickness = 10;

                
                for (int channel = 0; channel < 8; channel++)
                {
                    // Channel n of every bank goes into row n, stacked over the same channel of
                    // the other banks; changeBank decides which one shows.
                    Grid.SetRow(dataSet.dataBanks[bank].lightChannels[channel].editor, channel);
                    dataSet.dataBanks[bank].lightChannels[channel].editor.Visibility = Visibility.Hidden;
                    this.ChannelGrid.Children.Add(dataSet.dataBanks[bank].lightChannels[channel].editor);
                    
                }
                // This runs on each pass; the pass for the last bank leaves Bank 1 selected with
                // all 40 editors added.
                dataSet.changeBank(0);
            }
        }

        private void PortBox_MouseEnter(object sender, MouseEventArgs e)
        {
            portBox.ItemsSource = SerialPort.GetPortNames();
        }

        private void WriteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sp.IsOpen) sp.Write("e");
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            saveFileDialog.FileName = "MyModel";
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllBytes(saveFileDialog.FileName, GetAllBytes());
            }
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (openFileDialog.ShowDialog() == true)
            {
                byte[] fileBytes = File.ReadAllBytes(openFileDialog.FileName);
                // SetAllBytes reads 205 bytes by position, so shorter files are turned away before
                // anything changes; longer files load their first 205 bytes.
                if (fileBytes.Length < 205)
                {
                    MessageBox.Show("This file holds fewer than the 205 bytes of a light sequence.");
                    return;
                }
                SetAllBytes(fileBytes);
                // SetAllBytes changed only dataBytes, so every editor's switches are refreshed
                // here.
                for(int bank = 0; bank < 5; bank++)
                {
                    for(int channel = 0; channel < 8; channel++)
                    {
                        dataSet.dataBanks[bank].lightChannels[channel].editor.updateButtonsFromData();
                    }
                }
            }
        }

        /// <summary>
        /// The button's text chooses between connecting and disconnecting. The error paths call
        /// this method with null event data while the port is open, which takes the disconnect
        /// branch, closing the port and stopping both timers.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (connectButton.Content.Equals("Connect"))
            {
                try
                {
                    // The port name is whatever text the box holds, typed or chosen.
                    sp.PortName = portBox.Text;
                    sp.Open();
                }
                catch (Exception ex) when (ex is ArgumentException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    MessageBox.Show("The port could not be opened. " + ex.Message);
                    return;
                }
                connectButton.Background = new SolidColorBrush(Color.FromArgb(255, 0, 122, 204));
                connectButton.Content = "Disconnect";
                sp.DiscardInBuffer();
                // Asks for a reading every 100 ms, for up to three seconds, until the device answers.
                for (int tries = 0; tries < 30 && sp.BytesToRead < 2; tries++)
                {
                    sp.Write("a");
                    Thread.Sleep(100);
                }
                // The extra pause and discard drop any late replies to the "a" requests, so they
                // cannot be read as the start of the 205-byte block.
                Thread.Sleep(100);
                sp.DiscardInBuffer();
                byte[] deviceBytes = ReadDevice();
                // A null result means requestFromDevice has already disconnected and shown a
                // message.
                if (deviceBytes == null) return;
                SetAllBytes(deviceBytes);
                for(int bank = 0; bank < 5; bank++)
                {
                    for(int channel = 0; channel < 8; channel++)
                    {
                        dataSet.dataBanks[bank].lightChannels[channel].editor.updateButtonsFromData();
                    }
                }
                Thread.Sleep(50);
                // The timers start only after the editors hold the device's data, so the first
                // send writes back what was read rather than the window's defaults.
                sendTimer.Start();
                pollTimer.Start();
            }
            else
            {
                connectButton.Content = "Connect";
                connectButton.Background = new SolidColorBrush(Color.FromArgb(255, 32, 32, 32));
                sp.Close();
                sendTimer.Stop();
                pollTimer.Stop();
            }

            Console.WriteLine("Hallo?");
        }

        public byte[] GetAllBytes()
        {
            return dataSet.GetBytes();
        }

        public void SetAllBytes(byte[] b)
        {
            dataSet.SetBytes(b);
        }

        /// <summary>
        /// Sends the "c" request and blocks until all 205 bytes have arrived, or returns null when the
        /// device does not reply. The poll timer is stopped meanwhile so its requests do not mix with
        /// this reply.
        /// </summary>
        private byte[] ReadDevice()
        {
            // 205 is 5 banks times 41 bytes: 8 channels of 5 bytes and one speed byte.
            byte[] bytes = new byte[205];

            pollTimer.Stop();
            // On failure the poll timer is left stopped; the disconnect performed inside
            // requestFromDevice stops it as well.
            if (!requestFromDevice("c", bytes)) return null;
            pollTimer.Start();

            return bytes;
        }

        private void WriteDevice(byte[] b)
        {
            pollTimer.Stop();
            try
            {
                sp.DiscardInBuffer();
                sp.Write("d");
                // The whole block follows the "d" request in one write.
                sp.Write(b, 0, b.Length);
            }
            catch (IOException ex)
            {
                // Disconnects the same way the button does.
                connectButton_Click(connectButton, null);
                MessageBox.Show("The device is gone and has been disconnected. " + ex.Message);
                return;
            }
            // Reached only when both writes succeed; after a failure the timers stay stopped.
            pollTimer.Start();
        }

        /// <summary>
        /// Clears the input buffer, sends a one-letter request and reads reply.Length bytes of its
        /// answer. When the device does not answer within the read timeout, or is gone, it is
        /// disconnected and false is returned.
        /// </summary>
        private bool requestFromDevice(string request, byte[] reply)
        {
            // Read can return fewer bytes than asked for, so the loop keeps reading into the rest
            // of the buffer until it is full. A 205-byte reply might arrive as 64, 64 and 77
            // bytes. Each Read that waits longer than 500 ms throws TimeoutException.
            try
            {
                sp.DiscardInBuffer();
                sp.Write(request);
                int count = 0;
                while (count < reply.Length)
                {
                    count += sp.Read(reply, count, reply.Length - count);
                }
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                // Disconnects the same way the button does.
                connectButton_Click(connectButton, null);
                MessageBox.Show("The device did not reply and has been disconnected. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each tick sends two requests and reads a two-byte reply to each. When a request fails
        /// the tick stops at once, since the port has already been closed.
        /// </summary>
        private void pollTimer_Tick(object sender, EventArgs e)
        {
            byte[] buffer = new byte[2];

            if (sp.IsOpen)
            {
                if (!requestFromDevice("a", buffer)) return;
                // The two bytes are read as a signed 16-bit value in the machine's byte order; on
                // a little-endian machine the bytes 0xB0, 0x04 give 1200.
                Bar1.Value = BitConverter.ToInt16(buffer, 0);

                if (!requestFromDevice("b", buffer)) return;
                Bar2.Value = BitConverter.ToInt16(buffer, 0);

                // With automatic selection on, the first reading picks the bank in steps of 200:
                // below 1200 is Bank 1, 1200 to 1399 Bank 2, up to Bank 5 from 1800. A reading of
                // 1500 selects index 2, which is Bank 3.
                if (AutoCheckBox.IsChecked.Value)
                {
                    if (Bar1.Value < 1200)
                        dataSet.changeBank(0);
                    else if (Bar1.Value < 1400)
                        dataSet.changeBank(1);
                    else if (Bar1.Value < 1600)
                        dataSet.changeBank(2);
                    else if (Bar1.Value < 1800)
                        dataSet.changeBank(3);
                    else
                        dataSet.changeBank(4);
                }
            }
            else
            {
                // With the port closed, the tick refreshes the port list and selects its first
                // name.
                portBox.ItemsSource = SerialPort.GetPortNames();
                if (portBox.Items.Count > 0) portBox.SelectedItem = portBox.Items[0];
            }
        }

        private void sendTimer_Tick(object sender, EventArgs e)
        {
            // Every tick sends the full 205-byte block, so an edit reaches the device within about
            // 50 ms. WriteDevice pauses the poll timer while it writes.
            if(sp.IsOpen) WriteDevice(GetAllBytes());
        }
    }
}
