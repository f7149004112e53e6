/*
 * Exposes a barcode module's identity, settings, trigger control and firmware update through the
 * shared BarcodeService instance. The constructor creates a hidden form and swaps in WindowProc as
 * its window procedure. UpdateFirmware hands the service that form's handle, so the firmware
 * progress messages arrive in WindowProc, which raises the three events and then forwards every
 * message to the saved procedure. Status is cached in _bcrStatus: the constructor fills it once,
 * and most getters refresh it. Each setter sends a fresh status that carries one Mask bit. Dispose
 * or the finalizer restores the saved window procedure.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace H1xSDK
{
    public class BarcodeDevice : IDisposable
    {
        #region Public Constants

        /// <summary>
        /// The firmware messages start 100 above WM_USER and count up by one. WM_BCR_FW_CMP_PWD is
        /// 0x400 + 100 = 0x464, and the later ones run from 0x465 to 0x46A.
        /// </summary>
        private const uint WM_USER = 0x00000400;
        private const uint WM_BCR_FW_CMP_PWD = WM_USER + 100;
        private const uint WM_BCR_FW_CHK_FILE = WM_BCR_FW_CMP_PWD + 1;
        private const uint WM_BCR_FW_DWNLD_2ND_LDR = WM_BCR_FW_CMP_PWD + 2;
        private const uint WM_BCR_FW_ERASE_MEM = WM_BCR_FW_CMP_PWD + 3;
        private const uint WM_BCR_FW_DWNLD_MAIN_PROG = WM_BCR_FW_CMP_PWD + 4;
        private const uint WM_BCR_FW_PROGRESS = WM_BCR_FW_CMP_PWD + 5;
        private const uint WM_BCR_FW_UPD_RESULT = WM_BCR_FW_CMP_PWD + 6;

        /// <summary>
        /// ModuleType fills this from the low byte of BcrModuleType only.
        /// </summary>
        public enum ModuleTypes : uint 
        { 
            MODULE_UNKNOWN = 0, 
            MODULE_1D = 1, 
            MODULE_2D = 2 
        }
        public enum TriggerKeys { KEY_NONE = 1, KEY_START = 5, KEY_OK = 6 };
        /// <summary>
        /// SetOptions sends FILE when asked for FILE and STRING for every other value.
        /// </summary>
        public enum MaskOptions { FILE = 0x1, STRING = 0x2 }

        /// <summary>
        /// Each value is its message's offset from WM_BCR_FW_CMP_PWD, running from 0 to 4.
        /// WindowProc turns a message into a stage by subtraction: WM_BCR_FW_ERASE_MEM 0x467 -
        /// 0x464 = 3 = FWPROG_ERASE_MEMORY. Keep these in step with the constants above.
        /// </summary>
        public enum FwProgressStatus
        {
            FWPROG_COMPARE_PASSWORD = (int)(WM_BCR_FW_CMP_PWD - WM_BCR_FW_CMP_PWD),
            FWPROG_CHECK_FILE = (int)(WM_BCR_FW_CHK_FILE - WM_BCR_FW_CMP_PWD),
            FWPROG_DOWNLOAD_RAMLOADER = (int)(WM_BCR_FW_DWNLD_2ND_LDR - WM_BCR_FW_CMP_PWD),
            FWPROG_ERASE_MEMORY = (int)(WM_BCR_FW_ERASE_MEM - WM_BCR_FW_CMP_PWD),
            FWPROG_DOWNLOAD_FIRMWARE = (int)(WM_BCR_FW_DWNLD_MAIN_PROG - WM_BCR_FW_CMP_PWD)
        }

        /// <summary>
        /// WindowProc casts the wParam of WM_BCR_FW_UPD_RESULT straight to this type, so each
        /// number here must equal the code that arrives in that message.
        /// </summary>
        public enum FwFinalResult
        {
            FWFINAL_SUCCESS = 0,
            FWFINAL_INVALID_PARAMETER = 1,
            FWFINAL_WRONG_PASSWORD = 2,
            FWFINAL_FILE_OPEN_FAILED = 3,
            FWFINAL_INVALID_FIRMWARE = 4,
            FWFINAL_DWNLD_2ND_LDR_FAILED = 5,
            FWFINAL_ERASE_MEMORY_FAILED = 6,
            FWFINAL_DWNLD_MAIN_PROG_FAILED = 7,
            FWFINAL_CANCELLED = 8,
            FWFINAL_UNKNOWN_MODULE_TYPE = 9
        }

        /// <summary>
        /// The percentage is the raw wParam of WM_BCR_FW_PROGRESS.
        /// </summary>
        public delegate void UpdateFwProgressEventHandler(int percentage);
        public delegate void UpdateFwProgressStatusEventHandler(FwProgressStatus progressStatus);
        public delegate void UpdateFwFinalResultEventHandler(FwFinalResult finalResult);
        #endregion

        #region Private Members

        /// <summary>
        /// Static, so every instance shares it, and each constructor assigns it again from
        /// TheInstance.
        /// </summary>
        internal static BarcodeService _barcodeService;

        /// <summary>
        /// Hidden window whose handle is the target for firmware update messages.
        /// </summary>
        internal Form _messageForm;

        /// <summary>
        /// Holding the delegate in a field keeps it reachable while native code calls through its
        /// function pointer.
        /// </summary>
        NativeWin32.WndProc newWndProc;

        internal BarcodeService.BCR_STATUS _bcrStatus = new BarcodeService.BCR_STATUS();

        /// <summary>
        /// The procedure that SetWindowLong returned. WindowProc forwards to it, and Dispose and
        /// the finalizer put it back.
        /// </summary>
        nint oldWndProc = 0;

        /// <summary>
        /// The hidden window's handle, read once on the constructing thread, so the finalizer can
        /// put the window procedure back without touching the form.
        /// </summary>
        nint _hMessageWindow = 0;
        #endregion

        public BarcodeDevice()
        {
            _barcodeService = BarcodeService.TheInstance;

            _messageForm = new Form();
            _messageForm.Visible = false;

            // hook message window
            newWndProc = new NativeWin32.WndProc(WindowProc);
            // Reading Handle creates the native window, which must exist before its procedure can
            // be replaced.
            _hMessageWindow = _messageForm.Handle;
            oldWndProc = NativeWin32.SetWindowLong(_hMessageWindow, NativeWin32.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(newWndProc));

            // Fills the cache that ModuleVersion and ModuleType read. The returned result is
            // ignored.
            _barcodeService.GetModuleStatus(ref _bcrStatus);
        }

        /// <summary>
        /// Runs on the form's thread, so the events are raised there and synchronously, while the
        /// message is being handled.
        /// </summary>
        int WindowProc(nint hwnd, uint msg, uint wParam, int lParam)
        {
            switch (msg)
            {
                // All five stage messages share one handler that converts the message into an
                // FwProgressStatus by offset.
                case WM_BCR_FW_CMP_PWD:
                case WM_BCR_FW_CHK_FILE:
                case WM_BCR_FW_DWNLD_2ND_LDR:
                case WM_BCR_FW_ERASE_MEM:
                case WM_BCR_FW_DWNLD_MAIN_PROG:
                    if (null != UpdateFwProgressStatus)
                        UpdateFwProgressStatus((FwProgressStatus)(msg - WM_BCR_FW_CMP_PWD));
                    break;

                case WM_BCR_FW_PROGRESS:
                    if (null != UpdateFwProgress)
                        UpdateFwProgress((int)wParam);
                    break;

                case WM_BCR_FW_UPD_RESULT:
                    if (null != UpdateFwFinalResult)
                        UpdateFwFinalResult((FwFinalResult)wParam);
                    break;
            }


            // Every message, handled or not, also goes to the saved procedure so the form keeps
            // its normal behaviour.
            return NativeWin32.CallWindowProc(oldWndProc, hwnd, msg, wParam, lParam);
        }
        
        /// <summary>
        /// The form belongs to the thread that made it, so the finalizer thread only puts the
        /// window procedure back, before the delegate behind it is collected.
        /// </summary>
        ~BarcodeDevice()
        {
            NativeWin32.SetWindowLong(_hMessageWindow, NativeWin32.GWL_WNDPROC, oldWndProc);
        }

        public void Dispose()
        {
            // A second call finds the form disposed and does nothing.
            if (_messageForm.IsDisposed)
                return;

            // Restores the original procedure before the window is destroyed. No firmware events
            // are raised after this.
            NativeWin32.SetWindowLong(_messageForm.Handle, NativeWin32.GWL_WNDPROC, oldWndProc);

            _messageForm.Dispose();

            // The hook is already undone, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #region Barcode device methods

        public event UpdateFwProgressEventHandler UpdateFwProgress;
        
        public event UpdateFwProgressStatusEventHandler UpdateFwProgressStatus;

        public event UpdateFwFinalResultEventHandler UpdateFwFinalResult;

        public string ModuleVersion
        {
            get 
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                // Decodes the first 20 bytes as ASCII, then trims NULs and 0x06 bytes from both
                // ends. A "1.23" followed by 16 NULs gives "1.23". This reads the cache without
                // refreshing it.
                return encoding.GetString(_bcrStatus.ModuleVersion, 0, 20).Trim('\0').Trim('\x6'); 
            }
        }

        public ModuleTypes ModuleType
        {
            // Bits 8 and up of the same field carry barcode type bits, which
            // ScanBarcode.SupportedBarcodeTypes reads.
            get { return (ModuleTypes)(_bcrStatus.BcrModuleType & 0xFF); }
        }

        public bool BarcodeReaderEnabled
        {
            get
            {
                // Refreshes the cache first. A failed status read also yields false, so false
                // means either disabled or unknown.
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    if (_bcrStatus.ModuleEnable == (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER)
                        return true;
                }

                return false;
            }
            set
            {
                // Only the ENABLE_MODULE mask bit and ModuleEnable are set; every other field
                // keeps its default. The result of UpdateSettings is not checked.
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();

                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.ENABLE_MODULE;

                if (value)
                    bcrStatus.ModuleEnable = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER;
                else
                    bcrStatus.ModuleEnable = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITHOUT_TRIGGER;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public bool KeyboardHook
        {
            get
            {
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    // The hook flag uses the same BCR_ENABLE values as ModuleEnable: WITH_TRIGGER
                    // means on.
                    if (_bcrStatus.KeyboardHook == (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER)
                        return true;
                }

                return false;
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();

                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.ENABLE_KEYBHOOK;

                if (value)
                    bcrStatus.KeyboardHook = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER;
                else
                    bcrStatus.KeyboardHook = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITHOUT_TRIGGER;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public TriggerKeys TriggerKey
        {
            get
            {
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    return (TriggerKeys)_bcrStatus.TriggerKey;
                }

                // When the status read fails this returns 0, which is not a named member, so
                // callers can test for it.
                return (TriggerKeys)0;
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();
                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.TRIGGER_BUTTON;
                bcrStatus.TriggerKey = (uint)value;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public void TriggerPress()
        {
            _barcodeService.SetTriggerPressed(true);
        }

        public void TriggerRelease()
        {
            _barcodeService.SetTriggerPressed(false);
        }


        public ReturnValues UpdateFirmware(string password, string firmwareFile)
        {
            BarcodeService.BCR_FW bcrFW = new BarcodeService.BCR_FW();

            // Routing the firmware messages to the hidden form is what makes the progress events
            // fire.
            bcrFW.hWnd = _messageForm.Handle;
            bcrFW.Password = password;
            bcrFW.UpdateFile = firmwareFile;

            return _barcodeService.UpdateFirmware(bcrFW);
        }

        public void CancelUpdateFirmware()
        {
            _barcodeService.CancelUpdateFirmware();
        }

        public ReturnValues SetDefault()
        {
            return _barcodeService.SetDefault();
        }

        public ReturnValues GetOptions(ref string output, MaskOptions mask)
        {
            return _barcodeService.GetOptions(ref output, mask);
        }

        public ReturnValues SetOptions(string bcrOptions, MaskOptions mask)
        {
            // Reading BarcodeReaderEnabled queries the module, so a failed status read also
            // returns ERR_BAROCODE_MODULE_DISABLED.
            if (!BarcodeReaderEnabled)
                return ReturnValues.ERR_BAROCODE_MODULE_DISABLED;

            BarcodeService.BCR_CustomOptionSetting cos = new BarcodeService.BCR_CustomOptionSetting();
            
            // With FILE the path goes into szOPFile. In both cases bcrOptions is also passed as
            // the second argument.
            if (mask == MaskOptions.FILE)
            {
                cos.dwMask = (uint)MaskOptions.FILE;
                cos.szOPFile = bcrOptions;
            }
            else
            {
                cos.dwMask = (uint)MaskOptions.STRING;
            }

            return _barcodeService.SetOptions(cos, bcrOptions);
        }

        public ReturnValues SetPassword(string oldPassword, string newPassword)
        {
            // The new password must be 6 to 12 characters inclusive: 5 is rejected and 12 is
            // accepted. oldPassword is not checked here.
            if (newPassword.Length < 6 || newPassword.Length > 12)
            {
                return ReturnValues.ERR_INVALID_PASSWORD;
            }

            return _barcodeService.SetPwd(oldPassword, newPassword);
        }

        public ReturnValues GetAllParameters(ref string output)
        {
            // Same enabled check as SetOptions, so a disabled or unreadable module returns before
            // the service is called.
            if (!BarcodeReaderEnabled)
                return ReturnValues.ERR_BAROCODE_MODULE_DISABLED;

            return _barcodeService.GetAllParameters(ref output);
        }

        #endregion
    }
}
