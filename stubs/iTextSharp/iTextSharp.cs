// Stand-in for iTextSharp 5, which no registry here serves: only the members that SignPdfHelper calls.
// The PDF work (signature field, visible appearance, byte range) is handed to PDFsharp 6, the detached
// CMS signature over the byte range is made with BouncyCastle and the certificate's private key.
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Left = llx; Bottom = lly; Right = urx; Top = ury;
        }

        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
    }

    public class Image
    {
        internal byte[] Data;

        public static Image GetInstance(byte[] data)
        {
            return new Image { Data = data };
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly byte[] Content;

        /// <summary>
        /// This stub only keeps the bytes. iTextSharp's PdfReader parses the PDF here and throws on
        /// a damaged file, while this stub finds that out only when SignDetached opens it.
        /// </summary>
        public PdfReader(byte[] pdf)
        {
            Content = pdf;
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        /// <summary>
        /// pdfVersion is ignored in this stub, whereas iTextSharp uses it for the output's PDF
        /// header version.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance { Reader = reader, Output = os } };
        }
    }

    public class PdfSignatureAppearance : IAnnotationAppearanceHandler
    {
        public enum RenderingMode { GRAPHIC }

        internal PdfReader Reader;
        internal Stream Output;
        internal Rectangle Rect;
        internal int Page;
        internal string FieldName;

        /// <summary>
        /// Never read in this stub, unlike iTextSharp, which writes it into the signature as the
        /// signing time.
        /// </summary>
        public DateTime SignDate { get; set; }
        public RenderingMode SignatureRenderingMode { get; set; }
        public Image SignatureGraphic { get; set; }

        public void SetVisibleSignature(Rectangle rect, int page, string fieldName)
        {
            Rect = rect; Page = page; FieldName = fieldName;
        }

        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            if (SignatureGraphic != null)
            {
                gfx.DrawImage(XImage.FromStream(new MemoryStream(SignatureGraphic.Data)), 0, 0, rect.Width, rect.Height);
            }
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS }

    public class X509Certificate2Signature
    {
        internal readonly X509Certificate2 Certificate;
        internal readonly string HashAlgorithm;

        /// <summary>
        /// There are no checks in this stub, whereas iTextSharp's constructor throws at once when
        /// the certificate has no private key.
        /// </summary>
        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            Certificate = certificate;
            HashAlgorithm = hashAlgorithm;
        }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// crlList, ocspClient, tsaClient, estimatedSize and sigtype are ignored in this stub,
        /// which adds no revocation data or timestamp and always asks for 8192 bytes. iTextSharp
        /// embeds what those clients give and sizes the space from estimatedSize.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, X509Certificate2Signature externalSignature,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, object crlList, object ocspClient, object tsaClient,
            int estimatedSize, CryptoStandard sigtype)
        {
            using (var output = sap.Output)
            {
                var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(sap.Reader.Content), PdfDocumentOpenMode.Modify);
                var rect = sap.Rect;
                DigitalSignatureHandler.ForDocument(document, new CmsSigner(externalSignature, chain), new DigitalSignatureOptions
                {
                    PageIndex = sap.Page - 1,
                    Rectangle = new XRect(rect.Left, rect.Bottom, rect.Right - rect.Left, rect.Top - rect.Bottom),
                    AppearanceHandler = sap
                });
                document.Save(new FieldNameStream(output, sap.FieldName));
            }
        }

        // Passes everything through to the output but the name "Signature1" that PDFsharp gives every signature
        // field: the field is written with the name asked for. Positions stay those of the output.
        class FieldNameStream : Stream
        {
            static readonly byte[] PdfSharpName = Encoding.ASCII.GetBytes("(Signature1)");
            readonly Stream _output;
            readonly byte[] _name;

            public FieldNameStream(Stream output, string fieldName)
            {
                _output = output;
                _name = Encoding.ASCII.GetBytes("(" + fieldName + ")");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (count == PdfSharpName.Length && buffer.Skip(offset).Take(count).SequenceEqual(PdfSharpName))
                {
                    _output.Write(_name, 0, _name.Length);
                    return;
                }
                _output.Write(buffer, offset, count);
            }

            public override int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => _output.Seek(offset, origin);
            public override void SetLength(long value) => _output.SetLength(value);
            public override void Flush() => _output.Flush();
            public override bool CanRead => _output.CanRead;
            public override bool CanSeek => _output.CanSeek;
            public override bool CanWrite => _output.CanWrite;
            public override long Length => _output.Length;
            public override long Position { get => _output.Position; set => _output.Position = value; }
        }

        class CmsSigner : IDigitalSigner
        {
            readonly X509Certificate2Signature _signature;
            readonly ICollection<Org.BouncyCastle.X509.X509Certificate> _chain;

            public CmsSigner(X509Certificate2Signature signature, ICollection<Org.BouncyCastle.X509.X509Certificate> chain)
            {
                _signature = signature;
                _chain = chain;
            }

            public string CertificateName => _signature.Certificate.GetNameInfo(X509NameType.SimpleName, false);

            public Task<int> GetSignatureSizeAsync() => Task.FromResult(8192);

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                var content = new MemoryStream();
                stream.Position = 0;
                var buffer = new byte[8192];
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    content.Write(buffer, 0, read);
                }
                var generator = new CmsSignedDataGenerator();
                var certificate = DotNetUtilities.FromX509Certificate(_signature.Certificate);
                generator.AddSigner(DotNetUtilities.GetKeyPair(_signature.Certificate.PrivateKey).Private, certificate,
                    DigestUtilities.GetObjectIdentifier(_signature.HashAlgorithm).Id);
                generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection",
                    new X509CollectionStoreParameters(new List<Org.BouncyCastle.X509.X509Certificate>(_chain ?? new[] { certificate }))));
                return Task.FromResult(generator.Generate(new CmsProcessableByteArray(content.ToArray()), false).GetEncoded());
            }
        }
    }
}
