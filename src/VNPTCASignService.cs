/*
 * Signs PDFs through a remote signing service in stages: find the user's certificate, have the
 * external endpoint compute the PDF's hash, submit that hash as a hex string for signing, then
 * check status and have the external endpoint embed the returned signature into the file. The
 * cache links the two halves: SignPdf stores "fileID|fileName" under the signing transaction id,
 * and GetSignStatus reads it back, so that entry must be written before GetSignStatus runs. Every
 * HTTP call goes through MakeRequest, which posts JSON and returns the body only on HTTP 200,
 * otherwise null.
 */
using Newtonsoft.Json;
using RestSharp;
using GALREVAN.Framework.Cache;
using GALREVAN.SignService.Business;
using System.Net.Security;
using System.Text;
using static GALREVAN.SignProvider.VNPTCA.SslHelper;

namespace GALREVAN.SignProvider.VNPTCA
{
    public class VNPTCASignService : ISignService
    {
        readonly VNPTCASignSettings _settings;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Settings are required here, while cacheService is not checked for null even though both
        /// public signing paths read or write it.
        /// </summary>
        public VNPTCASignService(VNPTCASignSettings settings, ICacheService cacheService)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _cacheService = cacheService;
        }

        #region Main ISignService

        public async Task<SignStatus> GetSignStatus(string transactionId)
        {
            // The cached value has the form "fileId|fileName", so "abc|report.pdf" yields fileId
            // "abc" and fileName "report.pdf"; with no cache entry both stay null, and a value
            // lacking '|' makes the [1] index throw.
            string value = await _cacheService.Get<string>(transactionId);
            string fileName = value?.Split('|')[1];
            string fileId = value?.Split('|')[0];
            string fileExtension = Path.GetExtension(fileName);

            SignStatus signStatus = new SignStatus()
            {
                TransactionId = transactionId,
                FileName = fileName
            };

            var rs = await GetStatusAPI(transactionId);
            // A non-null signatures list means the remote side reports a signature; only the first
            // one is used, paired with the cached fileId.
            if (rs.signatures != null)
            {
                var response = await SignExternalAPI(new SignExternalModel
                {
                    tranId = transactionId,
                    signatures = new List<SignExternalSignatureModel>
                    {
                        new SignExternalSignatureModel
                        {
                            fileID = fileId,
                            signature = rs.signatures[0].signature_value
                        }
                    }
                });

                // Only the first signResps entry is read; its base64 signedData is decoded into
                // the signed file bytes.
                signStatus.ContentType = response.signResps[0].mime_type;
                signStatus.Content = Convert.FromBase64String(response.signResps[0].signedData);
                signStatus.Message = "Signature success";
                signStatus.Code = 200;

                return signStatus;
            }
            else
            {
                // No signature yet gives a 400 result; calling again with the same transaction id
                // repeats the check and, once signed, completes the file.
                signStatus.Message = "Signer not confirm from App";
                signStatus.Code = 400;
                return signStatus;
            }


        }
        public async Task<SignStatus> SignPdf(string uid, byte[] fileContent, string fileName, string certSubject,
            string signatureText, string customImage, string rectangle, string page, int renderMode = 4, int fontSize = 13, string fontColor = "#000000")
        {
            // Returns null when the user has no certificates, when the lookup request fails, or
            // when no certificate matches certSubject.
            var certData = await GetAccountCertData(uid, certSubject);
            if (certData == null)
            {
                return new SignStatus
                {
                    Code = 400,
                    Message = "Certificate not found"
                };
            }
            // The hash request reuses the transaction id and certificate data from the certificate
            // response; rectangle and page go through the option's constructor.
            var calculateHashData = await CalculateHashAPI(new CalculateHashModel
            {
                transaction_id = certData.transaction_id,
                signerCert = certData.cert_data,
                sign_files = new List<CalculateHashSign>
                {
                    new CalculateHashSign
                    {
                        name = fileName,
                        pdfContent = Convert.ToBase64String(fileContent),
                        sigOptions = new CalculateHashSignOption(rectangle,page){
                            signatureText= signatureText,
                            customImage= customImage,
                            fontColor = fontColor,
                            fontSize=fontSize,
                            renderMode = renderMode,
                        }
                    }
                }

            });

            // The hash arrives as base64 and is re-encoded as lowercase hex, two characters per
            // byte, so bytes 0x0A, 0xFF become "0aff".
            var hashBytes = Convert.FromBase64String(calculateHashData.hashResps[0].hash);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
                sb.AppendFormat("{0:x2}", b);
            var data_to_be_signed = sb.ToString();
            var transactionId = calculateHashData.tranId;
            var fileID = calculateHashData.hashResps[0].fileID;


            // The hex hash is submitted with the certificate's serial number; SignAPI marks it as
            // a hash signature, not a whole-file one.
            var signResp = await SignAPI(uid, data_to_be_signed, fileName, transactionId, certData.serial_number, "pdf");
            // The cache key is the transaction id returned by signing, which may differ from the
            // hash transaction id, and is the id GetSignStatus will later be given.
            await _cacheService.Set<string>(signResp.transaction_id, fileID + "|" + fileName);

            // Status is checked once right away, so if the signer has not confirmed yet the caller
            // gets the 400 result and must call GetSignStatus later.
            return await GetSignStatus(signResp.transaction_id);
        }

