// Stand-in for the hash-signing library (SignService.Common.HashSignature) that the provider calls:
// the file is hashed here, the remote service signs the hash, and Sign embeds that signature.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SignService.Common.HashSignature.Common;
using SignService.Common.HashSignature.Pdf;
using SignService.Common.HashSignature.Xml;

namespace SignService.Common.HashSignature.Common
{
    /// <summary>The numeric values are shared with the host's AlgorithmType.</summary>
    public enum MessageDigestAlgorithm { SHA1, SHA256, SHA384, SHA512 }
}

namespace SignService.Common.HashSignature.Interface
{
    public interface IHashSigner
    {
        void SetHashAlgorithm(MessageDigestAlgorithm algorithm);
        /// <summary>The base64 digest that the remote service signs.</summary>
        string GetSecondHashAsBase64();
        /// <summary>Embeds the signature (base64) and returns the signed file.</summary>
        byte[] Sign(string signature);
    }

    public static class HashSignerFactory
    {
        /// <param name="options">Passed as null by every caller; unused here.</param>
        public static IHashSigner GenerateSigner(byte[] content, string certificate, object? options, string type)
        {
            var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            return type switch
            {
                "PDF" => new PdfHashSigner(content, cert),
                "XML" => new XmlHashSigner(content, cert),
                "OFFICE" => new OfficeHashSigner(content, cert),
                _ => throw new ArgumentException("Unknown signer type " + type, nameof(type)),
            };
        }
    }

    /// <summary>The file and certificate that every signer holds between the two calls.</summary>
    public abstract class HashSigner(byte[] content, X509Certificate2 certificate) : IHashSigner
    {
        protected byte[] Content { get; } = content;
        protected X509Certificate2 Certificate { get; } = certificate;
        protected MessageDigestAlgorithm Algorithm { get; private set; } = MessageDigestAlgorithm.SHA256;

        public void SetHashAlgorithm(MessageDigestAlgorithm algorithm) => Algorithm = algorithm;
        public abstract string GetSecondHashAsBase64();
        public abstract byte[] Sign(string signature);

        protected HashAlgorithmName HashName => new(Algorithm.ToString());
        protected byte[] Digest(byte[] data) => CryptographicOperations.HashData(HashName, data);
    }
}
