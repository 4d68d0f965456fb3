/*
 * Tests that drive the signing service through the fixture host shared by every test in the class.
 * Each signing test asks for a signature, which comes back pending, then answers it through the
 * host and reads the outcome from GetSignStatus. The output is then checked with iTextSharp for
 * PDF, SignedXml for XML and System.IO.Packaging for Office files. That order is required: status
 * only becomes signed content after the confirm call.
 */
using System.Text;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using GALREVAN.SignService.Business;
using SignService.Common.HashSignature.Pdf;
using Xunit;

public class SignJobTests(SigningHost host) : IClassFixture<SigningHost>
{
    [Fact]
    public async Task GetAccountCert_ListsTheUsersCertificates()
    {
        var certs = await host.Service.GetAccountCert(SigningHost.User);
        // The order matters: SignConfirmed picks index 1, the personal certificate, while the
        // other tests use index 0.
        Assert.Equal(["CN=Nguyen Van A, O=Example Company, C=VN", "CN=Nguyen Van A (Personal), C=VN"], certs!.Select(c => c.cert_subject));
        // Concatenation makes this pass when either cert_data or serial_number is non-empty.
        Assert.All(certs!, c => Assert.False(string.IsNullOrEmpty(c.cert_data + c.serial_number)));
        // An unknown user yields an empty list; an unreachable server yields null instead, as
        // checked at the end of the status test.
        Assert.Empty((await host.Service.GetAccountCert("nobody"))!);
    }

    [Fact]
    public async Task Pdf_SignedAfterConfirm_VerifiesAndIsCached()
    {
        var (result, cert) = await host.SignConfirmed("contract.PDF", TwoPagePdf(), "Signed by A", 2);

        var fields = new PdfReader(result.Content).AcroFields;
        var name = Assert.Single(fields.GetSignatureNames());
        var pkcs7 = fields.VerifySignature(name);
        Assert.True(pkcs7.Verify());
        Assert.Equal(cert.RawData, pkcs7.SigningCertificate.GetEncoded());
        // The positions are the page followed by the rectangle corners: page 2 is passed into
        // SignConfirmed, and the rectangle is its fixed 10,10,250,100.
        Assert.Equal([2f, 10, 10, 250, 100], fields.GetFieldPositions(name));
        // Same, not Equal: asking for the status again returns the exact object from the first
        // call, so the signed result is served from cache.
        Assert.Same(result, await host.Service.GetSignStatus(result.TransactionId!));
    }

    [Fact]
    public async Task Pdf_SignOption_DrawsCommentsAndEveryView()
    {
        var cert = (await host.Service.GetAccountCert(SigningHost.User))![0];
        var option = new SignOption
        {
            Text = "Signed by A",
            RenderMode = RenderMode.TextOnly,
            SignatureViews = [new() { Page = 1, Rectangle = "10,10,250,100" }, new() { Page = 2, Rectangle = "300,10,550,100" }],
            SignatureViewComment = [new() { Page = 2, Rectangle = "50,700,400,740", Text = "Approved" }],
        };
        var pending = await host.Service.Sign(SigningHost.User, TwoPagePdf(), "b.pdf", cert.cert_subject!, option);
        await host.Answer("confirm", pending.TransactionId!);
        var reader = new PdfReader((await host.Service.GetSignStatus(pending.TransactionId!)).Content);

        // A single signature field carries both views, one per page, under the name Signature1.
        Assert.True(reader.AcroFields.VerifySignature("Signature1").Verify());
        // Latin1 maps each byte to one character, so the text-showing operators can be searched as
        // plain strings.
        var page2 = Encoding.Latin1.GetString(reader.GetPageContent(2));
        Assert.Contains("(Approved)Tj", page2);
        Assert.Contains("(Signed by A)Tj", page2);
    }

    /// <summary>
    /// ToArray still works after Close has closed the MemoryStream, and Close must come first so
    /// the full file is written.
    /// </summary>
    private static byte[] TwoPagePdf()
    {
        var pdf = new MemoryStream();
        var document = new Document();
        PdfWriter.GetInstance(document, pdf);
        document.Open();
        document.Add(new Paragraph("Page one"));
        document.NewPage();
        document.Add(new Paragraph("Page two"));
        document.Close();
        return pdf.ToArray();
    }