        public async Task<List<UserCertificate>> GetAccountCert(string uid)
        {
            // Each lookup uses a fresh GUID as its transaction id.
            return await GetAccountCertAPI(uid, Guid.NewGuid().ToString());
        }

        #endregion

        #region Private API
        /// <summary>
        /// An empty certSubject selects the first certificate; otherwise the first exact subject
        /// match is chosen, or null if none matches.
        /// </summary>
        private async Task<UserCertificate?> GetAccountCertData(string uid, string certSubject)
        {
            var rs = await GetAccountCertAPI(uid, Guid.NewGuid().ToString());
            // An empty list returns null here, since indexing [0] below would otherwise throw.
            if (rs != null && rs.Count == 0)
            {
                return null;
            }
            UserCertificate? cert = rs?[0];
            if (string.IsNullOrEmpty(certSubject))
            {
                return cert;
            }
            if (rs != null)
            {
                cert = rs.FirstOrDefault(x => x.cert_subject == certSubject);
            }

            return cert;
        }

        private async Task<DataTransaction> GetStatusAPI(string transactionId)
        {
            // The status endpoint takes the transaction id in the URL and is posted an empty JSON
            // object.
            var rs = await MakeRequest(new { }, _settings.BaseUrl + $"/sca/sp769/v1/signatures/sign/{transactionId}/status");
            ResStatus resStatus = JsonConvert.DeserializeObject<ResStatus>(rs);
            return resStatus.data;

        }
        private async Task<DataSign> SignAPI(string uid, string data_to_be_signed, string fileName, string transactionId, string serialNumber, string fileType)
        {
            List<SignFile> signFiles = new List<SignFile>();
            SignFile file = new SignFile()
            {
                data_to_be_signed = data_to_be_signed,
                doc_id = fileName,
                file_type = fileType,
                sign_type = "hash"
            };
            signFiles.Add(file);
            // Service credentials from settings are sent in every request body alongside the user
            // id.
            var response = await MakeRequest(new ReqSign
            {
                sp_id = _settings.ClientId,
                sp_password = _settings.ClientSecret,
                user_id = uid,
                transaction_id = transactionId,
                sign_files = signFiles,
                serial_number = serialNumber
            }, _settings.BaseUrl + "/sca/sp769/v1/signatures/sign");
            var data = JsonConvert.DeserializeObject<ResSign>(response);
            return data.data;
        }
        private async Task<List<UserCertificate>?> GetAccountCertAPI(string uid, string transactionId)
        {
            var response = await MakeRequest(new ReqGetCert
            {
                sp_id = _settings.ClientId,
                sp_password = _settings.ClientSecret,
                user_id = uid,
                transaction_id = transactionId,
                serial_number = ""
            }, _settings.BaseUrl + $"/sca/sp769/v1/credentials/get_certificate");
            // A failed request leaves response null, which is passed on as a null certificate list
            // instead of being deserialized.
            var data = response == null ? null : JsonConvert.DeserializeObject<ResGetCert>(response);
            return data?.data.user_certificates;
        }
        #endregion

        #region External API
        private async Task<CalculateHashResponseModel> CalculateHashAPI(CalculateHashModel request)
        {
            // Credentials are filled in here, overwriting whatever the caller set on the request.
            request.sp_id = _settings.ClientId;
            request.sp_password = _settings.ClientSecret;
            // CRLF line breaks are stripped from the certificate text before it is sent.
            request.signerCert = request.signerCert.Replace("\r\n", "");
            var rs = await MakeRequest(request, _settings.BaseUrlExternal + "/rest/v2/signature/calculateHash");
            return JsonConvert.DeserializeObject<CalculateHashResponseModel>(rs);
        }

        private async Task<SignExternalResponseModel> SignExternalAPI(SignExternalModel request)
        {
            request.sp_id = _settings.ClientId;
            request.sp_password = _settings.ClientSecret;
            var rs = await MakeRequest(request, _settings.BaseUrlExternal + "/rest/v2/signature/signExternal");
            return JsonConvert.DeserializeObject<SignExternalResponseModel>(rs);

        }
        #endregion
        #region Private function

        private async Task<string?> MakeRequest(object req, string serviceUri)
        {
            // These ServicePointManager settings are process-wide; removing the handler before
            // adding it keeps it registered once no matter how often MakeRequest runs.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            // client
            var option = new RestClientOptions(serviceUri);
            using var client = new RestClient(option);

            // call api
            var request = new RestRequest()
            {
                Method = Method.Post,
            };
            request.AddHeader("Content-Type", "application/json");
            var body = JsonConvert.SerializeObject(req);
            // The serialized JSON is sent as the raw request body.
            request.AddParameter("application/json", body, ParameterType.RequestBody);

            RestResponse response = default;
            try
            {
                response = await client.ExecuteAsync(request);
            }
            catch (Exception ex)
            {
                // Transport exceptions are written to the console and turned into a null result,
                // so callers see null rather than an exception.
                Console.WriteLine("Exception: " + ex.Message);
                return null;
            }

            if (response.ErrorException != null)
            {
                Console.WriteLine("Error: " + response.ErrorException);
                return null;
            }
            // Any status other than 200, including other 2xx codes, yields null.
            return response.StatusCode != System.Net.HttpStatusCode.OK ? null : response.Content;
        }
        #endregion
    }
}
