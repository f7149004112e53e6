/*
 * Declares P/Invoke entry points into coredll.dll for opening and controlling a device handle,
 * reading from it, replacing a window's procedure and working with named events. EventWaitHandle
 * wraps the event calls behind a small object that owns one event handle from creation until
 * Close. The constants are the raw values these calls expect.
 */
using System;
using System.Runtime.InteropServices;

namespace H1xSDK
{
    /// <summary>
    /// The Windows CE calls of coredll.dll that the library reaches the barcode driver through.
    /// CE's API is Unicode.
    /// </summary>
    internal class NativeWin32
    {
        #region Constants

        /// <summary>
        /// GWL_WNDPROC is the SetWindowLong index that swaps a window's procedure; messages the new
        /// procedure does not handle go to the old one through CallWindowProc.
        /// </summary>
        public const int GWL_WNDPROC = -4;

        /// <summary>
        /// INFINITE makes WaitForSingleObject block with no timeout.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_OBJECT_0 = 0;

        /// <summary>
        /// EVENT_RESET and EVENT_SET are the function codes EventModify takes, since Windows CE
        /// exposes SetEvent and ResetEvent through that one call.
        /// </summary>
        private const uint EVENT_RESET = 2;
        private const uint EVENT_SET = 3;

        #endregion

        /// <summary>
        /// A delegate passed to native code as a function pointer must stay referenced for as long
        /// as native code may call it, or the garbage collector can reclaim it.
        /// </summary>
        public delegate int WndProc(IntPtr hWnd, uint msg, uint wParam, int lParam);

        #region coredll.dll

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

        [DllImport("coredll.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("coredll.dll")]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// [Out] makes the marshaller copy the bytes the call wrote back into the managed array;
        /// lpNumberOfBytesRead receives how many are valid.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, int nNumberOfBytesToRead, ref uint lpNumberOfBytesRead,
            nint lpOverlapped);

        /// <summary>
        /// SetWindowLong returns the previous value at that index, which is the pointer
        /// CallWindowProc needs to forward messages.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern nint SetWindowLong(IntPtr hWnd, int nIndex, nint dwNewLong);

        [DllImport("coredll.dll")]
        public static extern int CallWindowProc(nint lpPrevWndFunc, nint hWnd, uint msg, uint wParam, int lParam);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("coredll.dll")]
        private static extern bool EventModify(IntPtr hEvent, uint func);

        [DllImport("coredll.dll")]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        #endregion

        /// <summary>
        /// ManualReset keeps the event signaled until Reset; AutoReset clears it as soon as one
        /// waiter is released.
        /// </summary>
        public enum EventResetMode
        {
            AutoReset,
            ManualReset
        }

        /// <summary>
        /// A named event of coredll. Opening a name that already exists gives that event, so the
        /// library waits on the one the driver sets.
        /// </summary>
        public class EventWaitHandle
        {
            private IntPtr _hEvent;

            public EventWaitHandle(bool initialState, EventResetMode mode, string name)
            {
                _hEvent = CreateEvent(IntPtr.Zero, mode == EventResetMode.ManualReset, initialState, name);
            }

            /// <summary>
            /// Returns true only when the wait ends because the event was signaled; any other
            /// result, such as a failed wait, gives false.
            /// </summary>
            public bool WaitOne()
            {
                return WaitForSingleObject(_hEvent, INFINITE) == WAIT_OBJECT_0;
            }

            public void Set()
            {
                EventModify(_hEvent, EVENT_SET);
            }

            public void Reset()
            {
                EventModify(_hEvent, EVENT_RESET);
            }

            /// <summary>
            /// Close is the only cleanup this class has, so an undisposed instance keeps its handle
            /// open.
            /// </summary>
            public void Close()
            {
                CloseHandle(_hEvent);
            }
        }
    }
}
