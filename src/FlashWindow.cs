/*
 * Flashes a form's caption and taskbar button a set number of times, five by default, by filling a
 * FLASHWINFO block and passing it to the Win32 FlashWindowEx call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class FlashWindow
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// Value 3 asks the Win32 API to flash both the caption and the taskbar button.
    /// </summary>
    private const uint FLASHW_ALL = 3;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    public static void Flash(Form form, uint count = 5)
    {
        // cbSize must equal the marshalled struct size, and a zero timeout uses the system cursor
        // blink rate.
        FLASHWINFO fInfo = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
            hwnd = form.Handle,
            dwFlags = FLASHW_ALL,
            uCount = count,
            dwTimeout = 0
        };

        FlashWindowEx(ref fInfo);
    }
}
