/*
 * Exercises BarcodeDevice and ScanBarcode end to end: module information, read-back of each
 * setting, and scanning driven by trigger presses. Scan results arrive through
 * BarcodeDataReceived, and that handler runs only while the test thread pumps messages through
 * Pump. Every test restores what it changes, because all tests share one device and run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One device a process: the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace H1xSDK.Tests
{
    /// <summary>
    /// Opening the reader, its settings and scanning, on the device stand-in of stubs/.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void OpenReadsModuleInfo()
        {
            BarcodeDevice device = new BarcodeDevice();

            // The module reports this exact version string and the 2D module type.
            Assert.Equal("STUB-BCR0 1.00", device.ModuleVersion);
            Assert.Equal(BarcodeDevice.ModuleTypes.MODULE_2D, device.ModuleType);

            device.Dispose();
            // A second Dispose does nothing.
            device.Dispose();
        }

        [Fact]
        public void SupportedBarcodeTypesReadsTheFetchedStatus()
        {
            ScanBarcode scanBarcode = new ScanBarcode();

            Assert.Equal(ScanBarcode.ReadModes.RM_SINGLE, scanBarcode.ReadMode);
            // Supported types is the OR of twelve flags; ReadMode starts as RM_SINGLE.
            Assert.Equal(ScanBarcode.BarcodeTypes.ID_UPC | ScanBarcode.BarcodeTypes.ID_EAN | ScanBarcode.BarcodeTypes.ID_CODE_39
                | ScanBarcode.BarcodeTypes.ID_CODABAR | ScanBarcode.BarcodeTypes.ID_INTERLEAVED | ScanBarcode.BarcodeTypes.ID_CODE_128
                | ScanBarcode.BarcodeTypes.ID_CODE_93 | ScanBarcode.BarcodeTypes.ID_RSS | ScanBarcode.BarcodeTypes.ID_DMATRIX
                | ScanBarcode.BarcodeTypes.ID_AZTEC | ScanBarcode.BarcodeTypes.ID_QR | ScanBarcode.BarcodeTypes.ID_PDF417,
                scanBarcode.SupportedBarcodeTypes);

            scanBarcode.Dispose();
        }

        [Fact]
        public void DeviceSettingsReadBack()
        {
            BarcodeDevice device = new BarcodeDevice();

            device.BarcodeReaderEnabled = false;
            Assert.False(device.BarcodeReaderEnabled);
            device.BarcodeReaderEnabled = true;
            Assert.True(device.BarcodeReaderEnabled);

            device.KeyboardHook = true;
            Assert.True(device.KeyboardHook);
            device.KeyboardHook = false;
            Assert.False(device.KeyboardHook);

            device.TriggerKey = BarcodeDevice.TriggerKeys.KEY_OK;
            Assert.Equal(BarcodeDevice.TriggerKeys.KEY_OK, device.TriggerKey);
            device.TriggerKey = BarcodeDevice.TriggerKeys.KEY_START;
            Assert.Equal(BarcodeDevice.TriggerKeys.KEY_START, device.TriggerKey);

            device.Dispose();
        }

        [Fact]
        public void ScanSettingsReadBack()
        {
            ScanBarcode scanBarcode = new ScanBarcode();
            // The enabled set is saved here and written back at the end, so later tests start with
            // the original set.
            ScanBarcode.BarcodeTypes enabled = scanBarcode.EnabledBarcodeTypes;

            scanBarcode.ReadMode = ScanBarcode.ReadModes.RM_MULTIPLE;
            Assert.Equal(ScanBarcode.ReadModes.RM_MULTIPLE, scanBarcode.ReadMode);
            scanBarcode.ReadMode = ScanBarcode.ReadModes.RM_SINGLE;

            scanBarcode.GoodReadSound = false;
            Assert.False(scanBarcode.GoodReadSound);
            scanBarcode.GoodReadSound = true;
            Assert.True(scanBarcode.GoodReadSound);
            scanBarcode.GoodReadSoundFile = @"\Windows\good.wav";
            Assert.Equal(@"\Windows\good.wav", scanBarcode.GoodReadSoundFile);
            scanBarcode.GoodReadSoundFile = "";

            scanBarcode.EnabledBarcodeTypes = ScanBarcode.BarcodeTypes.ID_EAN | ScanBarcode.BarcodeTypes.ID_QR;
            Assert.Equal(ScanBarcode.BarcodeTypes.ID_EAN | ScanBarcode.BarcodeTypes.ID_QR, scanBarcode.EnabledBarcodeTypes);
            scanBarcode.EnabledBarcodeTypes = enabled;

            scanBarcode.Dispose();
        }

        [Fact]
        public void TriggerScansEachBarcodeInTurn()
        {
            // Each line of this file is expected to come back as one barcode, in order, one per
            // trigger press; the variable is set before the device and reader are opened.
            string scans = Path.GetTempFileName();
            File.WriteAllText(scans, "4006381333931\nHELLO-H1X\n");
            Environment.SetEnvironmentVariable("BCR0_SCANS", scans);
            BarcodeDevice device = new BarcodeDevice();
            ScanBarcode scanBarcode = new ScanBarcode();
            List<string> barcodes = new List<string>();
            // Records the thread that ran the handler; the check below requires it to be the
            // test's own thread.
            int handlerThread = 0;
            scanBarcode.BarcodeDataReceived += delegate
            {
                handlerThread = Thread.CurrentThread.ManagedThreadId;
                // 64 bytes is enough for every line in the file, the longest being 13 characters.
                byte[] barcodeBuffer = new byte[64];
                int length = scanBarcode.ReadBarcodeData(barcodeBuffer);
                // An earlier ScanBarcode's Dispose leaves the driver's event set: that wake-up reads nothing.
                if (length > 0)
                    barcodes.Add(Encoding.ASCII.GetString(barcodeBuffer, 0, length));
            };

            device.TriggerPress();
            device.TriggerRelease();
            // The handler can only run inside Pump's DoEvents calls, so the count is polled while
            // messages are pumped.
            Assert.True(Pump(() => barcodes.Count == 1, 5000));
            device.TriggerPress();
            device.TriggerRelease();
            Assert.True(Pump(() => barcodes.Count == 2, 5000));
            Assert.Equal(new[] { "4006381333931", "HELLO-H1X" }, barcodes);
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, handlerThread);

            // A third line is made available, but with the reader disabled a press must deliver
            // nothing within half a second.
            File.AppendAllText(scans, "0123456789\n");
            device.BarcodeReaderEnabled = false;
            device.TriggerPress();
            device.TriggerRelease();
            Assert.False(Pump(() => barcodes.Count > 2, 500));
            device.BarcodeReaderEnabled = true;

            // Reads the private reader thread by reflection, so renaming that field breaks this
            // test.
            Thread readerThread = (Thread)typeof(ScanBarcode).GetField("_barcodeEventReaderThread",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanBarcode);
            // A reader that is never disposed must not keep the program from ending.
            Assert.True(readerThread.IsBackground);
            scanBarcode.Dispose();
            // Dispose must end the reader thread; Join fails the test if the thread is still
            // running after five seconds.
            Assert.True(readerThread.Join(5000));

            device.Dispose();
            // Clears the variable so devices opened by later tests do not read this file, which is
            // deleted next.
            Environment.SetEnvironmentVariable("BCR0_SCANS", null);
            File.Delete(scans);
        }

        /// <summary>
        /// Pumps this thread's messages until done holds or the time in milliseconds runs out.
        /// </summary>
        internal static bool Pump(Func<bool> done, int milliseconds)
        {
            // Polls every 10 ms against the wall clock; done is checked once more after the loop,
            // so a condition met at the deadline still counts.
            DateTime limit = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }
    }
}
