/*
 * Copies every certificate in the current user's personal (My) store, opened read-only, into a new
 * list with no filtering, so certificates are returned whether or not they hold a private key.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace renviNex.EInvoiceSign.Common
{
    public class GetListCert
    {
        public List<X509Certificate2> CurrentUserCert()
        {
            var certificates = new List<X509Certificate2>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();

            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = enumerator.Current;
                certificates.Add(cert);
            }

            return certificates;
        }
    }
}
