/*
 * Declares BouncyCastle-based certificate tooling: RSA or EC key pairs, issuer-signed
 * certificates, self-signed checks, and .NET certificates exportable as PEM.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ELTENOR.Shared.Services
{
    public interface ICertificateGenerator
    {
        AsymmetricCipherKeyPair GenerateRsaKeyPair(int length);

        AsymmetricCipherKeyPair GenerateEcKeyPair(string curveName);

        X509Certificate GenerateCertificate(X509Name issuer, X509Name subject, AsymmetricKeyParameter issuerPrivate, AsymmetricKeyParameter subjectPublic);

        bool ValidateSelfSignedCert(X509Certificate cert, ICipherParameters pubKey);

        X509Certificate2 GenerateSelfSigned(TimeSpan lifetime, string hostname, string password = "", int keySize = 4096);

        string ExportToPEM(X509Certificate2 cert);

    }
}
