/*
 * Pairs an access token and a refresh token with the moment they expire.
 */
using System;

namespace renviNex.EInvoiceSign.Model
{
    public class AccessToken
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpireDateTime { get; set; }
    }
}
