/*
 * Data classes for the JSON exchanged with the remote signing service, plus the settings bound
 * from configuration. The snake_case property names mirror the field names the endpoints read and
 * write, such as sp_id, user_id, sign_files and transaction_id. Every property is nullable, so an
 * absent field reads as null rather than failing.
 */
using System.Collections.Generic;

namespace GALREVAN.SignProvider.VNPTCA;
/// <summary>
/// Bound from the "SignSettings" section.
/// </summary>
public class VNPTCASignSettings
{
    public string? BaseUrl { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
}
public class ResStatus
{
    public string? message { get; set; }
    public DataTransaction? data { get; set; }
}
public class Signature
{
    public string? signature_value { get; set; }
}
public class ResSign
{
    public DataSign? data { get; set; }
}
public class ReqSign
{
    public string? sp_id { get; set; }
    public string? sp_password { get; set; }
    public string? user_id { get; set; }
    public string? transaction_id { get; set; }
    public List<SignFile>? sign_files { get; set; }
    public string? serial_number { get; set; }
}
public class SignFile
{
    public string? data_to_be_signed { get; set; }
    public string? doc_id { get; set; }
    public string? file_type { get; set; }
    public string? sign_type { get; set; }
}
public class ReqGetCert
{
    public string? sp_id { get; set; }
    public string? sp_password { get; set; }
    public string? user_id { get; set; }
    public string? transaction_id { get; set; }
    public string? serial_number { get; set; }
}
public class ResGetCert
{
    public GetCertData? data { get; set; }
}
public class SignExternalSignRespsResponseModel
{
    public string? mime_type { get; set; }
    public string? signedData { get; set; }
}
