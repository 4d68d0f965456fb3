// Does the host's part and no more: configuration, the memory cache, RegisterVNPTCAComponents,
// then one sign request polled until the user answers.
using GALREVAN.Framework.Cache;
using GALREVAN.SignProvider.VNPTCA;
using GALREVAN.SignService.Business;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Only the uid and the file are required; the optional arguments are read by position through Arg,
// so giving a rectangle also means giving certSubject and signatureText before it.
if (args.Length < 2)
{
    Console.WriteLine("usage: Example <uid> <file> [certSubject] [signatureText] [rectangle] [page]");
    return 1;
}
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var services = new ServiceCollection().AddMemoryCache().AddSingleton<ICacheService, MemoryCacheService>();
services.RegisterVNPTCAComponents(configuration);
var signService = services.BuildServiceProvider().GetRequiredService<ISignService>();

// Gives args[i] when that many arguments exist and the fallback otherwise; with four arguments,
// Arg(5, "1") returns "1", so signing goes to page 1.
string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
// The ?? [] turns a null certificate list into an empty loop, where a foreach over null would
// throw.
foreach (var cert in await signService.GetAccountCert(args[0]) ?? [])
{
    Console.WriteLine($"Certificate: {cert.cert_subject} (serial {cert.serial_number})");
}
var path = Path.GetFullPath(args[1]);
// certSubject and signatureText default to empty strings and customImage is always empty;
// int.Parse throws FormatException if the sixth argument is not a whole number.
var status = await signService.Sign(args[0], File.ReadAllBytes(path), Path.GetFileName(path), Arg(2, ""), Arg(3, ""), "", Arg(4, "10,10,250,100"), int.Parse(Arg(5, "1")));
var deadline = DateTime.Now.AddMinutes(2);
// Code 400 with a transaction id counts as still waiting; polling every two seconds stops at any
// other code, at a missing id, or after about two minutes, and then the last status is printed as
// it stands.
while (status.Code == 400 && status.TransactionId != null && DateTime.Now < deadline)
{
    Console.WriteLine($"{status.Code} {status.Message} (transaction {status.TransactionId})");
    await Task.Delay(2000);
    status = await signService.GetSignStatus(status.TransactionId);
}
Console.WriteLine($"{status.Code} {status.Message}");
if (status.Code == 200)
{
    // The output goes next to the input with a signed- prefix, so /tmp/a.pdf becomes
    // /tmp/signed-a.pdf; the ! relies on Content being set whenever Code is 200.
    var output = Path.Combine(Path.GetDirectoryName(path)!, "signed-" + Path.GetFileName(path));
    File.WriteAllBytes(output, status.Content!);
    Console.WriteLine("Written " + output);
}
// The exit code is 0 only for a final 200; rejection, timeout, any other code and bad usage all
// give 1.
return status.Code == 200 ? 0 : 1;
