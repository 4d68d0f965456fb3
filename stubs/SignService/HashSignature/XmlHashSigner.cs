// Stand-in for the hash-signing library's XML signers: enveloped XML signatures (XmlHashSigner) and
// Open Packaging Conventions signatures for Office files (OfficeHashSigner).
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using SignService.Common.HashSignature.Common;
using SignService.Common.HashSignature.Interface;

namespace SignService.Common.HashSignature.Xml
{
    /// <summary>Signs the whole document and places the Signature under the parent node path.</summary>
    public class XmlHashSigner(byte[] content, X509Certificate2 certificate) : HashSigner(content, certificate)
    {
        private string? _signatureId;
        private string _parentNodePath = "/*";
        private readonly XmlDocument _document = new() { PreserveWhitespace = true };
        private XmlElement? _signature;

        public void SetSignatureID(string id) => _signatureId = id;
        public void SetParentNodePath(string path) => _parentNodePath = path;

        public override string GetSecondHashAsBase64()
        {
            _document.Load(new MemoryStream(Content));
            var signedXml = new SignedXml(_document);
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.Signature.Id = _signatureId;
            _signature = XmlSignatureBuilder.Build(signedXml, Certificate, Algorithm, out var digest);
            return Convert.ToBase64String(digest);
        }

        public override byte[] Sign(string signature)
        {
            var parent = _document.SelectSingleNode(_parentNodePath)
                ?? throw new InvalidOperationException("No node at " + _parentNodePath);
            parent.AppendChild(_document.ImportNode(XmlSignatureBuilder.SetValue(_signature!, signature), true));
            var output = new MemoryStream();
            _document.Save(output);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Signs every part of the package but the relationship parts, through a Manifest in a signed
    /// Object, and adds the signature part with its origin part.
    /// </summary>
    public class OfficeHashSigner(byte[] content, X509Certificate2 certificate) : HashSigner(content, certificate)
    {
        private const string PackageNamespace = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string RelationshipBase = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        private XmlElement? _signature;

        public override string GetSecondHashAsBase64()
        {
            var document = new XmlDocument();
            var manifest = document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            using (var package = Package.Open(new MemoryStream(Content), FileMode.Open, FileAccess.Read))
            {
                foreach (var part in package.GetParts().Where(p => !PackUriHelper.IsRelationshipPartUri(p.Uri)))
                {
                    var data = new MemoryStream();
                    using (var stream = part.GetStream()) stream.CopyTo(data);
                    var reference = new Reference(part.Uri + "?ContentType=" + part.ContentType)
                    {
                        DigestMethod = XmlSignatureBuilder.DigestUrl(Algorithm),
                        DigestValue = Digest(data.ToArray())
                    };
                    manifest.AppendChild(document.ImportNode(reference.GetXml(), true));
                }
            }
            var properties = document.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            var property = (XmlElement)properties.AppendChild(document.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl))!;
            property.SetAttribute("Id", "idSignatureTime");
            property.SetAttribute("Target", "#idPackageSignature");
            var time = property.AppendChild(document.CreateElement("mdssi", "SignatureTime", PackageNamespace))!;
            time.AppendChild(document.CreateElement("mdssi", "Format", PackageNamespace))!.InnerText = "YYYY-MM-DDThh:mm:ssTZD";
            time.AppendChild(document.CreateElement("mdssi", "Value", PackageNamespace))!.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            var signedXml = new SignedXml();
            signedXml.AddObject(new DataObject { Id = "idPackageObject", Data = new[] { manifest, properties }.ToNodeList() });
            signedXml.AddReference(new Reference("#idPackageObject"));
            signedXml.Signature.Id = "idPackageSignature";
            _signature = XmlSignatureBuilder.Build(signedXml, Certificate, Algorithm, out var digest);
            return Convert.ToBase64String(digest);
        }

        public override byte[] Sign(string signature)
        {
            var output = new MemoryStream();
            output.Write(Content);
            using (var package = Package.Open(output, FileMode.Open, FileAccess.ReadWrite))
            {
                var origin = package.CreatePart(new Uri("/_xmlsignatures/origin.sigs", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(origin.Uri, TargetMode.Internal, RelationshipBase + "origin");
                var part = package.CreatePart(new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                origin.CreateRelationship(part.Uri, TargetMode.Internal, RelationshipBase + "signature");
                using var writer = XmlWriter.Create(part.GetStream());
                XmlSignatureBuilder.SetValue(_signature!, signature).WriteTo(writer);
            }
            return output.ToArray();
        }
    }

    /// <summary>The XML signature step that both XML signers share.</summary>
    internal static class XmlSignatureBuilder
    {
        public static string DigestUrl(MessageDigestAlgorithm algorithm) => algorithm switch
        {
            MessageDigestAlgorithm.SHA1 => SignedXml.XmlDsigSHA1Url,
            MessageDigestAlgorithm.SHA384 => SignedXml.XmlDsigSHA384Url,
            MessageDigestAlgorithm.SHA512 => SignedXml.XmlDsigSHA512Url,
            _ => SignedXml.XmlDsigSHA256Url,
        };

        private static string SignatureUrl(MessageDigestAlgorithm algorithm) => algorithm switch
        {
            MessageDigestAlgorithm.SHA1 => SignedXml.XmlDsigRSASHA1Url,
            MessageDigestAlgorithm.SHA384 => SignedXml.XmlDsigRSASHA384Url,
            MessageDigestAlgorithm.SHA512 => SignedXml.XmlDsigRSASHA512Url,
            _ => SignedXml.XmlDsigRSASHA256Url,
        };

        /// <summary>
        /// Builds the Signature with KeyInfo holding the certificate and gives the digest of its
        /// canonical SignedInfo; the SignatureValue stays a placeholder until SetValue.
        /// </summary>
        public static XmlElement Build(SignedXml signedXml, X509Certificate2 certificate, MessageDigestAlgorithm algorithm, out byte[] digest)
        {
            signedXml.SignedInfo!.SignatureMethod = SignatureUrl(algorithm);
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                reference.DigestMethod = DigestUrl(algorithm);
            }
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            var capture = new DigestCapture(certificate.GetRSAPublicKey()!.KeySize);
            signedXml.SigningKey = capture;
            signedXml.ComputeSignature();
            digest = capture.Digest;
            return signedXml.GetXml();
        }

        public static XmlElement SetValue(XmlElement signature, string value)
        {
            signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl]!.InnerText = value;
            return signature;
        }

        public static XmlNodeList ToNodeList(this XmlElement[] elements)
        {
            var holder = elements[0].OwnerDocument.CreateElement("holder");
            foreach (var element in elements) holder.AppendChild(element);
            return holder.ChildNodes;
        }

        /// <summary>
        /// Takes the place of the private key, which only the remote service holds: it keeps the
        /// digest that SignedXml asks it to sign.
        /// </summary>
        private sealed class DigestCapture : RSA
        {
            public byte[] Digest { get; private set; } = [];
            public DigestCapture(int keySize) => KeySizeValue = keySize;
            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                Digest = hash;
                return new byte[KeySize / 8];
            }
            public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new NotSupportedException();
            public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();
        }
    }
}
