/*
 * Writes to Log/logs.txt under the application base directory, creating the folder first; append
 * mode adds a dd/MM/yyyy HH:mm stamp line before the text, while overwrite mode replaces the file
 * with the raw text.
 */
using System;
using System.IO;

namespace renviNex.EInvoiceSign.Helpers
{
    internal static class LogHelper
    {
        public static void Log(string log, bool append = true)
        {
            var logFolder = AppDomain.CurrentDomain.BaseDirectory + "/Log";
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            var logFile = logFolder + "/logs.txt";
            if (append)
            {
                log = $"{DateTime.Now:dd/MM/yyyy HH:mm}{Environment.NewLine}{log}{Environment.NewLine}";
                File.AppendAllText(logFile, log);
            }
            else
            {
                File.WriteAllText(logFile, log);
            }
        }
    }
}
