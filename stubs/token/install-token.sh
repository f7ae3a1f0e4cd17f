#!/usr/bin/env bash
# Stand-in for the USB token: makes a test certificate with its RSA key (SHA-256, a CN and
# "MST:0101234567" in the subject, as Vietnamese tax-numbered certificates carry it) and installs it,
# key included, into the current user's My store as Mono reads it. Run it once per user; it keeps
# the certificate in ~/.token-stand-in and installs the same one again on later runs.
set -euo pipefail
dir="$HOME/.token-stand-in"
mkdir -p "$dir" && cd "$dir"
if [ ! -f token.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 -keyout key.pem -out cert.pem \
    -subj "/C=VN/O=CONG TY TNHH THU NGHIEM/UID=MST:0101234567/CN=CONG TY TNHH THU NGHIEM" 2>/dev/null
  openssl x509 -in cert.pem -outform der -out token.cer
  openssl pkcs12 -export -in cert.pem -inkey key.pem -out token.pfx -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
certmgr -add -c My token.cer >/dev/null
# Mono gives a store certificate its private key when the key is persisted in the key container
# named by the certificate's hash (hex, upper case).
csharp -r:Mono.Security -r:System.Security -e '
var pfx = new System.Security.Cryptography.X509Certificates.X509Certificate2("token.pfx", "",
    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
var name = BitConverter.ToString(new Mono.Security.X509.X509Certificate(pfx.RawData).Hash).Replace("-", "");
var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(new System.Security.Cryptography.CspParameters { KeyContainerName = name });
rsa.ImportParameters(((System.Security.Cryptography.RSA)pfx.PrivateKey).ExportParameters(true));
rsa.PersistKeyInCsp = true;
Console.WriteLine("token certificate " + pfx.Subject);'
