/*
 * Lets the user choose the certificate of the USB token: it lists the current user's certificates
 * (GetListCert.CurrentUserCert), only those whose subject carries the tax number when one is given.
 * OK fills Cert with the chosen one; Cancel leaves Cert as the caller set it.
 */
using renviNex.EInvoiceSign.Common;
using renviNex.EInvoiceSign.Model;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace renviNex
{
    public partial class SelectCert : Form
    {
        /// <summary>
        /// Keeps whatever the caller set until OK is pressed with a row selected; Cancel closes the
        /// dialog without touching it.
        /// </summary>
        public CertificateInfo Cert { get; set; }

        public SelectCert(string taxNumber)
        {
            InitializeComponent();

            // The tax-number test is a case-sensitive substring search of the whole subject, and
            // STT numbers rows from 1 after filtering, so the second matching certificate shows
            // "2". IssuedBy reads the issuer's simple name because of the true flag.
            var certificates = new GetListCert().CurrentUserCert()
                .Where(cert => string.IsNullOrWhiteSpace(taxNumber) || cert.Subject.Contains(taxNumber))
                .Select((cert, index) => new CertificateInfo
                {
                    STT = (index + 1).ToString(),
                    Serial = cert.SerialNumber,
                    CN = cert.GetNameInfo(X509NameType.SimpleName, false),
                    IssuedBy = cert.GetNameInfo(X509NameType.SimpleName, true),
                    ValidFrom = cert.NotBefore.ToString("dd-MM-yyyy"),
                    ValidTo = cert.NotAfter.ToString("dd-MM-yyyy"),
                    Base64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert)),
                    x509 = cert
                }).ToList();
            dgvCert.DataSource = certificates;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // An empty grid has no current row, so OK then does nothing and the dialog stays open.
            if (dgvCert.CurrentRow == null)
            {
                return;
            }
            Cert = (CertificateInfo)dgvCert.CurrentRow.DataBoundItem;
            DialogResult = DialogResult.OK;
        }
    }

    partial class SelectCert
    {
        /// <summary>
        /// Each "Property|Header" pair is split on '|'. With AutoGenerateColumns off, only these
        /// six properties are shown, not Base64 or x509.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvCert = new System.Windows.Forms.DataGridView();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // dgvCert
            // 
            this.dgvCert.AllowUserToAddRows = false;
            this.dgvCert.AutoGenerateColumns = false;
            this.dgvCert.Location = new System.Drawing.Point(12, 12);
            this.dgvCert.MultiSelect = false;
            this.dgvCert.Name = "dgvCert";
            this.dgvCert.ReadOnly = true;
            this.dgvCert.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvCert.Size = new System.Drawing.Size(760, 200);
            foreach (var column in new[] { "STT|STT", "Serial|Số serial", "CN|Tên chứng thư", "IssuedBy|Nhà cung cấp", "ValidFrom|Ngày hiệu lực", "ValidTo|Ngày hết hạn" }.Select(c => c.Split('|')))
            {
                this.dgvCert.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = column[0], DataPropertyName = column[0], HeaderText = column[1] });
            }
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(576, 222);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(95, 30);
            this.btnOk.Text = "Đồng ý";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(677, 222);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(95, 30);
            this.btnCancel.Text = "Hủy";
            // 
            // SelectCert
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(784, 264);
            this.Controls.Add(this.dgvCert);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectCert";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Chọn chứng thư số";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView dgvCert;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
    }
}
