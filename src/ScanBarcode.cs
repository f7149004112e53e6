/*
 * Exposes barcode read settings and tells the caller when scanned data is ready. The constructor
 * opens the service's named manual-reset event and starts a background thread that waits on it.
 * Each signal is reset and posted through BeginInvoke to the control created in the constructor,
 * which raises BarcodeDataReceived on that control's thread. ReadBarcodeData copies the data into
 * a caller buffer. Dispose sets the close flag, signals the event to wake the thread, stops it and
 * closes the handle. Settings getters refresh the shared status, and setters send one Mask bit
 * each.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;


namespace H1xSDK
{
    public class ScanBarcode : IDisposable
    {
        #region Constants

        /// <summary>
        /// Each type is one bit, so sets combine with |. ID_ALL_ADDONS is bit 31.
        /// </summary>
        [FlagsAttribute]
        public enum BarcodeTypes : uint
        {
            ID_UPC = 0x000000001,
            ID_EAN = 0x000000002,
            ID_CODE_39 = 0x000000004,
            ID_TRIOPTIC = 0x000000008,
            ID_CODABAR = 0x000000010,
            ID_INDUSTRIAL = 0x000000020,
            ID_INTERLEAVED = 0x000000040,
            ID_SCODE = 0x000000080,
            ID_MATRIX = 0x000000100,
            ID_CHINESE = 0x000000200,
            ID_KOREAN = 0x000000400,
            ID_IATA = 0x000000800,
            ID_MSI = 0x000001000,
            ID_TELEPEN = 0x000002000,
            ID_UK = 0x000004000,
            ID_CODE_128 = 0x000008000,
            ID_CODE_93 = 0x000010000,
            ID_CODE_11 = 0x000020000,
            ID_RSS = 0x000040000,
            ID_RSS_LMT = 0x000080000,
            ID_RSS_EXP = 0x000100000,
            ID_DMATRIX = 0x000200000,
            ID_DMATRIX_200 = 0x000400000,
            ID_AZTEC = 0x000800000,
            ID_AZTECRUN = 0x001000000,
            ID_QR = 0x002000000,
            ID_MAXI = 0x004000000,
            ID_PDF417 = 0x008000000,
            ID_MICROPDF = 0x010000000,
            ID_ALL_ADDONS = 0x080000000
        }

        /// <summary>
        /// RM_SINGLE is 1 and RM_MULTIPLE is 2.
        /// </summary>
        public enum ReadModes {RM_UNKNOWN = 0, RM_SINGLE, RM_MULTIPLE};
        #endregion

        /// <summary>
        /// Carries no data; the handler fetches the data with ReadBarcodeData.
        /// </summary>
        public delegate void BarcodeDataReceivedEventHandler();

        delegate void UpdateDataEventHandler();
        #region Private Members
        internal static BarcodeService _barcodeService;

        internal Thread _barcodeEventReaderThread;
        
        internal NativeWin32.EventWaitHandle _hBcrReadData;

        /// <summary>
        /// Its thread is where BarcodeDataReceived handlers run.
        /// </summary>
        internal Control _controlInvoke;

        /// <summary>
        /// Set by Dispose and checked by the reader thread each time the wait returns.
        /// </summary>
        internal bool _fCloseThread = false; 

        internal BarcodeService.BCR_STATUS _bcrStatus = new BarcodeService.BCR_STATUS();
        #endregion

        public ScanBarcode()
        {
            _barcodeService = BarcodeService.TheInstance;

            _controlInvoke = new Control();
            // Reading Handle creates the window on the constructing thread; BeginInvoke needs it
            // to post to that thread.
            IntPtr invokeHandle = _controlInvoke.Handle;

            _barcodeEventReaderThread = new Thread(BarcodeEventReaderThread);
            _barcodeEventReaderThread.Name = "barcode event reader";
            // A background thread does not keep the process alive when the owner never disposes.
            _barcodeEventReaderThread.IsBackground = true;

            _fCloseThread = false;
            // Created non-signaled with manual reset, so once set it stays signaled until the
            // reader thread calls Reset.
            _hBcrReadData = new NativeWin32.EventWaitHandle(false, NativeWin32.EventResetMode.ManualReset, _barcodeService.BarcodeReadEventName);
            // Started last, so that the event and the control already exist when the thread uses
            // them.
            _barcodeEventReaderThread.Start();
        }

        ~ScanBarcode()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Set before the event is signaled, so the woken thread leaves its loop instead of
            // posting a notification.
            _fCloseThread = true;

            try
            {
                // Each shutdown step has its own empty catch, so one failure does not stop the
                // steps after it.
                _hBcrReadData.Set();
            }
            catch(Exception)
            {
            }

            try
            {
                _barcodeEventReaderThread.Abort();
            }
            catch(Exception)
            {                
            }

            try
            {
                _hBcrReadData.Close();
            }
            catch (Exception)
            {
            }

            // Disposing the control means a notification still queued through BeginInvoke cannot
            // run afterwards.
            _controlInvoke.Dispose();
            _barcodeEventReaderThread = null;

            GC.SuppressFinalize(this);
        }

        #region Barcode reading methods

        public event BarcodeDataReceivedEventHandler BarcodeDataReceived;
        
        public ReadModes ReadMode
        {
            get 
            {
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    return (ReadModes)_bcrStatus.ReadMode;
                }

                // A failed status read returns RM_UNKNOWN.
                return ReadModes.RM_UNKNOWN;
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();
                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.READ_MODE;
                bcrStatus.ReadMode = (uint)value;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public string GoodReadSoundFile
        {
            get
            {
                

                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    return _bcrStatus.GoodSoundFile;
                }

                // A failed status read returns an empty string.
                return "";
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();
                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.GOOD_SOUND_FILE;
                bcrStatus.GoodSoundFile = value;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public bool GoodReadSound
        {
            get
            {
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    if (_bcrStatus.GoodReadSound == (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER)
                        return true;
                }

                return false;
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();
                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.READ_GOOD_SOUND;

                if (value)
                    bcrStatus.GoodReadSound = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITH_TRIGGER;
                else
                    bcrStatus.GoodReadSound = (uint)BarcodeService.BCR_ENABLE.BCR_ENABLE_WITHOUT_TRIGGER;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public BarcodeTypes EnabledBarcodeTypes
        {
            get
            {
                if (_barcodeService.GetModuleStatus(ref _bcrStatus))
                {
                    return (BarcodeTypes)_bcrStatus.BarcodeType;
                }

                // A failed status read returns 0, meaning no types.
                return (BarcodeTypes)0;
            }
            set
            {
                BarcodeService.BCR_STATUS bcrStatus = new BarcodeService.BCR_STATUS();
                bcrStatus.Mask = (uint)BarcodeService.BCR_SETTINGS_MASK.BARCODE_TYPE;
                bcrStatus.BarcodeType = (uint)value;

                _barcodeService.UpdateSettings(bcrStatus);
            }
        }

        public BarcodeTypes SupportedBarcodeTypes
        {
            get
            {
                // Bits 8 to 31 of BcrModuleType become type bits 0 to 23, and BarCodeTypeSupport
                // fills bits 24 and up. For example, 0x302 gives 3, which is ID_UPC|ID_EAN, and a
                // support value of 2 gives 0x02000000, which is ID_QR, for a total of 0x02000003.
                // This reads the cache without refreshing it.
                return (BarcodeTypes)(((_bcrStatus.BcrModuleType & 0xFFFFFF00) >> 8) + (_bcrStatus.BarCodeTypeSupport << 24));
            }
        }


        public int ReadBarcodeData([Out] Byte[] barcodeBuffer)
        {
            return _barcodeService.ReadBarcodeData(barcodeBuffer);
        }

        void UpdateDataReceivedEvent()
        {
            // Called through BeginInvoke, so it runs on the control's thread. It does nothing when
            // there are no handlers.
            if (BarcodeDataReceived != null)
                BarcodeDataReceived();
        }

        void BarcodeEventReaderThread()
        {
            try
            {
                while (true)
                {
                    // Waits with no timeout until the service or Dispose sets the event.
                    if (_hBcrReadData.WaitOne())
                    {
                        // Checked before Reset, so the signal sent by Dispose ends the loop.
                        if (_fCloseThread)
                            break;

                        // A manual-reset event stays set, so without this WaitOne would return at
                        // once and the loop would keep posting notifications.
                        _hBcrReadData.Reset();

                        //notify user
                        _controlInvoke.BeginInvoke(new UpdateDataEventHandler(UpdateDataReceivedEvent));
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        #endregion
    }
}
