/*
 * Runs as a tray-only application: the constructor shows a notification icon with restart and exit
 * items and starts the local SignHost listener. Unattended signing starts only when a removable or
 * CD-ROM drive is ready and a non-blank access-einvoice.config sits next to the executable. In
 * that case the user picks a certificate and a background thread calls StartSignatureByIsigner in
 * an endless loop. Each pass refreshes the access token, pulls batches of queued invoices, signs
 * each item's hash, posts the batch back and then waits 60 seconds. The stop and processing flags
 * carry state from one pass to the next.
 */
using renviNex.EInvoiceSign.Helpers;
using renviNex.EInvoiceSign.Model;
using renviNex.Properties;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using renviNex.EInvoiceTools.Common;
using renviNex.EInvoiceSign;

namespace renviNex
{
    public class EInvoiceApplicationContext : ApplicationContext
    {

        private NotifyIcon _trayIcon;
        private SignHost _host;
        /// <summary>
        /// Set to true after a batch that the server did not mark IsOver; a pass that begins with
        /// it set only waits.
        /// </summary>
        bool processing = false;
        private EInvoiceSign.Model.AccessEInvoiceInfo AccessEInvoiceInfo = null;
        private CertificateInfo Cert = null;
        private AccessToken AccessToken = null;
        private string AppName = "eHoaDon Online";
        /// <summary>
        /// Starts true, so the first pass only obtains a token and skips the batch loop; Sleep
        /// resets it to false, and a null or IsOver response sets it back to true.
        /// </summary>
        private bool stop = true;
        public EInvoiceApplicationContext()
        {
            _trayIcon = new NotifyIcon()
            {
                Text = "Phần mềm ký số điện tử " + AppName,
                Icon = selroBex.app,
                ContextMenuStrip = new ContextMenuStrip(),
                Visible = true
            };
            // The handlers are Restart and Exit; the images come from the selroBex resources.
            _trayIcon.ContextMenuStrip.Items.Add("Khởi động lại", selroBex.restart, Restart);
            _trayIcon.ContextMenuStrip.Items.Add("Thoát", selroBex.logout, Exit);
            RegisterSignHost();
            RegisterSignatureByIsigner();
        }
        void Exit(object sender, EventArgs e)
        {
            // Hiding the icon first removes it from the notification area before the message loop
            // ends.
            _trayIcon.Visible = false;
            Application.Exit();
        }
        void RegisterSignHost()
        {
            _host = new SignHost();
            _host.Start(AppConfig.Instance.Urlhost);
        }
        void Restart(object sender, EventArgs e)
        {
            try
            {
                // The listeners are disposed first, so the new instance can bind the same URL when
                // its constructor runs RegisterSignHost.
                StopSignHost();
                _trayIcon.Visible = false;
                Application.Restart();
            }
            catch
            {
            }

        }
        void StopSignHost()
        {
            _host.Stop();
        }
        private void RegisterSignatureByIsigner()
        {
            var setting = GetSettingSignatureByIsigner();
            if (!string.IsNullOrWhiteSpace(setting))
            {
                RunForSignatureByIsigner(setting);
            }
        }
        bool UsbTokenIsReady()
        {
            // Any ready removable or optical drive counts; the certificate itself is not examined
            // here.
            return DriveInfo.GetDrives().Any(drive => drive.IsReady && (drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Removable));
        }
        private void RunForSignatureByIsigner(string setting)
        {
            AccessEInvoiceInfo = setting.StringToObject<EInvoiceSign.Model.AccessEInvoiceInfo>();
            if (Cert == null)
            {
                SelectDevice(null);
            }
            // If no certificate was chosen and the user declined to retry, the whole process ends
            // with exit code 0, including the tray icon and the listener.
            if (Cert == null)
            {
                Environment.Exit(0);
                return;

            }
            // The key is used once before the worker starts; SignEmptyXml casts it to
            // RSACryptoServiceProvider, so a key of another type throws here, on the UI thread.
            SignEmptyXml();
            // IsBackground lets the process end even though this loop never returns; most paths
            // through StartSignatureByIsigner end in a 60-second Sleep, which paces the loop.
            new Thread(() =>
            {
                while (true)
                {
                    StartSignatureByIsigner();
                }
            }) { IsBackground = true }.Start();
        }
        private void SelectDevice(string[] args)
        {
            using (var selectCert = new SelectCert(AccessEInvoiceInfo?.TaxNumber ?? ""))
            {
                selectCert.Cert = new CertificateInfo();
                if (selectCert.ShowDialog() == DialogResult.OK)
                {
                    Cert = selectCert.Cert;
                }
            }
            // Answering Yes reopens the dialog through recursion, one stack frame for each retry;
            // answering No leaves Cert as it is.
            if (Cert == null || Cert.x509 == null)
            {
                if (System.Windows.Forms.MessageBox.Show("Chưa chọn thiết bị usb token. Bạn có muốn chọn lại không?", "Thông báo", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    SelectDevice(args);
                }
            }
        }
        string GetSettingSignatureByIsigner()
        {
            if (!UsbTokenIsReady())
            {
                return string.Empty;
            }
            // The forward slash is accepted by the Windows path APIs, so the file resolves inside
            // the executable's folder.
            var pathEInvoiceSettingFile = Path.GetDirectoryName(Application.ExecutablePath) + "/access-einvoice.config";
            if (!File.Exists(pathEInvoiceSettingFile))
            {
                return string.Empty;
            }
            var setting = File.ReadAllText(pathEInvoiceSettingFile);
            if (string.IsNullOrWhiteSpace(setting))
            {
                return string.Empty;
            }
            return setting;
        }
        private bool SignEmptyXml()
        {
            var xmlEmpty = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Invoice><Content Id=\"SigningData\"></Content></Invoice>";
            // The last argument names the reference Id, which matches the Id attribute on the
            // Content element.
            var signed = SignXmlDataHelper.ExecSignRawXml((System.Security.Cryptography.RSACryptoServiceProvider)Cert.x509.PrivateKey, Cert.x509, xmlEmpty, null, "SigningData");
            return !string.IsNullOrWhiteSpace(signed);
        }
        private void StartSignatureByIsigner()
        {
            // 60000 ms is 60 seconds, used for every wait in this method.
            var retry = 60000;
            if (processing == true)
            {
                Sleep(retry);
                return;
            }
            try
            {
                var clientSecretModel = GetClientSecret();
                // Blank certificate data or serial stops the message loop and returns at once,
                // without the usual wait.
                if (string.IsNullOrWhiteSpace(clientSecretModel.CertBase64) || string.IsNullOrWhiteSpace(clientSecretModel.SerialNumber))
                {
                    Application.Exit();
                    return;
                }
                // Refreshes ten minutes early: with an expiry of 12:05 UTC and a current time of
                // 11:56, 12:06 >= 12:05, so a new token is fetched.
                if (AccessToken == null || DateTime.UtcNow.AddMinutes(10) >= AccessToken.ExpireDateTime)
                {
                    // Result blocks this worker thread until the call completes; a failure
                    // surfaces as an AggregateException, which the catch below handles.
                    AccessToken = EInvoiceApiHelper.GetAccessToken(AccessEInvoiceInfo.GetAccessTokenAndExpireTimeApi, AccessEInvoiceInfo.ClientId, AccessEInvoiceInfo.ClientSecret).Result;
                }
                if (AccessToken == null)
                {
                    Sleep(retry);
                    return;
                }
                while (!stop)
                {
                    var queuedEInvoices = EInvoiceApiHelper.GetQueuedEInvoice(AccessEInvoiceInfo.GetQueuedEInvoiceApi, new RequestAccessApi
                    {
                        AccessToken = AccessToken.Token,
                        RefreshToken = AccessToken.RefreshToken,
                        TaxNumber = AccessEInvoiceInfo?.TaxNumber ?? ""
                    }, AccessToken.Token).Result;

                    // A null response ends the batch loop and clears processing, so the next pass
                    // starts over.
                    if (queuedEInvoices == null)
                    {
                        processing = false;
                        stop = true;
                        break;
                    }
                    foreach (var item in queuedEInvoices.Data)
                    {
                        // When SignXml returns null, SignedData and X509Certificate2 stay unset on
                        // that item.
                        var signedData = SignXmlDataHelper.SignXml(Cert.x509, item.Hash, item.AppendSigedDataToNode);
                        if (signedData != null)
                        {
                            item.SignedData = signedData.ConvertToBase64String();
                            item.X509Certificate2 = Cert.Base64;
                        }
                    }
                    if (queuedEInvoices.Data.Any())
                    {
                        var result = EInvoiceApiHelper.SyncQueuedEInvoice(AccessEInvoiceInfo.SignQueuedEInvoiceApi, new SignEInvoiceModel
                        {
                            CertBase64 = Cert.Base64,
                            SerialNumber = Cert.Serial,
                            ClientId = AccessEInvoiceInfo.ClientId,
                            ClientSecret = AccessEInvoiceInfo.ClientSecret,
                            AccessToken = AccessToken.Token,
                            Data = queuedEInvoices.Data
                        }, AccessToken.Token).Result;
                    }
                    // IsOver true ends the loop; when it is false, another batch is fetched at
                    // once with the same token.
                    stop = queuedEInvoices.IsOver;
                    processing = !queuedEInvoices.IsOver;
                }
            }
            catch (Exception)
            {
                // Any failure clears processing so the next pass after the 60-second wait starts
                // fresh.
                processing = false;
            }
            Sleep(retry);
        }
        EInvoiceSign.Model.ClientSecretModel GetClientSecret()
        {
            // Cert is read through null-conditionals, but AccessEInvoiceInfo must already be set,
            // as RunForSignatureByIsigner does before it starts the thread.
            return new EInvoiceSign.Model.ClientSecretModel
            {
                CertBase64 = Cert?.Base64,
                SerialNumber = Cert?.Serial,
                ClientId = AccessEInvoiceInfo.ClientId,
                ClientSecret = AccessEInvoiceInfo.ClientSecret
            };
        }
        private void Sleep(int millisecondsTimeout)
        {
            // Clearing stop here is what lets the next pass enter the batch loop.
            stop = false;
            Thread.Sleep(millisecondsTimeout);
        }
    }
}
