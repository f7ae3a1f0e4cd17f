/*
 * Applies a visible, image-only CMS signature to a base64 PDF with a Windows certificate and
 * returns the signed PDF as base64. The PDF is stamped into a GUID-named file under the pdf
 * folder, read back after signing, and deleted.
 */
using renviNex.EInvoiceSign.Model;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace renviNex.EInvoiceSign.Helpers
{
    public static class SignPdfHelper
    {
        public static string Sign(X509Certificate2 certificate, DocumentPdf documentPdf)
        {
            if (documentPdf == null)
            {
                return string.Empty;
            }

            // The signature box is placed using the document's own Left, Right, Top and Bottom
            // values, on page PageNumber.
            Rectangle rect = new Rectangle(0, 0, 0, 0)
            {
                Left = documentPdf.Left,
                Right = documentPdf.Right,
                Top = documentPdf.Top,
                Bottom = documentPdf.Bottom
            };

            int pageNumber = documentPdf.PageNumber;
            string signatureBox = documentPdf.SignatureBox;
            string hashAlgorithm = "SHA-256";
            var documentByte = Convert.FromBase64String(documentPdf.Content);

            var pdfDir = AppDomain.CurrentDomain.BaseDirectory + "pdf";
            if (!Directory.Exists(pdfDir))
            {
                Directory.CreateDirectory(pdfDir);
            }

            var src = $"{pdfDir}/{Guid.NewGuid()}.pdf";

            PdfReader reader = new PdfReader(documentByte);
            FileStream fs = new FileStream(src, FileMode.Create);
            // Passing '\0' as the version keeps the source PDF's version in the stamped output.
            PdfSignatureAppearance appearance = PdfStamper.CreateSignature(reader, fs, '\0').SignatureAppearance;
            appearance.SignDate = DateTime.Now;
            appearance.SetVisibleSignature(rect, pageNumber, documentPdf.SignatureName);

            appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
            appearance.SignatureGraphic = Image.GetInstance(Convert.FromBase64String(signatureBox));

            var certificateParser = new X509CertificateParser();
            // The chain holds only the signing certificate, converted to BouncyCastle form; no
            // issuer certificates are added.
            var chain = new List<Org.BouncyCastle.X509.X509Certificate>
            {
                certificateParser.ReadCertificate(certificate.RawData)
            };

            // Signs with SHA-256 and no CRL, OCSP or timestamp clients; an estimated size of 0
            // lets iText choose the signature space.
            MakeSignature.SignDetached(appearance, new X509Certificate2Signature(certificate, hashAlgorithm),
                chain, null, null, null, 0, CryptoStandard.CMS);

            var pdfByte = File.ReadAllBytes(src);
            File.Delete(src);

            return Convert.ToBase64String(pdfByte);
        }
    }
}
