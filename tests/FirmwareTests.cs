/*
 * Runs UpdateFirmware on a file of zero bytes and checks the callbacks it raises. OpenDevice
 * subscribes three lists to the status, percentage and final-result events, so each test can
 * compare the exact sequence raised. The second test ends one update with a wrong password and
 * another by cancelling from inside a progress callback.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace H1xSDK.Tests
{
    /// <summary>
    /// The firmware update and its progress events, on the device stand-in of stubs/.
    /// </summary>
    public class FirmwareTests
    {
        const string DevicePassword = "123456";

        /// <summary>
        /// xUnit creates a new instance for each test, so these lists start empty in every test.
        /// </summary>
        List<BarcodeDevice.FwProgressStatus> _statuses = new List<BarcodeDevice.FwProgressStatus>();
        List<int> _percentages = new List<int>();
        List<BarcodeDevice.FwFinalResult> _results = new List<BarcodeDevice.FwFinalResult>();

        BarcodeDevice OpenDevice()
        {
            BarcodeDevice device = new BarcodeDevice();
            device.UpdateFwProgressStatus += _statuses.Add;
            device.UpdateFwProgress += _percentages.Add;
            device.UpdateFwFinalResult += _results.Add;
            return device;
        }

        [Fact]
        public void UpdateReportsEachStepAndSuccess()
        {
            string firmware = Path.GetTempFileName();
            // The firmware is 1000 zero bytes; only its size and existence matter here.
            File.WriteAllBytes(firmware, new byte[1000]);
            BarcodeDevice device = OpenDevice();

            Assert.Equal(ReturnValues.SUCCESS, device.UpdateFirmware(DevicePassword, firmware));

            // A successful update passes through exactly these five steps, in this order.
            Assert.Equal(new[]
            {
                BarcodeDevice.FwProgressStatus.FWPROG_COMPARE_PASSWORD, BarcodeDevice.FwProgressStatus.FWPROG_CHECK_FILE,
                BarcodeDevice.FwProgressStatus.FWPROG_DOWNLOAD_RAMLOADER, BarcodeDevice.FwProgressStatus.FWPROG_ERASE_MEMORY,
                BarcodeDevice.FwProgressStatus.FWPROG_DOWNLOAD_FIRMWARE
            }, _statuses.ToArray());
            // Progress must rise strictly at every step and end at exactly 100.
            Assert.True(_percentages.Count > 1);
            for (int i = 1; i < _percentages.Count; i++)
                Assert.True(_percentages[i] > _percentages[i - 1]);
            Assert.Equal(100, _percentages[_percentages.Count - 1]);
            Assert.Equal(new[] { BarcodeDevice.FwFinalResult.FWFINAL_SUCCESS }, _results.ToArray());

            device.Dispose();
            File.Delete(firmware);
        }

        [Fact]
        public void UpdateEndsOnWrongPasswordOrCancel()
        {
            string firmware = Path.GetTempFileName();
            File.WriteAllBytes(firmware, new byte[1000]);
            BarcodeDevice device = OpenDevice();

            // A wrong password ends the update with a single WRONG_PASSWORD result; the return
            // code is not checked.
            device.UpdateFirmware("wrong1", firmware);
            Assert.Equal(new[] { BarcodeDevice.FwFinalResult.FWFINAL_WRONG_PASSWORD }, _results.ToArray());

            _results.Clear();
            // This handler is subscribed after _percentages.Add, so each percentage is recorded
            // before the cancel request that it triggers.
            device.UpdateFwProgress += delegate { device.CancelUpdateFirmware(); };
            device.UpdateFirmware(DevicePassword, firmware);
            Assert.Equal(new[] { BarcodeDevice.FwFinalResult.FWFINAL_CANCELLED }, _results.ToArray());
            // The last recorded percentage comes from the cancelled run, so the update stopped
            // before reaching 100.
            Assert.NotEqual(100, _percentages[_percentages.Count - 1]);

            device.Dispose();
            File.Delete(firmware);
        }
    }
}
