/*
 * Shows a small progress window that runs one signing or registration job, chosen by the request's
 * action type, and then closes with the outcome stored in ResponseMessages. The constructor builds
 * a SyncDataService from the certificate and the request. InitProcess then wires an IProgress<int>
 * to the bar and label, starts the timer and dispatches to one async procedure. Each procedure
 * reports 45, awaits its service call, reports 100 and hands status, message and optional JSON
 * data to ProcessDone. Meanwhile timer ticks nudge the bar forward by its Step, and every ending,
 * failures included, goes through ProcessDone, which closes the form.
 */
using renviNex.EInvoiceSign.Model;
using renviNex.EInvoiceSign.SyncData;
using renviNex.EInvoiceTools.Business;
using renviNex.EInvoiceTools.Common;
using renviNex.EInvoiceTools.Extensions;
using renviNex.EInvoiceTools.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace renviNex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Taken only around the read-then-report sequence in ChangeProgressbarValue.
        /// </summary>
        private readonly object _progressValueLock = new object();
        /// <summary>
        /// Set once in InitProcess. Progress&lt;int&gt; posts its callback to the synchronization
        /// context current at creation, so each Report updates the bar later on the form's thread,
        /// not at the call.
        /// </summary>
        private IProgress<int> _progress;

        /// <summary>
        /// Carries the action type, access token and entity data; InitProcess treats a null value
        /// as an expired session.
        /// </summary>
        private readonly RequestAccessApi _requestAccessApi;
        private readonly SyncDataService _syncDataService;
        /// <summary>
        /// Used both to build the SyncDataService and for the certificate details that
        /// AddDigitalSignature returns.
        /// </summary>
        private readonly CertificateInfo _certificateInfo;

        /// <summary>
        /// InitProcess runs at the end of construction, so the chosen async procedure has already
        /// started, up to its first await, before the form is shown.
        /// </summary>
        public MainForm(CertificateInfo certificateInfo, RequestAccessApi reqData)
        {
            InitializeComponent();

            _requestAccessApi = reqData;
            _certificateInfo = certificateInfo;
            _syncDataService = new SyncDataService(certificateInfo, reqData);

            InitProcess();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // components owns timer1, so disposing it also disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region PRIVATE METHODS

        /// <summary>
        /// Sets Step to 0 during the signing call so timer ticks add nothing, then sets it to
        /// progressStepAfterSign (2 by default, the designer value) so the bar creeps forward
        /// again.
        /// </summary>
        private byte[] ExecuteSign(byte[] data, string signDataId, string nodePath, RSACryptoServiceProvider rsa, int progressStepAfterSign = 2)
        {
            progressBar1.Step = 0;
            var dataSigned = SignInvoiceXml.ExecSignData(data, signDataId, nodePath, rsa, _certificateInfo.x509);
            progressBar1.Step = progressStepAfterSign;
            return dataSigned;
        }

        /// <summary>
        /// Returns the simple name from the certificate's subject, or from its issuer when
        /// forIssuer is true.
        /// </summary>
        private string GetTokenPartyName(System.Security.Cryptography.X509Certificates.X509Certificate2 subject, bool forIssuer = false)
        {
            return subject.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, forIssuer);
        }

        private void InitProcess()
        {
            // Runs on the form's thread for each report. It sets the bar, blocks that thread for
            // 100 ms, updates the label, and stops the timer once the bar reaches Maximum, so
            // ticks end after the final report.
            _progress = new Progress<int>(value =>
            {
                progressBar1.Value = value;
                Thread.Sleep(100);
                percentLabel.Text = $"Đã hoàn thành {value}%";
                if (value >= progressBar1.Maximum)
                {
                    timer1.Stop();
                }
            });
            // Ticks every 300 ms until the progress callback sees the maximum.
            timer1.Start();

            // Buyer actions may run without an access token; every other action needs a non-blank
            // token.
            var actions = new List<ActionType>() { ActionType.SignPdfByBuyer, ActionType.InvoiceSignedByBuyer };
            // A null request short-circuits before ActionType is read. Example:
            // InvoiceSignedBySeller with a blank token ends at once with the expired-session
            // message, while SignPdfByBuyer with a blank token goes on to the switch.
            if (_requestAccessApi == null || (_requestAccessApi.AccessToken.IsNullOrWhiteSpace() && !actions.Any(a => a == _requestAccessApi.ActionType)))
            {
                ProcessDone(false, "Phiên đăng nhập hết hạn");
                // Returning here keeps the switch from starting a job after the failure outcome is
                // set.
                return;
            }

            // Each case starts an async void procedure and returns without waiting; its result
            // arrives only through ProcessDone.
            switch (_requestAccessApi.ActionType)
            {
                case ActionType.InvoiceSignedBySeller:
                    SignXmlInvoices();
                    break;

                case ActionType.AddDigitalSignature:
                    AddDigitalSignature();
                    break;

                case ActionType.DeclarationForm:
                    SignXmlDeclarationForm();
                    break;

                case ActionType.ErrorInform:
                    SignXmlErrorInform();
                    break;

                case ActionType.InvoiceSummaryTable:
                    SignXmlSummaryTable();
                    break;

                case ActionType.InvoiceSignedByBuyer:
                    SignXmlInvoiceByBuyer();
                    break;

                // Seller and buyer PDF actions both go through SignAndSendPdf.
                case ActionType.SignPdfBySeller:
                case ActionType.SignPdfByBuyer:
                    SignPdf();
                    break;

                default:

                    // Any action type not listed falls back to SignAndSendXml.
                    SignXml();

                    break;
            }
        }

        /// <summary>
        /// A non-blank result.Message is returned as it is; when it is blank, successMessage or
        /// failedMessage is returned by Status.
        /// </summary>
        private static string GetMessage(ResponseModel result, string successMessage, string failedMessage)
        {
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                return result.Message;
            }

            return result.Status ? successMessage : failedMessage;
        }

        #endregion

        #region TIMER TICK

        private void timer1_Tick(object sender, EventArgs e)
        {
            
            // Step doubles as the tick increment, which is how ExecuteSign pauses the creep by
            // setting it to 0.
            var stepValue = progressBar1.Step;
            // Ticks never carry the bar to Maximum: with Maximum 100 and Step 2 they stop once
            // Value reaches 98, leaving 100 to an explicit report.
            if (progressBar1.Value >= progressBar1.Maximum - stepValue)
            {
                return;
            }

            ChangeProgressbarValue(stepValue);
        }


        #endregion

        #region ASYNC PROCEDURES

        /// <summary>
        /// Reports 45 before awaiting so the bar jumps ahead of the timer's creep. On any exception
        /// the bar is raised to 100 and a failed outcome is returned. The procedures below follow
        /// the same pattern with their own service call and messages.
        /// </summary>
        private async void SignPdf()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendPdf();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số thành công", "Ký số không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                // The bar is only raised to 100, never lowered. The RestException message is
                // passed through unchanged, or as empty text when null.
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số. Hãy thử lại sau");
            }
        }

        private async void SignXmlInvoices()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendInvoices();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số hoá đơn thành công", "Ký số hóa đơn không thành công");
                // Data is set whenever the service call returns, whatever its Status: the
                // request's EntityIds, EntityName and IsCashRegister serialized as JSON. The catch
                // paths leave Data null.
                ProcessDone(result.Status, message,
                    JsonConvert.SerializeObject(new
                    {
                        _requestAccessApi.Data.EntityIds,
                        _requestAccessApi.Data.EntityName,
                        _requestAccessApi.Data.IsCashRegister
                    }));
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} ký số hoá đơn. Hãy thử lại sau");
            }
        }

        private async void AddDigitalSignature()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SendDigitalSignature();
                _progress.Report(100);
                string message = GetMessage(result, "Thêm chứng thư số thành công", "Thêm chứng thư số không thành công");
                // The certificate's serial, name, issuer and validity dates are returned as JSON.
                // If either date text is not in dd-MM-yyyy form, ParseExact throws
                // FormatException, and the general catch then reports failure even though the send
                // already returned.
                ProcessDone(result.Status, message,
                    JsonConvert.SerializeObject(new
                    {
                        SerialNumber = _certificateInfo.Serial,
                        Name = _certificateInfo.CN,
                        Issuer = _certificateInfo.IssuedBy,
                        ValidFrom = DateTime.ParseExact(_certificateInfo.ValidFrom, "dd-MM-yyyy", CultureInfo.InvariantCulture),
                        ValidTo = DateTime.ParseExact(_certificateInfo.ValidTo, "dd-MM-yyyy", CultureInfo.InvariantCulture),
                    }));
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} thêm chữ ký số. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Same flow using SignAndSendDeclarationForm; no data is returned.
        /// </summary>
        private async void SignXmlDeclarationForm()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendDeclarationForm();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số tờ khai thành công", "Ký số tờ khai không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số tờ khai. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Same flow using SignAndSendErrorInform; no data is returned.
        /// </summary>
        private async void SignXmlErrorInform()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendErrorInform();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số thông báo sai sót thành công", "Ký số thông báo sai sót không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số thông báo sai sót. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Same flow using SignAndSendSummaryTable; no data is returned.
        /// </summary>
        private async void SignXmlSummaryTable()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendSummaryTable();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số bảng tổng hợp thành công", "Ký số bảng tổng hợp không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số bảng tổng hợp. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Same flow using SignAndSendInvoiceByBuyer, which InitProcess allows without an access
        /// token.
        /// </summary>
        private async void SignXmlInvoiceByBuyer()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendInvoiceByBuyer();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số thành công", "Ký số không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Same flow using SignAndSendXml, reached through the switch default.
        /// </summary>
        private async void SignXml()
        {
            try
            {
                _progress.Report(45);
                var result = await _syncDataService.SignAndSendXml();
                _progress.Report(100);
                string message = GetMessage(result, "Ký số thành công", "Ký số không thành công");
                ProcessDone(result.Status, message);
            }
            catch (RestException restException)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, restException.Message ?? "");
            }
            catch (Exception ex)
            {
                ChangeProgressbarValue(null, 100);
                ProcessDone(false, $"Có lỗi xảy ra: {ex.Message} khi thực hiện ký số. Hãy thử lại sau");
            }
        }

        /// <summary>
        /// Every outcome ends here, including the expired-session check in InitProcess. The 150 ms
        /// delay yields to the message loop so the posted 100 report is applied before
        /// ResponseMessages is set and the form closes.
        /// </summary>
        private async void ProcessDone(bool status, string message, string data = null)
        {
            _progress.Report(100);
            await Task.Delay(150);
            this.ResponseMessages = new ResponseMessages()
            {
                Status = status,
                Message = message,
                Data = data
            };
            Close();
        }

        #endregion ASYNC PROCEDURES

        #region PUBLIC PROPERTY

        /// <summary>
        /// Null until ProcessDone runs; after that, Status, Message and the optional JSON Data
        /// describe the outcome.
        /// </summary>
        public ResponseMessages ResponseMessages { get; set; }

        #endregion

        #region CUSTOM CONTROL METHODS

        /// <summary>
        /// With only incrementValue it reports Value plus the increment (Value 46, increment 2
        /// gives 48). With only minValue it raises the bar to that minimum when below it (Value 60,
        /// minValue 100 gives 100). Nothing is reported at Maximum, when both are null, or when
        /// both are set.
        /// </summary>
        private void ChangeProgressbarValue(int? incrementValue = null, int? minValue = null)
        {
            lock (_progressValueLock)
            {
                // Value reflects only reports the callback has already applied, since Report is
                // posted.
                var currentValue = progressBar1.Value;
                if (progressBar1.Value >= progressBar1.Maximum || (incrementValue == null && minValue == null))
                {
                    return;
                }
                if (minValue == null)
                {
                    // This parses as (currentValue + incrementValue) ?? 1; incrementValue is
                    // non-null here, so the sum is what gets reported.
                    _progress.Report(currentValue + incrementValue ?? 1);
                }
                else if (incrementValue == null && currentValue < minValue)
                {
                    _progress.Report(minValue ?? 1);
                }
            }
        }

        #endregion
    }

    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.percentLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(14, 15);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(573, 29);
            this.progressBar1.Step = 2;
            this.progressBar1.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Interval = 300;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // percentLabel
            // 
            this.percentLabel.AutoSize = true;
            this.percentLabel.Location = new System.Drawing.Point(213, 57);
            this.percentLabel.Name = "percentLabel";
            this.percentLabel.Size = new System.Drawing.Size(111, 20);
            this.percentLabel.TabIndex = 1;
            this.percentLabel.Text = "Hoàn thành %";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 89);
            this.ControlBox = false;
            this.Controls.Add(this.percentLabel);
            this.Controls.Add(this.progressBar1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Đang xử lý...";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// Maximum stays at the ProgressBar default of 100, so reported values read directly as the
        /// percentage shown in the label.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar1;
        /// <summary>
        /// Owned by components and started in InitProcess. At 300 ms per tick and Step 2, the timer
        /// alone moves the bar about 2 per tick until it nears 98.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label percentLabel;
    }
}
