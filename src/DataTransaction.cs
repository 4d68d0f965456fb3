/*
 * Plain data shapes for the JSON exchanged with a remote signing service: hash calculation
 * requests and replies, external signature submissions and replies, and small transaction
 * payloads. A serializer that maps by name, such as the Newtonsoft.Json the sign service uses,
 * turns each property name as written into its JSON key, so renaming a property changes the wire
 * format. The digest name, render mode, font size and font color have defaults that are sent
 * whenever callers leave them unset.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace GALREVAN.SignProvider.VNPTCA;
public class DataTransaction
{
    public string? transaction_id { get; set; }
    public List<Signature>? signatures { get; set; }
}
public class GetCertData
{
    public List<GALREVAN.SignService.Business.UserCertificate>? user_certificates { get; set; }    
}
public class DataSign
{
    public string? transaction_id { get; set; }
    public string? tran_code { get; set; }
}
public class CalculateHashModel
{
    public string? transaction_id { get; set; }
    public string? sp_id { get; set; }
    public string? sp_password { get; set; }
    public string? signerCert { get; set; }
    public string? digestAlgorithm { get; set; } = "sha256";
    public List<CalculateHashSign>? sign_files { get; set; }
}
public class CalculateHashSign
{
    public string? name { get; set; }
    public string? pdfContent { get; set; }
    public string? storage_file_name { get; set; } = "";
    public CalculateHashSignOption sigOptions { get; set; }
}
public class CalculateHashSignOption
{
    public int renderMode { get; set; } = 4;
    public string? customImage { get; set; }
    public string? signatureText { get; set; }
    public int fontSize { get; set; } = 13;
    public string? fontColor { get; set; } = "#1890ff";
    public List<CalculateHashSignOptionPage>? signatures { get; set; }
    /// <summary>
    /// Expands a comma-separated page list into one entry per page, all sharing the same rectangle:
    /// page "1,3" with rectangle "10,10,250,100" gives two entries, for pages 1 and 3.
    /// Convert.ToInt32 accepts spaces around a number but throws FormatException on an empty or
    /// non-numeric part, so "" or "1,,3" fails. There is no parameterless constructor.
    /// </summary>
    public CalculateHashSignOption(string rectangle, string page)
    {
        var listPage = page.Split(",");
        signatures = [];
        foreach (var p in listPage)
        {
            signatures.Add(new CalculateHashSignOptionPage()
            {
                page = Convert.ToInt32(p),
                rectangle = rectangle
            });
        }
    }
}
public class CalculateHashSignOptionPage
{
    public string? rectangle { get; set; }
    public int page { get; set; } = 1;
}

public class CalculateHashResponseModel
{
    public int? responseCode { get; set; }
    public string? message { get; set; }
    public string? tranId { get; set; }
    public List<CalculateHashHashRespsResponseModel>? hashResps { get; set; }
}
public class CalculateHashHashRespsResponseModel
{
    public string? type { get; set; }
    public string? code { get; set; }
    public string? error { get; set; }
    public string? hash { get; set; }
    public string? fileID { get; set; }
}


public class SignExternalModel
{
    public string? tranId { get; set; }
    public string? sp_id { get; set; }
    public string? sp_password { get; set; }
    public List<SignExternalSignatureModel>? signatures { get; set; }
}
public class SignExternalSignatureModel
{
    public string? fileID { get; set; }
    public string? signature { get; set; }
}

public class SignExternalResponseModel
{
    /// <summary>
    /// status_code is a non-nullable int, so a reply without that key reads as 0.
    /// </summary>
    public int status_code { get; set; }
    public string? message { get; set; }
    public List<SignExternalSignRespsResponseModel>? signResps { get; set; }    
}