    [Fact]
    public async Task GetSignStatus_RefusedUnknownAndCertificateNotFound()
    {
        var cert = (await host.Service.GetAccountCert(SigningHost.User))![0];
        var pending = await host.Service.Sign(SigningHost.User, Encoding.UTF8.GetBytes("<TDiep/>"), "a.xml", cert.cert_subject!, "", "");
        await host.Answer("reject", pending.TransactionId!);
        var refused = await host.Service.GetSignStatus(pending.TransactionId!);
        // A rejected request reports 500 with its own message.
        Assert.Equal((500, "Yêu cầu ký đã bị hủy!"), (refused.Code, refused.Message));

        // An unknown transaction id reports the same 500 timeout message as an expired request.
        var unknown = await host.Service.GetSignStatus("no-such-transaction");
        Assert.Equal((500, "Yêu cầu ký đã vượt quá thời gian chờ!"), (unknown.Code, unknown.Message));

        // A subject the user does not hold fails with 400 before the empty content matters.
        var notHeld = await host.Service.Sign(SigningHost.User, [], "a.pdf", "CN=Somebody Else", "", "");
        Assert.Equal((400, "Certificate not found"), (notHeld.Code, notHeld.Message));

        var confirmed = await host.Service.Sign(SigningHost.User, Encoding.UTF8.GetBytes("<TDiep/>"), "b.xml", cert.cert_subject!, "", "");
        await host.Answer("confirm", confirmed.TransactionId!);
        // A freshly built service has its own memory cache, so it lacks the signer kept for this
        // transaction even though the server is the same.
        var elsewhere = await host.CreateService(host.Url).GetSignStatus(confirmed.TransactionId!);
        Assert.Equal((500, "Signer not found"), (elsewhere.Code, elsewhere.Message));

        // A wrong base URL makes status calls return 500 and GetAccountCert return null rather
        // than throwing.
        var unreachable = host.CreateService(host.Url + "/missing");
        var failed = await unreachable.GetSignStatus(confirmed.TransactionId!);
        Assert.Equal((500, "Sign status request failed"), (failed.Code, failed.Message));
        Assert.Null(await unreachable.GetAccountCert(SigningHost.User));
    }

    [Fact]
    public async Task Xml_SignatureUnderNBan_Verifies()
    {
        // The newline between items must survive signing; the final assertion compares InnerXml,
        // which PreserveWhitespace keeps intact.
        const string lines = "<HHDVu><STT>1</STT><THHDVu>Paper</THHDVu></HHDVu>\n<HHDVu><STT>2</STT><THHDVu>Ink</THHDVu></HHDVu>";
        var invoice = $"<TDiep><DLieu><HDon><DLHDon>{lines}</DLHDon><DSCKS><NBan/></DSCKS></HDon></DLieu></TDiep>";

        var (result, cert) = await host.SignConfirmed("invoice.xml", Encoding.UTF8.GetBytes(invoice));

        var signed = new XmlDocument { PreserveWhitespace = true };
        signed.Load(new MemoryStream(result.Content!));
        // The signature must be the only child of the NBan placeholder.
        var signature = (XmlElement)Assert.Single(signed.SelectNodes("/TDiep/DLieu/HDon/DSCKS/NBan/*")!.Cast<XmlNode>());
        Assert.Equal("Signature", signature.LocalName);
        Assert.True(Guid.TryParse(signature.GetAttribute("Id"), out _));
        var signedXml = new SignedXml(signed);
        signedXml.LoadXml(signature);
        // Passing true checks the signature value only and skips certificate chain validation.
        Assert.True(signedXml.CheckSignature(cert, true));
        Assert.Equal(lines, signed.SelectSingleNode("//DLHDon")!.InnerXml);
    }

    [Fact]
    public async Task Office_PackageSignature_Verifies()
    {
        // Builds a minimal package with one main document part and the package relationship
        // pointing to it.
        var docx = new MemoryStream();
        using (var package = Package.Open(docx, FileMode.Create))
        {
            var main = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
            using (var writer = new StreamWriter(main.GetStream()))
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>One</w:t></w:r></w:p><w:p><w:r><w:t>Two</w:t></w:r></w:p></w:body></w:document>");
            package.CreateRelationship(main.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
        }

        var (result, cert) = await host.SignConfirmed("report.docx", docx.ToArray());

        using var signedPackage = Package.Open(new MemoryStream(result.Content!), FileMode.Open, FileAccess.Read);
        var signature = new XmlDocument { PreserveWhitespace = true };
        signature.Load(signedPackage.GetPart(new Uri("/_xmlsignatures/sig1.xml", UriKind.Relative)).GetStream());
        var signedXml = new SignedXml(signature);
        signedXml.LoadXml(signature.DocumentElement!);
        Assert.True(signedXml.CheckSignature(cert, true));

        var namespaces = new XmlNamespaceManager(signature.NameTable);
        namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        // starts-with matches the manifest reference for the part even if text follows the part
        // name in its URI.
        var digest = signature.SelectSingleNode("//ds:Manifest/ds:Reference[starts-with(@URI, '/word/document.xml')]/ds:DigestValue", namespaces)!.InnerText;
        using var part = signedPackage.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream();
        // The manifest digest must be the Base64 SHA-256 of the raw part bytes.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(part)), digest);
    }
}
