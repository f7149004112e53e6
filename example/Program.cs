using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace H1xSDK.Example
{
    /// <summary>
    /// Opens the reader, prints its module, then presses and releases the trigger and prints each
    /// barcode that arrives, until a press brings none within a short wait.
    /// </summary>
    class Program
    {
        static void Main()
        {
            BarcodeDevice device = new BarcodeDevice();
            ScanBarcode scanBarcode = new ScanBarcode();
            bool received = false;

            scanBarcode.BarcodeDataReceived += delegate { received = true; };

            Console.WriteLine("Module version: " + device.ModuleVersion);
            Console.WriteLine("Module type: " + device.ModuleType);
            device.BarcodeReaderEnabled = true;

            while (true)
            {
                received = false;
                device.TriggerPress();
                device.TriggerRelease();

                // BarcodeDataReceived is raised on this thread while it pumps messages.
                DateTime limit = DateTime.Now.AddSeconds(2);
                while (!received && DateTime.Now < limit)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                if (!received)
                    break;

                byte[] barcodeBuffer = new byte[256];
                int length = scanBarcode.ReadBarcodeData(barcodeBuffer);
                Console.WriteLine("Barcode: " + Encoding.ASCII.GetString(barcodeBuffer, 0, length));
            }

            scanBarcode.Dispose();
            device.Dispose();
        }
    }
}
