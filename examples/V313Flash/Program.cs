using System;
using System.IO;
using System.Linq;
using System.Threading;
using usb_hid_dev;

namespace V313Flash
{
    /// <summary>
    /// Opens a V313 board, writes a file to its SPI flash at an address and reads it back.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            UInt32 address;
            byte[] data;
            try
            {
                string a = args[0];
                address = a.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(a.Substring(2), 16) : UInt32.Parse(a);
                data = File.ReadAllBytes(args[1]);
            }
            catch (Exception)
            {
                Console.WriteLine("Usage: dotnet run --project examples/V313Flash -- <address> <file>");
                Environment.Exit(2);
                return;
            }

            V313_Flash flash = new V313_Flash();
            string version = flash.Init();
            if (version == "")
            {
                Console.WriteLine("No V313 board was found.");
                Environment.Exit(1);
            }
            Console.WriteLine("Firmware version: " + version);

            flash.StartWriteSpiFlash(address, data);
            for (float shown = -1; shown < 100; Thread.Sleep(10))
            {
                float percent = flash.Get_D0_Percent();
                if (percent != shown) Console.WriteLine("Write: {0:0}%", shown = percent);
            }

            flash.ReadSpiFlash(address, (UInt32)data.Length);
            byte[] read = flash.Get_SpiFlashData_by_Read();
            if (read == null)
            {
                Console.WriteLine("The board did not answer the read.");
                Environment.Exit(1);
            }
            Console.WriteLine("Read {0} bytes; they {1} the file.", read.Length, read.SequenceEqual(data) ? "match" : "do not match");
            Console.WriteLine("First bytes: " + BitConverter.ToString(read.Take(16).ToArray()).Replace('-', ' '));
        }
    }
}
