/*
 * Wraps a certificate's DER export in PEM armour, with base64 broken into lines between BEGIN and
 * END CERTIFICATE markers. The whole certificate is exported, not only its public key.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ELTENOR.Extensions
{
    public static class X509Certificate2Extensions
    {
        public static string PublicKeyToBase64(this X509Certificate2 cert)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }
    }
}
