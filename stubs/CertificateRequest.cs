// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, built only off
// Windows: Mono's own throws PlatformNotSupportedException, and Mono cannot read back its own PFX
// export with a null password. This one builds and signs the certificate with Mono.Security and
// exports a PKCS#12 with an empty password, which Mono reads back with its private key.
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security;
using Mono.Security.X509;

namespace Syvara.PcRemote
{
    internal sealed class CertificateRequest
    {
        private readonly string subject;
        private readonly RSA key;
        private readonly HashAlgorithmName hash;
        public readonly Collection<System.Security.Cryptography.X509Certificates.X509Extension> CertificateExtensions = new Collection<System.Security.Cryptography.X509Certificates.X509Extension>();

        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            subject = subjectName; this.key = key; hash = hashAlgorithm;
        }

        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            byte[] serial = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7F;
            X509CertificateBuilder builder = new X509CertificateBuilder(3)
            {
                SerialNumber = serial, IssuerName = subject, SubjectName = subject, SubjectPublicKey = key,
                NotBefore = notBefore.UtcDateTime, NotAfter = notAfter.UtcDateTime, Hash = hash.Name
            };
            foreach (var extension in CertificateExtensions)
            {
                // Extension ::= SEQUENCE { extnID OID, critical BOOLEAN DEFAULT FALSE, extnValue OCTET STRING }
                ASN1 encoded = new ASN1(0x30);
                encoded.Add(ASN1Convert.FromOid(extension.Oid.Value));
                if (extension.Critical) encoded.Add(new ASN1(0x01, new byte[] { 0xFF }));
                encoded.Add(new ASN1(0x04, extension.RawData));
                builder.Extensions.Add(new Mono.Security.X509.X509Extension(encoded));
            }
            return new SelfSigned(builder.Sign(key), new KeyValues(key.ExportParameters(true)));
        }

        private sealed class SelfSigned : X509Certificate2
        {
            private readonly RSA privateKey;

            public SelfSigned(byte[] der, RSA privateKey) : base(der) { this.privateKey = privateKey; }

            public override byte[] Export(X509ContentType contentType)
            {
                if (contentType != X509ContentType.Pfx) return base.Export(contentType);
                PKCS12 pfx = new PKCS12 { Password = "" };
                pfx.AddCertificate(new Mono.Security.X509.X509Certificate(RawData));
                pfx.AddPkcs8ShroudedKeyBag(privateKey);
                return pfx.GetBytes();
            }
        }

        /// <summary>
        /// The private key's values without leading zero bytes. Mono pads some of them to full
        /// length and Mono.Security writes the padding into the PKCS#8 integers, which Mono's TLS
        /// then refuses for about one key in sixty; the minimal form is what DER asks for.
        /// </summary>
        private sealed class KeyValues : RSA
        {
            private RSAParameters values;

            public KeyValues(RSAParameters values) { ImportParameters(values); }

            public override RSAParameters ExportParameters(bool includePrivateParameters) { return values; }

            public override void ImportParameters(RSAParameters parameters)
            {
                values = new RSAParameters
                {
                    Modulus = Minimal(parameters.Modulus), Exponent = Minimal(parameters.Exponent), D = Minimal(parameters.D),
                    P = Minimal(parameters.P), Q = Minimal(parameters.Q), DP = Minimal(parameters.DP), DQ = Minimal(parameters.DQ), InverseQ = Minimal(parameters.InverseQ)
                };
            }

            private static byte[] Minimal(byte[] value)
            {
                int start = 0;
                while (start < value.Length - 1 && value[start] == 0) start++;
                byte[] trimmed = new byte[value.Length - start];
                Buffer.BlockCopy(value, start, trimmed, 0, trimmed.Length);
                return trimmed;
            }
        }
    }
}
