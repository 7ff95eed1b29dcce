/*
 * Edits one light channel as a 24-step on/off pattern packed into three bytes, plus brightness and
 * smoothing knobs. OnApplyTemplate looks up the named template parts, binds the channel label to
 * LabelText, builds the 24 switches, sets up both knobs and then copies dataBytes onto the
 * switches. updateDataFromButtons and updateButtonsFromData convert between the switches and
 * dataBytes, with switch i stored in byte i / 8 at bit i % 8. Code that writes dataBytes directly
 * must call updateButtonsFromData afterwards, or the switches keep showing the old pattern.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CustomLibrary;
using System.IO;

namespace light_controller.CustomControls
{
    public class LightChannelEditor : Control
    {
        public List<LightSwitch> buttons = new List<LightSwitch>();
        /// <summary>
        /// Holds the 24-switch pattern, least significant bit first. For example, switch 10 is byte
        /// 1, bit 2 (value 4), and switches 0 and 9 alone on give the bytes 1, 2, 0.
        /// </summary>
        public byte[] dataBytes = new byte[3];
        public string LabelText
        {
            get
            {
                return (string)GetValue(LabelTextProperty);
            }
            set
            {
                SetValue(LabelTextProperty, value);
            }
        }
        
        // Using a DependencyProperty as the backing store for LabelText.  This enables animation, styling, binding, etc...
        public static DependencyProperty LabelTextProperty =
            DependencyProperty.Register("LabelText", typeof(string), typeof(LightChannelEditor), new PropertyMetadata("Name"));


        Label label;
        public Label percentageLabel;
        Grid grid;
        public CircularSLider brightness, smoothing;

        static LightChannelEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LightChannelEditor), new FrameworkPropertyMetadata(typeof(LightChannelEditor)));
        }

        public LightChannelEditor()
        {
           
        }

        public override void OnApplyTemplate()
        {
            label = Template.FindName("ChannelLabel", this) as Label;
            grid = Template.FindName("MainGrid", this) as Grid;
            percentageLabel = Template.FindName("PercentageLabel", this) as Label;
            smoothing = Template.FindName("Smoothing", this) as CircularSLider;
            brightness = Template.FindName("Brightness", this) as CircularSLider;

            Binding binding = new Binding() { Path = new PropertyPath("LabelText"), Source = this };
            label.SetBinding(Label.ContentProperty, binding);

            // The switches are created only here, so buttons stays empty until the template is
            // applied, and both update methods index buttons[0] to buttons[23].
            for (int i = 0; i < 24; i++)
            {
                LightSwitch s = new LightSwitch(this);
                // The switches take grid columns 1 to 24, one step per column.
                Grid.SetColumn(s, i + 1);
                grid.Children.Add(s);
                buttons.Add(s);
            }

            BitmapImage brightnessImage = new BitmapImage();
            brightnessImage.BeginInit();
            brightnessImage.UriSource = new Uri("/Resources/bright.png", UriKind.Relative);
            brightnessImage.EndInit();
            brightness.PathFill = new SolidColorBrush(Color.FromArgb(255, 10, 10, 10));
            brightness.Image = brightnessImage;
            brightness.BarThickness = 5;
            // Brightness starts at full; smoothing keeps the slider's own default.
            brightness.Value = 100;

            BitmapImage smoothingImage = new BitmapImage();
            smoothingImage.BeginInit();
            smoothingImage.UriSource = new Uri("/Resources/iron.png", UriKind.Relative);
            smoothingImage.EndInit();
            smoothing.PathFill = new SolidColorBrush(Color.FromArgb(255, 10, 10, 10));
            smoothing.Image = smoothingImage;
            smoothing.BarThickness = 5;

            // Shows any pattern already put into dataBytes before the template was applied, such
            // as one loaded with SetBytes.
            updateButtonsFromData();

            base.OnApplyTemplate();
        }

        public void updateDataFromButtons()
        {
            for (int i = 0; i < 24; i++)
            {
                int index = i / 8;
                int bit = i % 8;

                // Clearing the bit as well as setting it keeps the byte exact: turning switch 3
                // off in a byte of 0x0F gives 0x07.
                if (buttons[i].IsChecked)
                    dataBytes[index] |= (byte)(1 << bit);
                else
                    dataBytes[index] &= (byte)~(1 << bit);
            }
        }

        public void updateButtonsFromData()
        {
            for(int i = 0; i < 24; i++)
            {
                int index = i / 8;
                int bit = i % 8;

                // For byte 0 equal to 5 (binary 101), switches 0 and 2 come on and the other six
                // of that byte go off.
                if((dataBytes[index] & (1 << bit)) > 0)
                {
                    buttons[i].IsChecked = true;
                    
                }
                else
                {
                    buttons[i].IsChecked = false;
                }
            }
        }
    }
}
