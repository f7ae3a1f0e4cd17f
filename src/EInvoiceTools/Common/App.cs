/*
 * Declares the Win32 imports and message constants used to check connectivity and post window
 * messages, plus an exception that carries an HTTP status code.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using Microsoft.Win32;

namespace renviNex.EInvoiceTools.Common
{
    internal class NativeMethods
    {
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);

        public static bool InternetDisconnected()
        {
            // The flags from the out parameter are discarded; only the boolean result is negated.
            return !(NativeMethods.InternetGetConnectedState(out _, 0));
        }

        public const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// Registered once at type initialization; the same string yields the same message id in
        /// every process, so it can be posted to HWND_BROADCAST.
        /// </summary>
        public static readonly int WM_SHOW_TRANSLATOR = NativeMethods.RegisterWindowMessage("WM_SHOW_TRANSLATOR");

        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVNODES_CHANGED = 0x0007;

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
    }

    public class RestException : Exception
    {
        public RestException(String message)
            : base(message)
        {

        }
        /// <summary>
        /// Set separately from the message, since the constructor takes only the text.
        /// </summary>
        public HttpStatusCode Code { get; set; }
    }
}
