/*
 * Wraps the barcode reader driver, opened as the device "BCR0:", behind one shared instance that
 * opens its handle when the class is first used and closes it on Dispose or finalization. Most SDK
 * methods follow one pattern: allocate unmanaged buffers, marshal a request structure or word into
 * the input buffer, issue DeviceIoControl with a code built by CTL_CODE, read back a structure or
 * the driver's 4-byte status word, and free the buffers in a finally block. In the methods
 * returning ReturnValues, a failed ioctl maps to ERR_DEVICE_IO, and most driver status words are
 * cast straight to ReturnValues. Option handling also uses the file system: GetOptions reads the
 * option file the driver names, and SetOptions can first write a command string to a temporary
 * file beside it. Every call shares the single handle field, so all of them depend on the
 * constructor's successful Open.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace H1xSDK
{
    /// <summary>
    /// Holds one device handle, opened by the private constructor and released by Dispose; IsOpen
    /// guards Open against a second open and Dispose against a second close.
    /// </summary>
    class BarcodeService: IDisposable
    {
        /// <summary>
        /// The nine MASK_ values are distinct single bits from 0x1 to 0x100; MASK_ALL, 0x1FF, is
        /// all nine ORed together, and BCR_SETTINGS_MASK reuses seven of them.
        /// </summary>
        public const uint MASK_MODULE_VER = 0x00000001;	// Barcode module firmware version.
        public const uint MASK_SOUND_FILE = 0x00000002;	// Sound file wave
        public const uint MASK_BCTYPE = 0x00000004;		// Available Barcode types
        public const uint MASK_TRIGGER_KEY = 0x00000008;	// Trigger Key
        public const uint MASK_READ_MODE = 0x00000010;	// Continuous mode
        public const uint MASK_MODULE_ENABLE = 0x00000020;	// Barcode module is enable
        public const uint MASK_SOUND_ENABLE = 0x00000040;	// Sound is enable
        public const uint MASK_KEYHOOK_ENABLE = 0x00000080;	// Keyboard hook is enable
        public const uint MASK_BCR_TYPE = 0x00000100;		// Barcode module type
        public const uint MASK_ALL = 0x000001FF;
        public const uint MAX_WIDTH = 1279;
        public const uint MAX_HEIGHT = 1023;


        #region private structs

        /// <summary>
        /// Every control code below is built with METHOD_BUFFERED and FILE_ANY_ACCESS, both zero,
        /// so only the device type and the function number contribute bits.
        /// </summary>
        private const uint METHOD_NEITHER = 3;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_ANY_ACCESS = 0;
        private const uint FILE_DEVICE_BARCODE = 0x0000800C;

        private const int MAX_PATH = 260;
        private const int MAX_STRING = 256;
        private const int MAX_PASS = 12;

        #endregion
        #region private/protected fields

        /// <summary>
        /// Driver handle shared by every call; IntPtr.Zero means closed, and Open and Close both
        /// store zero whenever no device is held.
        /// </summary>
        private IntPtr _hBcrService = IntPtr.Zero;

        #endregion
        #region private class variables

        /// <summary>
        /// Packs a Windows I/O control code: device type in the top 16 bits, access in bits 14-15,
        /// function number in bits 2-13 and transfer method in the low 2 bits. For GET_STATUS:
        /// (0x800C &lt;&lt; 16) | (0 &lt;&lt; 14) | (0x805 &lt;&lt; 2) | 0 = 0x800C0000 | 0x2014 =
        /// 0x800C2014.
        /// </summary>
        private static uint CTL_CODE(uint DeviceType,uint Function,uint Method,uint Access)
        {
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        /// <summary>
        /// Static initializers run in textual order, so each code is computed once during class
        /// initialization, before TheInstance further down is created; TRIGGER works out to
        /// 0x800C0000 | (0x800 &lt;&lt; 2) = 0x800C2000.
        /// </summary>
        public static uint BCR_IOCTL_TRIGGER = CTL_CODE( FILE_DEVICE_BARCODE	, 0x800,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_SETOPTIONS =CTL_CODE( FILE_DEVICE_BARCODE	, 0x801,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_UPDATE_FIRMWARE =CTL_CODE( FILE_DEVICE_BARCODE , 0x804,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_GET_STATUS = CTL_CODE( FILE_DEVICE_BARCODE	, 0x805,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_GET_EVENTNAME = CTL_CODE(FILE_DEVICE_BARCODE	, 0x806,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_UPDATE_SETTING = CTL_CODE( FILE_DEVICE_BARCODE , 0x807,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_SETPWD = CTL_CODE( FILE_DEVICE_BARCODE	, 0x808,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_CANCEL_UPDATE= CTL_CODE(FILE_DEVICE_BARCODE	, 0x809,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_CUSTOM_SETOPTIONS = CTL_CODE(FILE_DEVICE_BARCODE	, 0x80D,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_SET_DEFAULT = CTL_CODE(FILE_DEVICE_BARCODE	, 0x80E,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_CUSTOM_GETOPTIONS = CTL_CODE(FILE_DEVICE_BARCODE	, 0x80F,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_READ_HUGE_DATA = CTL_CODE(FILE_DEVICE_BARCODE	, 0x810,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_IMAGER_ENABLE = CTL_CODE( FILE_DEVICE_BARCODE	, 0x811,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_IMAGER_DISABLE = CTL_CODE( FILE_DEVICE_BARCODE	, 0x812,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_GET_IMAGEDATA= CTL_CODE( FILE_DEVICE_BARCODE	, 0x813,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_TAKE_SNAPSHOT = CTL_CODE(FILE_DEVICE_BARCODE	, 0x814,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_STOP_IMGTFR = CTL_CODE(FILE_DEVICE_BARCODE	, 0x815,METHOD_BUFFERED,FILE_ANY_ACCESS);
        public static uint BCR_IOCTL_GET_ALL_PARAMETERS = CTL_CODE(FILE_DEVICE_BARCODE	, 0x816,METHOD_BUFFERED,FILE_ANY_ACCESS);


        #endregion

        #region Barcode structures

        /// <summary>
        /// Sequential class marshalled whole to and from the driver by GetModuleStatus and
        /// UpdateSettings; being a class, it can be refilled in place by Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_STATUS
        {
            /// <summary>
            /// Computed from the marshalled layout, not the managed one, so it follows any change
            /// to the field list or the SizeConst values.
            /// </summary>
            public uint Size = (uint)Marshal.SizeOf(typeof(BCR_STATUS));

            /// <summary>
            /// Holds MASK_ bits and starts at zero, so a new instance selects no fields until the
            /// caller sets some.
            /// </summary>
            public uint Mask = 0;

            /// <summary>
            /// Twenty raw bytes; ToString reads them as ASCII and strips the NUL padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] ModuleVersion = new byte[20];

            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PATH)]
            public string GoodSoundFile = null;

            public uint BarcodeType;
                
            public uint TriggerKey;
	            
            public uint ReadMode;

            public uint ModuleEnable;

            public uint GoodReadSound;
                
            public uint KeyboardHook;

            public uint BcrModuleType;

            public uint BarCodeTypeSupport;

            /// <summary>
            /// Puts each field on its own CRLF-terminated line. ModuleVersion is decoded over all
            /// 20 bytes and NUL characters are trimmed from both ends, so the bytes '2', '.', '1'
            /// followed by seventeen zeros print as "2.1".
            /// </summary>
            public override string ToString()
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                String version = encoding.GetString(this.ModuleVersion, 0, 20).Trim(new Char[]{'\0'});
                return("BAR_STATUS Structure " + "\r\n"
	                + "Size: " + this.Size + "\r\n"
					                + "Mask: " + this.Mask + "\r\n"
					                + "ModuleVersion: " + version + "\r\n"
					                + "Soundfile: " + this.GoodSoundFile + "\r\n"
					                + "BarcodeType: " + this.BarcodeType + "\r\n"
					                + "TriggerKey: " + this.TriggerKey + "\r\n"
					                + "ReadMode: " + this.ReadMode + "\r\n"
					                + "ModuleEnable: " + this.ModuleEnable + "\r\n"
					                + "GoodSound: " + this.GoodReadSound + "\r\n"
					                + "Keyboardhook: " + this.KeyboardHook + "\r\n"
					                + "BarcodeModuleType: " + this.BcrModuleType + "\r\n"
					                + "BarcodeTypeSupport: " + this.BarCodeTypeSupport + "\r\n" );
            }
        }

        /// <summary>
        /// Marshalled as one block into the UpdateFirmware input buffer; the field order here is
        /// the byte order the driver receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_FW
        {
            public IntPtr hWnd = IntPtr.Zero;
		
                [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PATH)]
		        public string UpdateFile = null;
    		
                /// <summary>
                /// Thirteen characters are reserved and the marshalled string needs its terminator,
                /// so a password fits in at most 12 characters.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PASS + 1)]
                public string Password = null;
        }

        /// <summary>
        /// Exchanged with the driver by GetOptions and SetOptions; dwMask holds a
        /// BarcodeDevice.MaskOptions value, and szOPFile is the option file path that is reported
        /// or sent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_CustomOptionSetting
        {
            public uint dwSize = (uint)Marshal.SizeOf(typeof(BCR_CustomOptionSetting));

            public uint dwMask = 0;

            [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PATH)]
		    public string szOPFile = null;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_STRING)]
            public byte[] szOPString = new byte[MAX_STRING]; 
        }

        /// <summary>
        /// Sixteen uints in sequence, 64 bytes when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_ImageInfo
        {
	        public uint No		      = 0;
	        public uint Length		 = 0;
	        public uint Left		   = 0;
	        public uint Top			  = 0;
	        public uint Right		    = 0;
	        public uint Bottom		   = 0;
	        public uint Resolution	    = 0;
	        public uint BitsPerPixel	  = 0;
	        public uint FileFormat     = 0;
	        public uint TriggerShot    = 0;
	        public uint Gain				   = 0;
	        public uint Shutter		    = 0;
	        public uint MaxV			      = 0;
	        public uint AveV				  = 0;
	        public uint BottomV		    = 0;
	        public uint TransCnt         = 0;
        }

        /// <summary>
        /// Five pointer-sized fields followed by a uint; because the pointers are IntPtr, the
        /// marshalled size follows the process pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_GetImageCaptureDataOut
        {
	        public IntPtr ImageInfo = IntPtr.Zero;
	        public IntPtr ImageData = IntPtr.Zero;
	        public IntPtr ImageDataLength = IntPtr.Zero;
	        public IntPtr DecodeData = IntPtr.Zero;
	        public IntPtr DecodeDataLength = IntPtr.Zero;
	        public uint Result = 0;
        }

        /// <summary>
        /// C# structs are laid out sequentially by default, which matters because TakeSnapShot
        /// hands the driver this struct's raw address instead of a marshalled copy.
        /// </summary>
        public struct BCR_GetImageCaptureDataIn
        {
	        public uint Left       ;
	        public uint Top	     ;
	        public uint Right      ;
	        public uint Bottom     ;
	        public uint Resolution ;
	        public uint BitsPerPixel;
	        public uint Rotation   ;
	        public uint JPEGQuality;
	        public uint SnapShot   ;
	        public uint FileFormat ;
        }

        /// <summary>
        /// Request for BCR_IOCTL_TAKE_SNAPSHOT. The address and window fields are plain uints, so
        /// they hold 32-bit values; TakeSnapShot overwrites every field except Size before each
        /// use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BCR_TakeSnapshot
        {
            public uint Size = (uint)Marshal.SizeOf(typeof(BCR_TakeSnapshot));
            public uint ImageCaptureDataIn	   = 0;
		    public uint phWndImage = 0;	
		    public uint hWndProgress        = 0;
		    public uint ShowProgress        = 1;
		    public uint LineCount           = 10;
        }

        /// <summary>
        /// Describes a caller-owned buffer: GetAllParameters allocates pBuff, puts its length in
        /// dwBuffLen and reads the struct back after the call.
        /// </summary>
        public struct BCR_Param_Buff
        {
	        public IntPtr		pBuff;
	        public uint     dwBuffLen;
	        public uint     bSuccess;
        }

        /// <summary>
        /// Both passwords travel in one fixed-size block; SetPwd fills it and marshals it as the
        /// ioctl input.
        /// </summary>
        public struct BCR_SET_PW
        {
             [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PASS + 1)]
		     public string szOldPassword;
                
             [MarshalAs(UnmanagedType.ByValTStr,SizeConst = MAX_PASS + 1)]
		     public string szNewPassword;
        }

        /// <summary>
        /// Names the one field of BCR_STATUS that an UpdateSettings call writes.
        /// </summary>
        public enum BCR_SETTINGS_MASK : uint
        {
            ENABLE_MODULE = MASK_MODULE_ENABLE,
            ENABLE_KEYBHOOK = MASK_KEYHOOK_ENABLE,
            TRIGGER_BUTTON = MASK_TRIGGER_KEY,
            READ_MODE = MASK_READ_MODE,
            GOOD_SOUND_FILE = MASK_SOUND_FILE,
            READ_GOOD_SOUND = MASK_SOUND_ENABLE,
            BARCODE_TYPE = MASK_BCTYPE
        }

        /// <summary>
        /// The on and off values of ModuleEnable, KeyboardHook and GoodReadSound.
        /// </summary>
        public enum BCR_ENABLE : uint
        {
            BCR_ENABLE_WITHOUT_TRIGGER = 0,
            BCR_ENABLE_WITH_TRIGGER = 1
        }

        #endregion
        
        #region internal constructors

        /// <summary>
        /// Created by the static initializer the first time the class is used. If Open throws, the
        /// exception reaches the caller wrapped in a TypeInitializationException, and later uses of
        /// the type in the same application domain throw again.
        /// </summary>
        public static readonly BarcodeService TheInstance = new BarcodeService();

        /// <summary>
        /// Private by default, so TheInstance is the only object and owns the only handle.
        /// </summary>
        BarcodeService()
        {
            Open();
        }

        #endregion


        #region finalization and Dispose

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~BarcodeService()
        {
            Dispose();
        }

        /// <summary>
        /// Closes only while a handle is held, so a second Dispose, or the finalizer after a failed
        /// open, leaves the device alone.
        /// </summary>
        public void Dispose()
        {
            if (IsOpen) Close();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region public properties

        /// <summary>
        /// A handle read as a positive 32-bit value counts as open; every closed state, including a
        /// failed CreateFile, is stored as IntPtr.Zero.
        /// </summary>
        public bool IsOpen
        {
            get{return _hBcrService.ToInt32() > 0;}
        }

        /// <summary>
        /// Each read of the property issues BCR_IOCTL_GET_EVENTNAME again with no input and decodes
        /// the reply from a fresh 64-byte unmanaged buffer.
        /// </summary>
        public String BarcodeReadEventName
        {
            get 
            { 
                uint bytesReturned = 0;

                IntPtr outBuf = Marshal.AllocHGlobal(64);

                String eventName = "";

                try
                {
                    // The output length is the size of outBuf; keep the two equal if either
                    // changes. The name is read back as a NUL-terminated UTF-16 string, so 64
                    // bytes hold at most 31 characters plus the terminator.
                    bool success = NativeWin32.DeviceIoControl(
                        _hBcrService,
                        BCR_IOCTL_GET_EVENTNAME,
                        IntPtr.Zero,
                        0,
                        outBuf,
                        64,
                        ref bytesReturned, 
                        IntPtr.Zero);

                    // On failure the buffer holds no name, and the empty name stays.
                    if (success)
                        eventName = Marshal.PtrToStringUni(outBuf);
                }
                finally
                {
                    // Freed in finally, so the buffer is released even if the ioctl or the string
                    // decoding throws.
                    Marshal.FreeHGlobal(outBuf);
                }

                return eventName; 
            }
        }
        

        #endregion

        #region private/protected methods

        /// <summary>
        /// Called once, from the constructor; the handle it stores is the one every later ioctl and
        /// ReadFile uses.
        /// </summary>
        private void Open()
        {
            // A second open would overwrite the existing handle without closing it, so it is
            // refused.
            if (IsOpen) throw new IOException("Barcode service is already open.");

            _hBcrService = NativeWin32.CreateFile("BCR0:",
                0xC0000000, 
				0,
				0,
				3, 
				0,
				0);

            // CreateFile reports failure as -1; resetting the field to zero keeps IsOpen false, so
            // Dispose skips CloseHandle.
            if(_hBcrService.ToInt32() == -1)
            {
                _hBcrService = IntPtr.Zero;
                throw new FileNotFoundException("Unable to open BCR service");
            }
        }

        /// <summary>
        /// Zeroing after CloseHandle marks the service closed, so Dispose does not close the same
        /// handle twice.
        /// </summary>
        private void Close()
        {
            NativeWin32.CloseHandle(_hBcrService);
            _hBcrService = IntPtr.Zero;
        }

        /// <summary>
        /// Reads up to barcodeBuffer.Length bytes from the driver and returns how many arrived; a
        /// failed read returns 0, the same as a read of no bytes. A null buffer throws
        /// NullReferenceException before the driver is called.
        /// </summary>
        public int ReadBarcodeData([Out] byte[] barcodeBuffer)
        {
            uint bytesRead = 0;


            if(NativeWin32.ReadFile(_hBcrService, barcodeBuffer, barcodeBuffer.Length, ref bytesRead, 0))
            {
                return (int)bytesRead;
            }
            return 0;
        }
        #endregion

        #region main SDK functions

        /// <summary>
        /// Fills bcrStatus in place: the object is marshalled into a buffer of its marshalled size,
        /// passed as the GET_STATUS output buffer, and copied back only if the ioctl succeeds. On
        /// failure it returns false, and bcrStatus keeps the values it came in with.
        /// </summary>
        public bool GetModuleStatus(ref BCR_STATUS bcrStatus)
        {
            uint bytesReturned = 0;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_STATUS)));

            // Copying the caller's values in first means bytes the driver leaves untouched come
            // back as they were rather than as uninitialized memory.
            Marshal.StructureToPtr(bcrStatus, outbuff, true);
            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_GET_STATUS,
                    IntPtr.Zero,
                    0, 
                    outbuff, 
                    (uint)Marshal.SizeOf(typeof(BCR_STATUS)),
                    ref bytesReturned, 
                    IntPtr.Zero);

                if (!success)
                {
                    return false;
                }

                // This PtrToStructure overload writes into the existing object, which works
                // because BCR_STATUS is a class.
                Marshal.PtrToStructure(outbuff, bcrStatus);
            }
            finally
            {
                Marshal.FreeHGlobal(outbuff); 
            }
            return true;
        }

        /// <summary>
        /// Sends the whole structure as input and returns the driver's status word cast to
        /// ReturnValues; only a failed ioctl yields ERR_DEVICE_IO here, so any other value comes
        /// from the driver.
        /// </summary>
        public ReturnValues UpdateSettings(BCR_STATUS bcrStatus)
        {
            uint bytesReturned = 0;

            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_STATUS)));
            Marshal.StructureToPtr(bcrStatus, inbuf, false);

            // Every status-returning call uses a 4-byte output buffer that the driver fills with
            // its status word.
            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            uint returnValue = 0;
            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_UPDATE_SETTING,
                    inbuf, 
                    (uint)Marshal.SizeOf(typeof(BCR_STATUS)),
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);


                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            return (ReturnValues)returnValue; 
        }

        /// <summary>
        /// Encodes the trigger state as a 4-byte input word: true sends 2 and false sends 1, and
        /// the driver's status word comes back cast to ReturnValues.
        /// </summary>
        public ReturnValues SetTriggerPressed(bool value)
        {
            uint bytesReturned = 0;

            uint intValue;

            if (value)

                intValue = 2;

            else

                intValue = 1;

            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            Marshal.WriteInt32(inbuf, (int)intValue);


            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint returnValue = 0;

            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_TRIGGER, 
                    inbuf, 
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned,
                    IntPtr.Zero);


                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            return (ReturnValues)returnValue; 
        }

        /// <summary>
        /// Same request pattern as UpdateSettings, with a marshalled BCR_FW as input; returns the
        /// driver's status word, or ERR_DEVICE_IO if the ioctl fails.
        /// </summary>
        public ReturnValues UpdateFirmware(BCR_FW bcrFirmware)
        {
            uint bytesReturned = 0;

            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_FW)));

            Marshal.StructureToPtr(bcrFirmware, inbuf, true);

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            uint returnValue = 0;
            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_UPDATE_FIRMWARE,
                    inbuf, 
                    (uint)Marshal.SizeOf(typeof(BCR_FW)), 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned,
                    IntPtr.Zero);

                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            return (ReturnValues)returnValue;
        }

        /// <summary>
        /// Issues BCR_IOCTL_CANCEL_UPDATE with an input buffer the size of BCR_FW and returns the
        /// driver's status word, or ERR_DEVICE_IO if the ioctl fails.
        /// </summary>
        public ReturnValues CancelUpdateFirmware()
        {
            uint bytesReturned = 0;


            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_FW)));

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            uint returnValue = 0;
            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_CANCEL_UPDATE,
                    inbuf,
                    (uint)Marshal.SizeOf(typeof(BCR_FW)),
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            return (ReturnValues)returnValue;
        }

        /// <summary>
        /// Sends no input. The status word is read before success is checked, but it is returned
        /// only when the ioctl succeeded; otherwise the result is ERR_DEVICE_IO.
        /// </summary>
        public ReturnValues SetDefault()
        {
            bool success;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint bytesReturned = 0;
            uint returnValue;

            try
            {
                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_SET_DEFAULT,
                    IntPtr.Zero,
                    0,
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(outbuff);
            }

            if (!success) return ReturnValues.ERR_DEVICE_IO;

            return (ReturnValues)returnValue;

        }

        /// <summary>
        /// With mask FILE, output becomes the option file path the driver reports. With any other
        /// mask, the method calls itself with FILE to get that path, which repeats the ioctl, and
        /// then output becomes the first line of that file. The outer ioctl's success is checked
        /// last, after output has been set.
        /// </summary>
        public ReturnValues GetOptions(ref String output, BarcodeDevice.MaskOptions mask)
        {
            // Buffer for options request
            BCR_CustomOptionSetting options;
            bool success;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_CustomOptionSetting)));

            uint bytesReturned = 0;

            ReturnValues result;

            try
            {

                success = NativeWin32.DeviceIoControl(_hBcrService, BCR_IOCTL_CUSTOM_GETOPTIONS, IntPtr.Zero, 0, outbuff,
                    (uint)Marshal.SizeOf(typeof(BCR_CustomOptionSetting)), ref bytesReturned, IntPtr.Zero);

                // The whole structure is copied out before the mask is tested, so the path is
                // ready for the FILE case.
                options = (BCR_CustomOptionSetting)Marshal.PtrToStructure(outbuff, typeof(BCR_CustomOptionSetting));

                if (mask == BarcodeDevice.MaskOptions.FILE)
                {
                    output = options.szOPFile;
                }

                else
                {

                    // The recursive call has its own buffer and ioctl; any failure it reports,
                    // including ERR_DEVICE_IO, is passed straight back.
                    result = GetOptions(ref output, BarcodeDevice.MaskOptions.FILE);

                    if (result != ReturnValues.SUCCESS)
                    {
                        return result;
                    }

                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(output);

                    if (!fileInfo.Exists)
                    {
                        return ReturnValues.ERR_FILE_DOES_NOT_EXIST;
                    }

                    try
                    {
                        System.IO.StreamReader settingsFile = new System.IO.StreamReader(output);

                        // Only the first line is kept; for an empty file ReadLine returns null, so
                        // output becomes null.
                        output = settingsFile.ReadLine();

                        settingsFile.Close();
                    }

                    catch
                    {
                        // Any exception while opening or reading the file is reported as
                        // ERR_FILE_READ_WRITE instead of being thrown.
                        return ReturnValues.ERR_FILE_READ_WRITE;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(outbuff);
            }

            if (!success)
            {
                return ReturnValues.ERR_DEVICE_IO;
            }

            return ReturnValues.SUCCESS;
        }

        /// <summary>
        /// bcr_option is changed in place. With mask STRING, dwMask becomes FILE and
        /// szOPFile points to the temp file, and the caller sees both changes.
        /// </summary>
        public ReturnValues SetOptions(BCR_CustomOptionSetting bcr_option, string option)
        {

            // With mask STRING, option is the command text. It is written to a file beside the
            // current option file, and that file is sent instead.
            if (bcr_option.dwMask == (uint)BarcodeDevice.MaskOptions.STRING)
            {
                // Save the command string to a temp config file

                String directory = "";
                // The current option file's folder is where the temporary file goes, so a failure
                // to read that path stops the method before anything is written.
                ReturnValues result = GetOptions(ref directory, BarcodeDevice.MaskOptions.FILE);


                if (result != ReturnValues.SUCCESS)
                {
                    return result;
                }

                try
                {
                    // Cuts the path at its last backslash: "\Flash\bcr\opt.bcr" becomes
                    // "\Flash\bcr". With no backslash, LastIndexOf gives -1, Remove throws, and
                    // the catch turns that into ERR_FILE_DOES_NOT_EXIST.
                    directory = directory.Remove(directory.LastIndexOf('\\'), directory.Length - directory.LastIndexOf('\\'));
                }
                catch
                {
                    return ReturnValues.ERR_FILE_DOES_NOT_EXIST;
                }
                // The temporary file always has this name, and StreamWriter replaces an existing
                // file, so each STRING call overwrites the previous command file.
                directory += "\\~~_TempCommandCode_~~.bcr";

                try
                {
                    System.IO.StreamWriter commandFile = new System.IO.StreamWriter(directory);
                    commandFile.Write(option);
                    commandFile.Close();
                }
                catch
                {
                    return ReturnValues.ERR_FILE_READ_WRITE;
                }

                bcr_option.dwMask = (uint)BarcodeDevice.MaskOptions.FILE;
                bcr_option.szOPFile = directory;
            }

            // Check if configure file exists

            uint bytesReturned = 0;
            try
            {
                // Checked before any unmanaged memory is allocated; a null or malformed path makes
                // FileInfo throw, which is reported the same as a missing file.
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(bcr_option.szOPFile);

                if (!fileInfo.Exists)
                {
                    return ReturnValues.ERR_FILE_DOES_NOT_EXIST;
                }
            }
            catch
            {
                return ReturnValues.ERR_FILE_DOES_NOT_EXIST;
            }


            
            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_CustomOptionSetting)));

            // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
            // marshalled strings to release.
            Marshal.StructureToPtr(bcr_option, inbuf, false);

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint returnValue = 0;
            bool success;

            try
            {
                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_CUSTOM_SETOPTIONS,
                    inbuf, 
                    (uint)Marshal.SizeOf(typeof(BCR_CustomOptionSetting)), 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            // Only a driver result of SUCCESS from a call that succeeded counts as success and is
            // returned cast to ReturnValues. Anything else becomes ERR_DEVICE_IO.
            if (!success || returnValue != (uint)ReturnValues.SUCCESS)
            {
                return ReturnValues.ERR_DEVICE_IO;
            }

            return (ReturnValues)returnValue;
        }

        /// <summary>
        /// Sends the old and new password in one BCR_SET_PW block and returns the driver's status
        /// word, or ERR_DEVICE_IO if the ioctl fails.
        /// </summary>
        public ReturnValues SetPwd(string oldPassword, string newPassword)
        {
            bool success;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint bytesReturned = 0;
            uint returnValue;

            BCR_SET_PW setPasswordStruct = new BCR_SET_PW();

            // string.Copy throws ArgumentNullException when either password is null.
            setPasswordStruct.szOldPassword = string.Copy(oldPassword);
            setPasswordStruct.szNewPassword = string.Copy(newPassword);

            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_SET_PW)));

            Marshal.StructureToPtr(setPasswordStruct, inbuf, false);

            try
            {
                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_SETPWD,      
                    inbuf, 
                    (uint)Marshal.SizeOf(typeof(BCR_SET_PW)),
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
            }

            if (!success)
            {
                return ReturnValues.ERR_DEVICE_IO;
            }

            return (ReturnValues)returnValue;

        }

        /// <summary>
        /// The driver gets a BCR_Param_Buff describing a 5000-byte buffer allocated here; the
        /// struct is read back afterwards, and the returned dwBuffLen, not 5000, decides how many
        /// bytes are decoded.
        /// </summary>
        public ReturnValues GetAllParameters(ref String output)
        {
            bool success;

            BCR_Param_Buff paramBuff = new BCR_Param_Buff();

            paramBuff.bSuccess = 0;

            paramBuff.dwBuffLen = 5000;

            paramBuff.pBuff = Marshal.AllocHGlobal((int)paramBuff.dwBuffLen);

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_Param_Buff)));

            Marshal.StructureToPtr(paramBuff, outbuff, false);

            uint bytesReturned = 0;

            try
            {
                success = NativeWin32.DeviceIoControl(
                    _hBcrService, 
                    BCR_IOCTL_GET_ALL_PARAMETERS, 
                    IntPtr.Zero, 
                    0, 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(BCR_Param_Buff)), 
                    ref bytesReturned, 
                    IntPtr.Zero);
            }
            finally
            {
                // Decoding runs in finally, so output is assigned even when the ioctl fails. If
                // dwBuffLen comes back as 1200, bytes 0 to 1199 are decoded as ASCII and trailing
                // NULs are trimmed.
                BCR_Param_Buff resultBuff = (BCR_Param_Buff)Marshal.PtrToStructure(outbuff, typeof(BCR_Param_Buff));

                Byte[] byteArray = new Byte[resultBuff.dwBuffLen];

                Marshal.Copy(resultBuff.pBuff, byteArray, 0, (int)resultBuff.dwBuffLen);

                ASCIIEncoding encoding = new ASCIIEncoding();

                output = encoding.GetString(byteArray, 0, (int)resultBuff.dwBuffLen);
                output = output.TrimEnd(new Char[]{'\0'});

                // The buffer freed is the one allocated above through paramBuff, whatever pointer
                // the returned struct holds.
                Marshal.FreeHGlobal(paramBuff.pBuff);
                Marshal.FreeHGlobal(outbuff);
            }

            if (!success)
            {
                return ReturnValues.ERR_DEVICE_IO;
            }

            return ReturnValues.SUCCESS;
        }

        /// <summary>
        /// Switches the imager on; neither the ioctl's success nor its output reaches the caller.
        /// TakeSnapShot calls it before each capture.
        /// </summary>
        public void ImagerEnable()
        {
            bool success;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint bytesReturned = 0;

            try
            {
                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_IMAGER_ENABLE, 
                    IntPtr.Zero, 
                    0, 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned,
                    IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(outbuff);
            }
        }

        /// <summary>
        /// Switches the imager off; TakeSnapShot calls it from its finally block, so it runs after
        /// every capture attempt.
        /// </summary>
        public void ImagerDisable()
        {
            bool success;

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint bytesReturned = 0;

            try
            {

                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_IMAGER_DISABLE,
                    IntPtr.Zero,
                    0, 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                uint returnValue = (uint)Marshal.ReadInt32(outbuff);

            }
            finally
            {
                Marshal.FreeHGlobal(outbuff);
            }


        }

        /// <summary>
        /// Sends BCR_IOCTL_STOP_IMGTFR with no input and returns the driver's status word, or
        /// ERR_DEVICE_IO if the ioctl fails.
        /// </summary>
        public ReturnValues CancelSnapShot()
        {

            bool success; 

            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));

            uint bytesReturned = 0;

            uint returnValue = 0;

            try
            {
                
                success = NativeWin32.DeviceIoControl(
                    _hBcrService,
                    BCR_IOCTL_STOP_IMGTFR, 
                    IntPtr.Zero, 
                    0, 
                    outbuff,
                    (uint)Marshal.SizeOf(typeof(uint)), 
                    ref bytesReturned, 
                    IntPtr.Zero);

                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);
            }
            finally
            {

                Marshal.FreeHGlobal(outbuff);
            }

            return (ReturnValues)returnValue;

        }

        /// <summary>
        /// Reused by every TakeSnapShot call; each call overwrites its fields before marshalling
        /// it.
        /// </summary>
        BCR_TakeSnapshot _takeSnapShot = new BCR_TakeSnapshot();
        /// <summary>
        /// Enables the imager, sends a snapshot request that refers to imgDataIn, returns the
        /// driver's status word or ERR_DEVICE_IO, and disables the imager again on every exit path.
        /// The method is unsafe because it takes an address, so the project must allow unsafe code.
        /// </summary>
        public unsafe ReturnValues TakeSnapShot(uint hWndProgress, BCR_GetImageCaptureDataIn imgDataIn)
        {
            ImagerEnable();

            // Construct the BCR_TakeSnapshot object
            _takeSnapShot.ImageCaptureDataIn = (uint) (&imgDataIn);
            _takeSnapShot.phWndImage = 0;
            _takeSnapShot.hWndProgress = hWndProgress;
            _takeSnapShot.ShowProgress = 1;
            // LineCount is set to 3 here, replacing the class default of 10.
            _takeSnapShot.LineCount = 3;

            // Marshalled after all fields are set. ImageCaptureDataIn holds the address of the
            // by-value imgDataIn parameter, a fixed variable that needs no pinning and stays valid
            // until TakeSnapShot returns, after the ioctl below.
            IntPtr inbuf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BCR_TakeSnapshot)));
            Marshal.StructureToPtr(_takeSnapShot, inbuf, true);



            uint bytesReturned = 0;	

            // Output buffer to verify the return status of the IOCTL call
            IntPtr outbuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            uint returnValue = 0;
            try
            {
                bool success = NativeWin32.DeviceIoControl(
                    _hBcrService,								// Barcode driver handle
                    BCR_IOCTL_TAKE_SNAPSHOT,					// IOCTL type
                    inbuf,						// BCR_TakeSnapshot struct	
                    (uint)Marshal.SizeOf(typeof(BCR_TakeSnapshot)),				// number of bytes to xfer
                    outbuff,						// Returned data
                    (uint)Marshal.SizeOf(typeof(uint)),		// sizeof returned data
                    ref bytesReturned,
                    IntPtr.Zero
                    );

                if (!success)
                {
                    return ReturnValues.ERR_DEVICE_IO;
                }

                returnValue = (uint)Marshal.ReadInt32(outbuff);

            }
            finally
            {
                Marshal.FreeHGlobal(inbuf);
                Marshal.FreeHGlobal(outbuff);
                // Disabling in finally turns the imager off after success, after ERR_DEVICE_IO and
                // after an exception alike.
                ImagerDisable();
            }

            return (ReturnValues)returnValue;
        }

        #endregion
    }
}
