using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELTENOR.Database.Client.Entities;

namespace ELTENOR.Shared.Helpers
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// A self-signed RSA certificate with its private key, valid for the given days.
        /// </summary>
        public static X509Certificate2 GenerateOneTimeEncryptionCertificate(int validDays)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + Guid.NewGuid().ToString(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(validDays));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Undoes an RSA (PKCS#1) encryption made with the key's public certificate; the chunk and
        /// the result are base64.
        /// </summary>
        public static string DecryptChunkWithKey(string chunk, Key key)
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(key.Private), null, X509KeyStorageFlags.Exportable);
            using var rsa = certificate.GetRSAPrivateKey();
            return Convert.ToBase64String(rsa.Decrypt(Convert.FromBase64String(chunk), RSAEncryptionPadding.Pkcs1));
        }

        /// <summary>
        /// The SHA-256 of a file's contents as lower-case hex.
        /// </summary>
        public static string GetSha256Hash(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLower();
        }
    }
}
