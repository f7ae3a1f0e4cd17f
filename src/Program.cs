/*
 * Runs the message loop under EInvoiceApplicationContext on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace renviNex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new EInvoiceApplicationContext());
        }
    }
}
