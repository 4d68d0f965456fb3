using System.Security.Cryptography.X509Certificates;
using GALREVAN.Framework.Cache;
using GALREVAN.SignProvider.VNPTCA;
using GALREVAN.SignService.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>
/// The remote signing stand-in on a free loopback port, and the provider joined as a host joins it.
/// </summary>
public sealed class SigningHost : IAsyncLifetime
{
    public const string User = "user1";
    private WebApplication _remote = null!;
    public ISignService Service { get; private set; } = null!;
    public string Url => _remote.Urls.First();

    public async Task InitializeAsync()
    {
        _remote = RemoteSigningApp.Create(["--urls", "http://127.0.0.1:0"]);
        await _remote.StartAsync();
        Service = CreateService(Url);
    }

    /// <summary>The provider as a host joins it, in a process of its own, against baseUrl.</summary>
    public ISignService CreateService(string baseUrl)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SignSettings:BaseUrl"] = baseUrl,
            ["SignSettings:ClientId"] = _remote.Configuration["ClientId"],
            ["SignSettings:ClientSecret"] = _remote.Configuration["ClientSecret"],
            ["SignServiceSettings:Provider"] = "VNPTCA",
        }).Build();
        var services = new ServiceCollection().AddMemoryCache().AddSingleton<ICacheService, MemoryCacheService>();
        services.RegisterVNPTCAComponents(configuration);
        return services.BuildServiceProvider().GetRequiredService<ISignService>();
    }

    public async Task DisposeAsync() => await _remote.DisposeAsync();

    /// <summary>The user's answer: "confirm" or "reject".</summary>
    public async Task Answer(string answer, string transactionId)
    {
        using var client = new HttpClient();
        (await client.PostAsync($"{Url}/{answer}/{transactionId}", null)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Signs with the user's second certificate: pending first, then confirmed and signed.
    /// </summary>
    public async Task<(SignStatus Result, X509Certificate2 Certificate)> SignConfirmed(string fileName, byte[] content, string signatureText = "", int page = 1)
    {
        var cert = (await Service.GetAccountCert(User))![1];
        var pending = await Service.Sign(User, content, fileName, cert.cert_subject!, signatureText, "", "10,10,250,100", page);
        Assert.Equal((400, "PENDING"), (pending.Code, pending.Message));
        await Answer("confirm", pending.TransactionId!);
        var result = await Service.GetSignStatus(pending.TransactionId!);
        Assert.Equal((200, "Ký thành công!", "application/octet-stream"), (result.Code, result.Message, result.ContentType));
        return (result, X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert.cert_data!)));
    }
}
