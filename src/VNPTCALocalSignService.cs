/*
 * Signs PDF, XML and other files by computing a document hash locally, sending only that hash to a
 * remote signing service over HTTP, and later embedding the signature value that comes back. Each
 * sign call looks up the user's certificate, builds a hash signer from the file and certificate,
 * posts the hash, and keeps the signer in memory under the returned transaction id. GetSignStatus
 * polls the service. Once signature values arrive, it has the held signer produce the signed
 * document, caches that result through the cache service and drops the signer. All remote calls go
 * through MakeRequest, which posts JSON and returns the body only on HTTP 200, with null standing
 * for any failure. Because signers live only in this instance, the status check that completes a
 * transaction must reach the same process that started it.
 */
using GALREVAN.SignService.Business;
using SignService.Common.HashSignature.Interface;
using SignService.Common.HashSignature.Pdf;
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using System.Net.Http;
using System.Net;
using System.Collections.Concurrent;
using GALREVAN.Framework.Cache;

namespace GALREVAN.SignProvider.VNPTCA
{
    public class VNPTCALocalSignService : ISignService
    {
        /// <summary>
        /// Supplies BaseUrl for every endpoint, plus ClientId and ClientSecret, which are sent as
        /// sp_id and sp_password in sign and certificate requests.
        /// </summary>
        private readonly VNPTCASignSettings _settings;
        /// <summary>
        /// Holds finished SignStatus results under "&lt;transactionId&gt;-result"; GetSignStatus
        /// reads it before any remote call.
        /// </summary>
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Maps transaction id to the signer that produced its hash; the embed step needs that same
        /// signer. It is a ConcurrentDictionary, as the singleton serves concurrent requests, held
        /// only in process memory; an entry is removed once the result is signed, rejected or expired.
        /// </summary>
        private readonly ConcurrentDictionary<string, IHashSigner> _signerCache = new();
        public VNPTCALocalSignService(VNPTCASignSettings settings, ICacheService cacheService)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _cacheService = cacheService;
        }
        /// <summary>
        /// Codes returned: 200 signed, 500 rejected or any status other than PENDING without data,
        /// or when the status request fails or no signer is held here for a signed transaction,
        /// 400 still pending (Message carries the raw status).
        /// </summary>
        public async Task<SignStatus> GetSignStatus(string transactionId)
        {
            // A finished result is served from the cache, so polls after success still return the
            // document even though its signer has been removed.
            var cached = await _cacheService.Get<SignStatus>(transactionId + "-result");
            if (cached is not null)
            {
                return cached;
            }
            // Yields null when no signer is stored for this id, for example on another process or
            // after a restart; the signed document cannot then be built here.
            var signer = _signerCache.FirstOrDefault(x => x.Key == transactionId).Value;

            SignStatus result = new()
            {
                TransactionId = transactionId
            };
            var res = await GetStatusAPI(transactionId);
            if (res == null)
            {
                result.Message = "Sign status request failed";
                result.Code = 500;
                return result;
            }
            // Signature values being present means the request was signed. Only the first value is
            // used, which matches the single file that each sign request sends.
            if (res.data != null && res.data.signatures != null)
            {
                if (signer == null)
                {
                    result.Message = "Signer not found";
                    result.Code = 500;
                    return result;
                }
                // The held signer turns the returned signature value into the signed document
                // bytes.
                var signedDocument = signer.Sign(res.data.signatures[0].signature_value);
                result.Content = signedDocument;
                result.ContentType = "application/octet-stream";
                result.Message = "Ký thành công!";
                result.Code = 200;
                // The result is cached before the signer is removed, so a later poll hits the
                // cache instead of reporting "Signer not found".
                await _cacheService.Set(transactionId + "-result", result);
                _signerCache.TryRemove(transactionId, out _);
                return result;
            }
            else if (res.message != "PENDING")
            {
                // Rejected or timed out: the signer is no longer needed.
                _signerCache.TryRemove(transactionId, out _);
                if (res.message == "REJECTED")
                {
                    result.Message = "Yêu cầu ký đã bị hủy!";
                }
                else
                {
                    result.Message = "Yêu cầu ký đã vượt quá thời gian chờ!";
                }
                result.Code = 500;
                return result;
            }
            // Still pending: the raw status text comes back with code 400, and the signer stays
            // held for the next poll.
            result.Message = res.message;
            result.Code = 400;
            return result;
        }
        /// <summary>
        /// Convenience overload that builds a SignOption with the given text, one signature view at
        /// the given page and rectangle, and an optional logo; other options keep their defaults.
        /// </summary>
        public async Task<SignStatus> Sign(string uid, byte[] fileContent, string fileName, string certSubject, string signatureText, string customImage, string rectangle = "10,10,250,100", int page = 1)
        {
            SignOption option = new()
            {
                Text = signatureText,
                SignatureViews = new List<SignatureView> { new SignatureView
                    {
                        Page = page,
                        Rectangle = rectangle
                    }
                }
            };
            // Logo is set only for a non-empty image; for PDFs it is later decoded as Base64.
            if (!string.IsNullOrEmpty(customImage))
            {
                option.Logo = customImage;
            }
            var fileExt = Path.GetExtension(fileName)?.ToLowerInvariant();
            // Dispatches on the extension in lower case, so ".PDF" is signed as a PDF.
            return fileExt switch
            {
                ".pdf" => await SignPdf(uid, fileContent, fileName, certSubject, option),
                ".xml" => await SignXml(uid, fileContent, fileName, certSubject, option),
                _ => await SignOffice(uid, fileContent, fileName, certSubject, option),
            };
        }
        public async Task<SignStatus> Sign(string uid, byte[] fileContent, string fileName, string certSubject, SignOption option)
        {

            // Same dispatch as the other overload. A name without an extension gives an empty
            // string and a null name gives null, and both are signed through SignOffice.
            var fileExt = Path.GetExtension(fileName)?.ToLowerInvariant();
            return fileExt switch
            {
                ".pdf" => await SignPdf(uid, fileContent, fileName, certSubject, option),
                ".xml" => await SignXml(uid, fileContent, fileName, certSubject, option),
                _ => await SignOffice(uid, fileContent, fileName, certSubject, option),
            };
        }
        /// <summary>
        /// Gets the certificate, prepares a PDF hash signer with the appearance options, sends its
        /// hash for remote signing, holds the signer under the returned transaction id, then polls
        /// the status once.
        /// </summary>
        public async Task<SignStatus> SignPdf(string uid, byte[] fileContent, string fileName, string certSubject, SignOption option)
        {
            var cert = await GetAccountCertData(uid, certSubject);
            // A failed certificate request, an empty list, or no match for certSubject all end
            // here with code 400.
            if (cert == null)
            {
                return new SignStatus
                {
                    Code = 400,
                    Message = "Certificate not found"
                };
            }
            // The factory result is cast to PdfHashSigner to reach the PDF-only setters; the cast
            // throws InvalidCastException if another type comes back.
            var signer = (PdfHashSigner)HashSignerFactory.GenerateSigner(fileContent, cert.cert_data, null, "PDF");
            // AlgorithmType is cast straight to MessageDigestAlgorithm, so the two must share
            // numeric values.
            signer.SetHashAlgorithm((global::SignService.Common.HashSignature.Common.MessageDigestAlgorithm)option.AlgorithmType);
            // Appearance settings and signature views are applied before the hash is read from the
            // signer.
            ConfigurePdfSignatureOptions(signer, option);
            // The Base64 hash becomes lower-case hex: bytes AB 0F print as "AB-0F", lose the dash
            // and become "ab0f", so each byte yields two characters.
            var hashCalculation = System.BitConverter.ToString(Convert.FromBase64String(signer.GetSecondHashAsBase64())).Replace("-", "").ToLower();
            // The hex hash is sent both as the data to be signed and as the request's transaction
            // id, together with the file name as document id and the certificate's serial number.
            var transaction = await SignAPI(uid, hashCalculation, fileName, hashCalculation, cert.serial_number, "pdf");
            // SignAPI returns null when the request fails or the response has no data.
            if (transaction?.transaction_id == null)
            {
                return new SignStatus
                {
                    Code = 500,
                    Message = "Sign request failed"
                };
            }
            // If a signer is already held under the same id, TryAdd returns false and leaves it in
            // place, so the new signer is not stored.
            _signerCache.TryAdd(transaction.transaction_id, signer);
            // This first poll comes right after the request. If signature values are not yet
            // available, it returns the pending status with code 400, and later GetSignStatus
            // calls with the same transaction id complete the work.
            return await GetSignStatus(transaction.transaction_id);
        }
        public async Task<SignStatus> SignXml(string uid, byte[] fileContent, string fileName, string certSubject, SignOption option)
        {
            var cert = await GetAccountCertData(uid, certSubject);
            if (cert == null)
            {
                return new SignStatus
                {
                    Code = 400,
                    Message = "Certificate not found"
                };
            }
            var signer = (global::SignService.Common.HashSignature.Xml.XmlHashSigner)HashSignerFactory.GenerateSigner(fileContent, cert.cert_data, null, "XML");
            signer.SetHashAlgorithm((global::SignService.Common.HashSignature.Common.MessageDigestAlgorithm)option.AlgorithmType);
            // Each XML signature gets a fresh GUID as its id.
            signer.SetSignatureID(Guid.NewGuid().ToString());
            // The signature's parent node is given as this fixed element path.
            signer.SetParentNodePath("/TDiep/DLieu/HDon/DSCKS/NBan");

            // Same hex conversion as for PDF; no appearance options are applied to XML.
            var hashCalculation = System.BitConverter.ToString(Convert.FromBase64String(signer.GetSecondHashAsBase64())).Replace("-", "").ToLower();
            var transaction = await SignAPI(uid, hashCalculation, fileName, hashCalculation, cert.serial_number, "xml");
            if (transaction?.transaction_id == null)
            {
                return new SignStatus
                {
                    Code = 500,
                    Message = "Sign request failed"
                };
            }
            _signerCache.TryAdd(transaction.transaction_id, signer);
            return await GetSignStatus(transaction.transaction_id);
        }
        public async Task<SignStatus> SignOffice(string uid, byte[] fileContent, string fileName, string certSubject, SignOption option)
        {
            var cert = await GetAccountCertData(uid, certSubject);
            if (cert == null)
            {
                return new SignStatus
                {
                    Code = 400,
                    Message = "Certificate not found"
                };
            }
            // Used for every extension other than .pdf and .xml; the signer is used through its
            // interface, without a cast.
            var signer = HashSignerFactory.GenerateSigner(fileContent, cert.cert_data, null, "OFFICE");
            signer.SetHashAlgorithm((global::SignService.Common.HashSignature.Common.MessageDigestAlgorithm)option.AlgorithmType);
            var hashCalculation = System.BitConverter.ToString(Convert.FromBase64String(signer.GetSecondHashAsBase64())).Replace("-", "").ToLower();
            var transaction = await SignAPI(uid, hashCalculation, fileName, hashCalculation, cert.serial_number, "xml");
            if (transaction?.transaction_id == null)
            {
                return new SignStatus
                {
                    Code = 500,
                    Message = "Sign request failed"
                };
            }
            _signerCache.TryAdd(transaction.transaction_id, signer);
            return await GetSignStatus(transaction.transaction_id);
        }
        public async Task<List<SignService.Business.UserCertificate>?> GetAccountCert(string uid)
        {
            // Each lookup sends a new GUID as its transaction id. The list is returned as the
            // service gave it, or null on failure.
            return await GetAccountCertAPI(uid, Guid.NewGuid().ToString());
        }
        private async Task<SignService.Business.UserCertificate?> GetAccountCertData(string uid, string certSubject)
        {
            // Selection traced: a null reply gives null and an empty list gives null. An empty
            // certSubject gives the first certificate. Otherwise only an exact cert_subject match
            // is returned, else null, with no fallback to the first.
            var result = await GetAccountCertAPI(uid, Guid.NewGuid().ToString());
            if (result != null && result.Count == 0)
            {
                return null;
            }
            var signCert = result?[0];
            if (string.IsNullOrEmpty(certSubject))
            {
                return signCert;
            }
            if (result != null)
            {
                signCert = result.FirstOrDefault(x => x.cert_subject == certSubject);
            }
            return signCert;
        }
        private async Task<ResStatus?> GetStatusAPI(string transactionId)
        {
            // The status is read by POSTing an empty JSON object to a URL that carries the
            // transaction id.
            var txtRes = await MakeRequest(new { }, _settings.BaseUrl + "/sca/sp769/v1/signatures/sign/" + transactionId + "/status");
            // MakeRequest returns null on failure, which is passed on as a null status.
            return txtRes == null ? null : JsonConvert.DeserializeObject<ResStatus>(txtRes);
        }
        private async Task<DataSign?> SignAPI(string uid, string data_to_be_signed, string fileName, string transactionId, string serialNumber, string fileType)
        {
            // Each request carries exactly one file entry with sign_type "hash", so only the hash,
            // not the file content, goes into this request.
            var signFiles = new List<SignFile>();
            var fileSign = new SignFile
            {
                data_to_be_signed = data_to_be_signed,
                doc_id = fileName,
                file_type = fileType,
                sign_type = "hash"
            };
            signFiles.Add(fileSign);
            var signData = new ReqSign
            {
                sp_id = _settings.ClientId,
                sp_password = _settings.ClientSecret,
                user_id = uid,
                transaction_id = transactionId,
                sign_files = signFiles,
                serial_number = serialNumber
            };
            var txtRes = await MakeRequest(signData, _settings.BaseUrl + "/sca/sp769/v1/signatures/sign");
            var res = txtRes == null ? null : JsonConvert.DeserializeObject<ResSign>(txtRes);
            // Only the data part is returned; its transaction_id becomes the key in the signer
            // cache.
            return res?.data;
        }
        private async Task<List<SignService.Business.UserCertificate>?> GetAccountCertAPI(string uid, string transactionId)
        {
            // Credentials and the user id are sent with an empty serial number.
            var getCertData = new ReqGetCert
            {
                sp_id = _settings.ClientId,
                sp_password = _settings.ClientSecret,
                user_id = uid,
                transaction_id = transactionId,
                serial_number = ""
            };
            var txtRes = await MakeRequest(getCertData, _settings.BaseUrl + "/sca/sp769/v1/credentials/get_certificate");
            var res = txtRes == null ? null : JsonConvert.DeserializeObject<ResGetCert>(txtRes);
            // A failed request or a response with no data returns null.
            return res?.data?.user_certificates;
        }
        /// <summary>
        /// Posts req as JSON to serviceUri and returns the response body only for HTTP 200. A
        /// thrown exception, a transport error or any other status code yields null, so callers
        /// cannot tell these cases apart.
        /// </summary>
        private async Task<string?> MakeRequest(object req, string serviceUri)
        {
            // A new handler and RestClient are created for each call, and the handler is disposed
            // when the call ends.
            HttpClientHandler httpClientHandler = new()
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    // A server certificate is accepted only when no SSL policy errors are
                    // reported.
                    return errors == System.Net.Security.SslPolicyErrors.None;
                }
            };
            // RestSharp wraps the handler through ConfigureMessageHandler.
            var options = new RestClientOptions(serviceUri)
            {
                ConfigureMessageHandler = _ => httpClientHandler
            };
            var client = new RestClient(options);

            var request = new RestRequest
            {
                Method = RestSharp.Method.Post
            };
            request.AddHeader("Content-Type", "application/json");
            // The body is serialized with Newtonsoft.Json, so property names become JSON keys
            // unchanged.
            var bodyObj = JsonConvert.SerializeObject(req);
            request.AddParameter("application/json", bodyObj, ParameterType.RequestBody);
            RestResponse? response = null;

            try {
                response = await client.ExecuteAsync(request);
            }
            catch (Exception e) {
                // Exceptions are written to the console with their message only, then reported to
                // callers as null.
                Console.WriteLine("Exception: " + e.Message);
                return null;
            }
            finally
            {
                // Ensure that `httpClientHandler` is disposed.
                httpClientHandler?.Dispose();
            }

            // check if the Response contains any errors
            if (response.ErrorException != null)
            {
                Console.WriteLine("Error: " + response.ErrorException?.ToString());
                return null;
            }

            return (response.StatusCode != HttpStatusCode.OK ? null : response.Content);
        }
        /// <summary>
        /// Copies each option that is set onto the PDF signer. Null or empty values are skipped and
        /// leave the signer's value untouched, except RenderMode, which is always applied.
        /// </summary>
        private void ConfigurePdfSignatureOptions(PdfHashSigner signer, SignOption option)
        {
            // Set rendering mode
            signer.SetRenderingMode(option.RenderMode);

            // Add text
            if (!string.IsNullOrEmpty(option.Text))
            {
                signer.SetLayer2Text(option.Text);
            }

            // Set author
            if (!string.IsNullOrEmpty(option.Author))
            {
                signer.SetAuthor(option.Author);
            }

            // Set reason
            if (!string.IsNullOrEmpty(option.Reason))
            {
                signer.SetReason(option.Reason);
            }

            // Set custom image
            if (!string.IsNullOrEmpty(option.Logo))
            {
                // Logo must be Base64: Convert.FromBase64String throws FormatException otherwise,
                // before any request is sent.
                var buffer = Convert.FromBase64String(option.Logo);
                signer.SetCustomImage(buffer);
            }

            // Set font name
            if (option.FontName != null)
            {
                signer.SetFontName(option.FontName.Value);
            }

            // Set font color
            if (!string.IsNullOrEmpty(option.FontColor))
            {
                signer.SetFontColor(option.FontColor);
            }

            // Set font size
            if (option.FontSize != null && option.FontSize > 0)
            {
                signer.SetFontSize(option.FontSize.Value);
            }

            // Set font style
            if (option.FontStyle != null)
            {
                signer.SetFontStyle(option.FontStyle.Value);
            }

            // Set location
            if (!string.IsNullOrEmpty(option.Location))
            {
                signer.SetLocation(option.Location);
            }

            // Set signing time
            if (option.SigningTime != null)
            {
                signer.SetSigningTime(option.SigningTime.Value);
            }

            // Signature views
            ConfigureSignatureViews(signer, option);

            // Signature views comment
            ConfigureSignatureComments(signer, option);
        }
        private void ConfigureSignatureViews(PdfHashSigner signer, SignOption option)
        {
            // A null list adds no view; each entry is copied with only its rectangle and page.
            if (option.SignatureViews == null)
            {
                return;
            }
            foreach (var view in option.SignatureViews)
            {

                signer.AddSignatureView(new()
                {
                    Rectangle = view.Rectangle,
                    Page = view.Page,
                });

            }
        }
        private void ConfigureSignatureComments(PdfHashSigner signer, SignOption option)
        {
            if (option.SignatureViewComment == null)
            {
                return;
            }
            foreach (var view in option.SignatureViewComment)
            {
                // The Type copied from the view is overwritten below: a background makes it 1,
                // otherwise it becomes 2.
                var comment = new PdfSignatureComment
                {
                    Page = view.Page,
                    Rectangle = view.Rectangle,
                    Type = view.Type,
                };

                // With a background set, the text and font fields are not copied at all.
                if (view.Background is not null)
                {
                    comment.Background = view.Background;
                    comment.Type = 1;
                }
                else
                {
                    // Text comments fill unset font fields with defaults: a view with only Text
                    // and Page gets color "#1890ff", Times_New_Roman, style 2 and size 14.
                    comment.Text = view.Text;
                    comment.Type = 2;
                    comment.FontColor = view.FontColor ?? "#1890ff";
                    comment.FontName = view.FontName ?? "Times_New_Roman";
                    comment.FontStyle = view.FontStyle ?? 2;
                    comment.FontSize = view.FontSize ?? 14;
                }
                signer.AddSignatureComment(comment);
            }
        }

    }
}
