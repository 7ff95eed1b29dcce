// Stands in for the light controller device on the serial port, so the program can connect,
// poll its two readings, stream its data set and store it without the hardware.
// Usage: dotnet run --project stubs/LightDevice -- PORT [FILE]
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace LightDevice
{
    class Program
    {
        const int dataSetLength = 205;

        static short reading1 = 1000, reading2 = 1000;
        static readonly object readingsLock = new object();

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: LightDevice PORT [FILE]");
                return;
            }
            string file = args.Length > 1 ? args[1] : "lightdevice.bin";
            bool stored = File.Exists(file);
            byte[] dataSet = stored ? File.ReadAllBytes(file) : new byte[dataSetLength];

            SerialPort sp = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.Two);
            sp.Open();
            Console.WriteLine("opened " + args[0] + ", holding " + (stored ? "the data set stored in " + file : "zeros"));

            new Thread(readReadings) { IsBackground = true }.Start();

            while (true)
            {
                int command = sp.ReadByte();
                if (command == 'a' || command == 'b')
                {
                    short reading;
                    lock (readingsLock)
                    {
                        reading = command == 'a' ? reading1 : reading2;
                    }
                    sp.Write(BitConverter.GetBytes(reading), 0, 2);
                }
                else if (command == 'c')
                {
                    sp.Write(dataSet, 0, dataSet.Length);
                }
                else if (command == 'd')
                {
                    byte[] received = new byte[dataSetLength];
                    for (int count = 0; count < dataSetLength; )
                    {
                        count += sp.Read(received, count, dataSetLength - count);
                    }
                    if (!received.SequenceEqual(dataSet))
                    {
                        Console.WriteLine("received " + Convert.ToHexString(received));
                    }
                    dataSet = received;
                }
                else if (command == 'e')
                {
                    File.WriteAllBytes(file, dataSet);
                    Console.WriteLine("stored " + dataSet.Length + " bytes in " + file);
                }
            }
        }

        /// <summary>
        /// Each line of two numbers on standard input, such as "1350 1500", sets the two readings.
        /// </summary>
        static void readReadings()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && short.TryParse(parts[0], out short first) && short.TryParse(parts[1], out short second))
                {
                    lock (readingsLock)
                    {
                        reading1 = first;
                        reading2 = second;
                    }
                    Console.WriteLine("readings " + first + " " + second);
                }
            }
        }
    }
}
