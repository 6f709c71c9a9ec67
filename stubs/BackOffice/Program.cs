// Stand-in for the BackOffice sign-in service, not the service itself. It knows the one account it was
// started with (--Email a@b.c --Password secret) and answers the Swagger sign-in's ValidateLoginToApp call:
// {"isAllowd": true} only for that email with the SHA-256 hex of "email;password", else {"isAllowd": false}.
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);

var email = app.Configuration["Email"]!.Trim().ToLowerInvariant();
var passwordHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email + ";" + app.Configuration["Password"])));

app.MapPost("/webapi/api/BackOffice/ValidateLoginToApp", (SignIn request) =>
	new { isAllowd = request.Email == email && request.Password == passwordHash });

app.Run();

record SignIn(string? Email, string? Password);
