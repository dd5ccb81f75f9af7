/*
 * Declares P/Invoke entry points in user32 and gdi32 to reparent a window, read its client
 * rectangle, get its device context, and read or set the background colour.
 */
using System.Runtime.InteropServices;

namespace GaltaDex
{
    #region WinApi calls
    class WinApi
    {
        [DllImport("user32.dll")]
        public static extern System.IntPtr SetParent(System.IntPtr hChild, System.IntPtr hParent);

        [DllImport("user32.dll")]
        public static extern unsafe int GetClientRect(System.IntPtr hWnd, Rect* r);

        [DllImport("user32.dll")]
        public static extern System.IntPtr GetDC(System.IntPtr hWnd);

        [DllImport("gdi32.dll")]
        public static extern int GetBkColor(System.IntPtr hDC);

        [DllImport("gdi32.dll")]
        public static extern int SetBkColor(System.IntPtr hDC, int nColor);

        /// <summary>
        /// The field order left, top, right, bottom matches the Win32 RECT layout that
        /// GetClientRect fills through the pointer, so it must not be reordered.
        /// </summary>
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
    #endregion
}
