/*
 * Checks the configuration calls of BarcodeDevice through their return codes and read-back values:
 * restoring defaults, loading options from a file or a string, changing the password, and dumping
 * all parameters. Each test opens its own device and changes settings only to put them back, so
 * later tests see the same starting state.
 */
using System.IO;
using Xunit;

namespace H1xSDK.Tests
{
    /// <summary>
    /// Defaults, options, password and all parameters, on the device stand-in of stubs/.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void SetDefaultBringsBackASetting()
        {
            BarcodeDevice device = new BarcodeDevice();

            // KEY_OK is set first so that SetDefault has a change to undo; the assertion below
            // shows KEY_START is the default.
            device.TriggerKey = BarcodeDevice.TriggerKeys.KEY_OK;
            Assert.Equal(ReturnValues.SUCCESS, device.SetDefault());
            Assert.Equal(BarcodeDevice.TriggerKeys.KEY_START, device.TriggerKey);

            device.Dispose();
        }

        [Fact]
        public void OptionsAreAppliedAndReadBack()
        {
            // A random folder name under the temp path keeps parallel or repeated runs apart; the
            // whole folder is deleted recursively at the end.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string optionFile = Path.Combine(folder, "options.bcr");
            Directory.CreateDirectory(folder);
            File.WriteAllText(optionFile, "BEEP=ON\nTIMEOUT=3\n");
            BarcodeDevice device = new BarcodeDevice();
            string output = null;

            Assert.Equal(ReturnValues.SUCCESS, device.SetOptions(optionFile, BarcodeDevice.MaskOptions.FILE));
            Assert.Equal(ReturnValues.SUCCESS, device.GetOptions(ref output, BarcodeDevice.MaskOptions.FILE));
            // The path reported for FILE has each forward slash turned into a backslash, so the
            // expected value is converted in the same way.
            Assert.Equal(optionFile.Replace('/', '\\'), output);
            Assert.Equal(ReturnValues.SUCCESS, device.GetOptions(ref output, BarcodeDevice.MaskOptions.STRING));
            // With the two-line file loaded, the STRING form holds only its first line.
            Assert.Equal("BEEP=ON", output);

            // A string set directly replaces the options taken from the file.
            Assert.Equal(ReturnValues.SUCCESS, device.SetOptions("TIMEOUT=5", BarcodeDevice.MaskOptions.STRING));
            Assert.Equal(ReturnValues.SUCCESS, device.GetOptions(ref output, BarcodeDevice.MaskOptions.STRING));
            Assert.Equal("TIMEOUT=5", output);

            // A path that does not exist fails with ERR_FILE_DOES_NOT_EXIST while the reader is
            // still enabled.
            Assert.Equal(ReturnValues.ERR_FILE_DOES_NOT_EXIST, device.SetOptions(Path.Combine(folder, "none.bcr"), BarcodeDevice.MaskOptions.FILE));
            device.BarcodeReaderEnabled = false;
            // With the reader disabled, even an existing file is refused with
            // ERR_BAROCODE_MODULE_DISABLED.
            Assert.Equal(ReturnValues.ERR_BAROCODE_MODULE_DISABLED, device.SetOptions(optionFile, BarcodeDevice.MaskOptions.FILE));
            device.BarcodeReaderEnabled = true;

            device.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SetPasswordChecksLengthAndOldPassword()
        {
            BarcodeDevice device = new BarcodeDevice();

            Assert.Equal(ReturnValues.SUCCESS, device.SetPassword("123456", "abcdef"));
            // The new password has five characters where six were accepted above, so it is
            // rejected as invalid.
            Assert.Equal(ReturnValues.ERR_INVALID_PASSWORD, device.SetPassword("abcdef", "12345"));
            // 123456 is no longer the current password, so the change fails with ERR_CHANGE_PWD.
            Assert.Equal(ReturnValues.ERR_CHANGE_PWD, device.SetPassword("123456", "ghijkl"));
            // Puts back 123456, the password FirmwareTests updates with.
            Assert.Equal(ReturnValues.SUCCESS, device.SetPassword("abcdef", "123456"));

            device.Dispose();
        }

        [Fact]
        public void GetAllParametersHoldsTheSettings()
        {
            BarcodeDevice device = new BarcodeDevice();
            string output = null;

            device.TriggerKey = BarcodeDevice.TriggerKeys.KEY_OK;
            Assert.Equal(ReturnValues.SUCCESS, device.GetAllParameters(ref output));
            // The dump shows the trigger key as a number, TriggerKey=6 for KEY_OK.
            Assert.Contains("TriggerKey=6", output);
            device.TriggerKey = BarcodeDevice.TriggerKeys.KEY_START;

            device.BarcodeReaderEnabled = false;
            Assert.Equal(ReturnValues.ERR_BAROCODE_MODULE_DISABLED, device.GetAllParameters(ref output));
            device.BarcodeReaderEnabled = true;

            device.Dispose();
        }
    }
}
