// Stand-in for the BackOffice sign-in service, not the service itself. It knows the one account it was
// started with (--Email a@b.c --Password secret) and answers the Swagger sign-in's ValidateLoginToApp call:
// {"isAllowd": true} only for that email with the SHA-256 hex of "email;password", else {"isAllowd": false}.
// It is reached over https through the proxy on --Port; --CertFile receives the certificate to trust.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var certificate = TlsTunnel.CreateCertificate();
File.WriteAllText(builder.Configuration["CertFile"]!, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var email = app.Configuration["Email"]!.Trim().ToLowerInvariant();
var passwordHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email + ";" + app.Configuration["Password"])));

app.MapPost("/webapi/api/BackOffice/ValidateLoginToApp", (SignIn request) =>
	new { isAllowd = request.Email == email && request.Password == passwordHash });

await app.StartAsync();
var proxy = new TcpListener(IPAddress.Loopback, int.Parse(app.Configuration["Port"]!));
proxy.Start();
await TlsTunnel.Run(proxy, new Uri(app.Urls.First()).Port);

record SignIn(string? Email, string? Password);
