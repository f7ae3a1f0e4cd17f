using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;

namespace renviNex.EInvoiceTools.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        ///  Giải mã liên kết URL
        /// </summary>
        public static string DecodeUrl(this string value)
        {
            if (value.IsNullOrEmpty())
            {
                return null;
            }

            return HttpUtility.UrlDecode(value, Encoding.UTF8);
        }

        /// <summary>
        /// Kiểm tra chuỗi empty hoặc null
        /// </summary>
        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Kiểm tra chuỗi empty hoặc null
        /// </summary>
        public static bool IsNullOrWhiteSpace(this String s)
        {
            return String.IsNullOrWhiteSpace(s);
        }
    }
}
