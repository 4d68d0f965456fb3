// Stand-in for the remote signing service at BaseUrl, not the real service. It makes a key and a
// self-signed certificate for each configured subject at start, keeps pending transactions in
// memory and takes the user's answer (which the real service gets from the user's phone) as
// POST /confirm/{id} or POST /reject/{id}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

RemoteSigningApp.Create(args).Run();

public static class RemoteSigningApp
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var clientId = app.Configuration["ClientId"];
        var clientSecret = app.Configuration["ClientSecret"];
        var users = app.Configuration.GetSection("Users").GetChildren().ToDictionary(
            user => user["Id"]!,
            user => user.GetSection("Subjects").Get<string[]>()!.Select(MakeCertificate).ToList());
        var transactions = new ConcurrentDictionary<string, Transaction>();
        List<X509Certificate2> CertificatesOf(string? uid) => users.GetValueOrDefault(uid ?? "") ?? [];
        bool Allowed(Request request) => request.sp_id == clientId && request.sp_password == clientSecret;

        app.MapPost("/sca/sp769/v1/credentials/get_certificate", (Request request) => !Allowed(request)
            ? Results.Unauthorized()
            : Results.Ok(new
            {
                data = new
                {
                    user_certificates = CertificatesOf(request.user_id).Select(cert => new
                    {
                        serial_number = cert.SerialNumber,
                        cert_subject = cert.Subject,
                        cert_data = Convert.ToBase64String(cert.RawData),
                    })
                }
            }));

        app.MapPost("/sca/sp769/v1/signatures/sign", (Request request) =>
        {
            if (!Allowed(request)) return Results.Unauthorized();
            var cert = CertificatesOf(request.user_id).FirstOrDefault(c => c.SerialNumber == request.serial_number);
            if (cert == null) return Results.BadRequest(new { message = "Certificate not found" });
            var id = Guid.NewGuid().ToString("N");
            transactions[id] = new Transaction(cert, (request.sign_files ?? []).Select(f => f.data_to_be_signed ?? "").ToList());
            return Results.Ok(new { data = new { transaction_id = id } });
        });

        app.MapPost("/sca/sp769/v1/signatures/sign/{id}/status", (string id) =>
        {
            if (!transactions.TryGetValue(id, out var transaction)) return Results.Ok(new { message = "EXPIRED" });
            return transaction.Approved switch
            {
                null => Results.Ok(new { message = "PENDING" }),
                false => Results.Ok(new { message = "REJECTED" }),
                true => Results.Ok(new
                {
                    message = "SUCCESS",
                    data = new
                    {
                        transaction_id = id,
                        signatures = transaction.Hashes.Select(hash => new { signature_value = SignHash(transaction.Certificate, hash) }),
                    }
                }),
            };
        });

        app.MapPost("/confirm/{id}", (string id) => Answer(transactions, id, true));
        app.MapPost("/reject/{id}", (string id) => Answer(transactions, id, false));
        return app;
    }

    private static IResult Answer(ConcurrentDictionary<string, Transaction> transactions, string id, bool approved)
    {
        if (!transactions.TryGetValue(id, out var transaction)) return Results.NotFound();
        transaction.Approved = approved;
        return Results.Ok();
    }

    private static X509Certificate2 MakeCertificate(string subject)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>Signs the hex of a hash, PKCS#1 v1.5, with the digest told by its length.</summary>
    private static string SignHash(X509Certificate2 certificate, string hex)
    {
        var hash = Convert.FromHexString(hex);
        var algorithm = hash.Length switch
        {
            20 => HashAlgorithmName.SHA1,
            32 => HashAlgorithmName.SHA256,
            48 => HashAlgorithmName.SHA384,
            _ => HashAlgorithmName.SHA512,
        };
        using var key = certificate.GetRSAPrivateKey()!;
        return Convert.ToBase64String(key.SignHash(hash, algorithm, RSASignaturePadding.Pkcs1));
    }

    private sealed class Transaction(X509Certificate2 certificate, List<string> hashes)
    {
        public X509Certificate2 Certificate { get; } = certificate;
        public List<string> Hashes { get; } = hashes;
        public bool? Approved { get; set; }
    }

    public record SignFile(string? data_to_be_signed);
    public record Request(string? sp_id, string? sp_password, string? user_id, string? serial_number, List<SignFile>? sign_files);
}
