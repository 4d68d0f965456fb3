// Stand-in for the hash-signing library's PDF signer, handing on to iTextSharp.LGPLv2.Core for the
// deferred signature: the hash is taken first, the remote signature is embedded later.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SignService.Common.HashSignature.Interface;
using Org.BouncyCastle.X509;

namespace SignService.Common.HashSignature.Pdf
{
    public enum RenderMode { TextWithImage, TextOnly, ImageOnly }
    /// <summary>The values are iText's built-in font families.</summary>
    public enum PdfFontName { Courier_New, Arial, Times_New_Roman }

    public class PdfSignatureView
    {
        public int Page { get; set; } = 1;
        /// <summary>"llx,lly,urx,ury" in PDF points.</summary>
        public string? Rectangle { get; set; }
    }

    /// <summary>Type 1 draws the Background image (base64), Type 2 writes the Text.</summary>
    public class PdfSignatureComment
    {
        public int Page { get; set; } = 1;
        public string? Rectangle { get; set; }
        public int Type { get; set; }
        public string? Background { get; set; }
        public string? Text { get; set; }
        public string? FontColor { get; set; }
        public string? FontName { get; set; }
        public int FontStyle { get; set; }
        public int FontSize { get; set; }
    }

    public class PdfHashSigner(byte[] content, X509Certificate2 certificate) : HashSigner(content, certificate)
    {
        /// <summary>Bytes kept for the PKCS#7 in the signature's Contents.</summary>
        private const int ReservedSize = 8192;
        private RenderMode _renderMode;
        private string? _text, _author, _reason, _location, _fontColor;
        private byte[]? _image;
        private PdfFontName _fontName = PdfFontName.Times_New_Roman;
        private int _fontSize = 10, _fontStyle;
        private DateTime _signingTime = DateTime.Now;
        private readonly List<PdfSignatureView> _views = [];
        private readonly List<PdfSignatureComment> _comments = [];
        private readonly MemoryStream _output = new();
        private PdfSignatureAppearance? _appearance;
        private PdfPkcs7? _pkcs7;
        private byte[] _rangeDigest = [];

        public void SetRenderingMode(RenderMode mode) => _renderMode = mode;
        public void SetLayer2Text(string text) => _text = text;
        public void SetAuthor(string author) => _author = author;
        public void SetReason(string reason) => _reason = reason;
        public void SetLocation(string location) => _location = location;
        public void SetSigningTime(DateTime time) => _signingTime = time;
        public void SetCustomImage(byte[] image) => _image = image;
        public void SetFontName(PdfFontName name) => _fontName = name;
        public void SetFontColor(string color) => _fontColor = color;
        public void SetFontSize(int size) => _fontSize = size;
        public void SetFontStyle(int style) => _fontStyle = style;
        public void AddSignatureView(PdfSignatureView view) => _views.Add(view);
        public void AddSignatureComment(PdfSignatureComment comment) => _comments.Add(comment);

        public override string GetSecondHashAsBase64()
        {
            var stamper = PdfStamper.CreateSignature(new PdfReader(Content), _output, '\0', null, true);
            var font = MakeFont(_fontName, _fontSize, _fontStyle, _fontColor);
            foreach (var comment in _comments)
            {
                var content = stamper.GetOverContent(comment.Page);
                if (comment.Type == 1)
                    DrawImage(content, comment.Rectangle, Convert.FromBase64String(comment.Background!));
                else
                    DrawText(content, comment.Rectangle, comment.Text ?? "", MakeFont(Enum.Parse<PdfFontName>(comment.FontName!), comment.FontSize, comment.FontStyle, comment.FontColor));
            }
            var chain = new[] { new X509CertificateParser().ReadCertificate(Certificate.RawData) };
            _appearance = stamper.SignatureAppearance;
            _appearance.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);
            _appearance.SignDate = _signingTime;
            _appearance.Reason = _reason;
            _appearance.Location = _location;
            _appearance.Layer2Font = font;
            _appearance.Layer2Text = _renderMode == RenderMode.ImageOnly ? "" : _text;
            if (_image != null && _renderMode == RenderMode.ImageOnly)
                _appearance.Image = Image.GetInstance(_image);
            else if (_image != null && _renderMode == RenderMode.TextWithImage)
            {
                _appearance.SignatureGraphic = Image.GetInstance(_image);
                _appearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
            }
            // The first view is the signature field's widget; the others show the same text or image.
            if (_views.Count > 0)
                _appearance.SetVisibleSignature(ParseRectangle(_views[0].Rectangle), _views[0].Page, null);
            foreach (var view in _views.Skip(1))
            {
                if (!string.IsNullOrEmpty(_appearance.Layer2Text))
                    DrawText(stamper.GetOverContent(view.Page), view.Rectangle, _appearance.Layer2Text, font);
                else if (_image != null)
                    DrawImage(stamper.GetOverContent(view.Page), view.Rectangle, _image);
            }
            _appearance.CryptoDictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached)
            {
                Date = new PdfDate(_signingTime),
                Name = _author ?? Certificate.GetNameInfo(X509NameType.SimpleName, false),
                Reason = _reason,
                Location = _location,
            };
            var exclusions = new System.util.NullValueDictionary<PdfName, int> { [PdfName.Contents] = ReservedSize * 2 + 2 };
            _appearance.PreClose(exclusions);

            // The range stream ends with -1, which Stream.CopyTo does not take.
            var range = new MemoryStream();
            var source = _appearance.RangeStream;
            var buffer = new byte[8192];
            for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0;)
                range.Write(buffer, 0, read);
            _rangeDigest = Digest(range.ToArray());
            _pkcs7 = new PdfPkcs7(null, chain, null, Algorithm.ToString(), false);
            return Convert.ToBase64String(Digest(PdfPkcs7.GetAuthenticatedAttributeBytes(_rangeDigest, _signingTime, null)));
        }

        public override byte[] Sign(string signature)
        {
            _pkcs7!.SetExternalDigest(Convert.FromBase64String(signature), null, "RSA");
            var encoded = _pkcs7.GetEncodedPkcs7(_rangeDigest, _signingTime, null, null);
            var contents = new byte[ReservedSize];
            Array.Copy(encoded, contents, encoded.Length);
            var update = new PdfDictionary();
            update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
            _appearance!.Close(update);
            return _output.ToArray();
        }

        private static Font MakeFont(PdfFontName name, int size, int style, string? color)
        {
            var rgb = string.IsNullOrEmpty(color) ? 0 : int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            return new Font((int)name, size, style, new BaseColor(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF));
        }

        private static Rectangle ParseRectangle(string? rectangle)
        {
            var v = (rectangle ?? "").Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Rectangle(v[0], v[1], v[2], v[3]);
        }

        private static void DrawText(PdfContentByte content, string? rectangle, string text, Font font)
        {
            var r = ParseRectangle(rectangle);
            var column = new ColumnText(content);
            column.SetSimpleColumn(new Phrase(text, font), r.Left, r.Bottom, r.Right, r.Top, font.Size * 1.2f, Element.ALIGN_LEFT);
            column.Go();
        }

        private static void DrawImage(PdfContentByte content, string? rectangle, byte[] data)
        {
            var r = ParseRectangle(rectangle);
            var image = Image.GetInstance(data);
            image.ScaleToFit(r.Width, r.Height);
            image.SetAbsolutePosition(r.Left, r.Bottom);
            content.AddImage(image);
        }
    }
}
