/*
 * Asks Windows to flash a form's caption and taskbar button by filling a FLASHWINFO struct and
 * passing it by reference to FlashWindowEx from user32.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public static class FlashHelper
    {
        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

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
        /// FLASHW_ALL flashes the caption and taskbar button together; FLASHW_TIMERNOFG keeps
        /// flashing until the window comes to the foreground.
        /// </summary>
        const uint FLASHW_ALL = 3;
        const uint FLASHW_TIMERNOFG = 12;

        public static void Flash(Form form, uint count = 5)
        {
            // cbSize must carry the marshalled struct size, and a zero dwTimeout uses the default
            // cursor blink rate.
            FLASHWINFO info = new FLASHWINFO()
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = form.Handle,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                uCount = count,
                dwTimeout = 0
            };

            try { FlashWindowEx(ref info); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { } // Mono على لينكس: لا user32 ولا وميض لشريط المهام
        }
    }

}
