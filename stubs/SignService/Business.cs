// Stand-in for the host program's contracts (GALREVAN.SignService.Business and its Configs) that
// this provider implements and reads. Only the members that src/ uses; the host hands the rest.
using SignService.Common.HashSignature.Pdf;

namespace GALREVAN.SignService.Business
{
    /// <summary>The calls a host makes on the registered signing service.</summary>
    public interface ISignService
    {
        Task<SignStatus> Sign(string uid, byte[] fileContent, string fileName, string certSubject, string signatureText, string customImage, string rectangle = "10,10,250,100", int page = 1);
        Task<SignStatus> Sign(string uid, byte[] fileContent, string fileName, string certSubject, SignOption option);
        Task<SignStatus> GetSignStatus(string transactionId);
        Task<List<UserCertificate>?> GetAccountCert(string uid);
    }
    public class SignStatus
    {
        public string? TransactionId { get; set; }
        public byte[]? Content { get; set; }
        public string? ContentType { get; set; }
        public string? Message { get; set; }
        public int Code { get; set; }
    }
    public class UserCertificate
    {
        public string? cert_data { get; set; }
        public string? serial_number { get; set; }
        public string? cert_subject { get; set; }
    }
    /// <summary>Keeps the numeric values of the library's MessageDigestAlgorithm.</summary>
    public enum AlgorithmType { SHA1, SHA256, SHA384, SHA512 }
    public class SignOption
    {
        public string? Text { get; set; }
        public string? Logo { get; set; }
        public List<SignatureView>? SignatureViews { get; set; }
        public List<SignatureComment>? SignatureViewComment { get; set; }
        public AlgorithmType AlgorithmType { get; set; } = AlgorithmType.SHA256;
        public RenderMode RenderMode { get; set; }
        public string? Author { get; set; }
        public string? Reason { get; set; }
        public PdfFontName? FontName { get; set; }
        public string? FontColor { get; set; }
        public int? FontSize { get; set; }
        public int? FontStyle { get; set; }
        public string? Location { get; set; }
        public DateTime? SigningTime { get; set; }
    }
    public class SignatureView
    {
        public int Page { get; set; }
        public string? Rectangle { get; set; }
    }
    public class SignatureComment
    {
        public int Page { get; set; }
        public string? Rectangle { get; set; }
        public int Type { get; set; }
        public string? Background { get; set; }
        public string? Text { get; set; }
        public string? FontColor { get; set; }
        public string? FontName { get; set; }
        public int? FontStyle { get; set; }
        public int? FontSize { get; set; }
    }
}

namespace GALREVAN.SignService.Business.Configs
{
    public class SignSettings { }
    public class SignServiceSettings { }
}
