// Part of the BackOffice stand-in, not the service: the self-signed certificate it serves for the BackOffice
// host names, and a proxy that answers CONNECT and pipes the tunnel to the stand-in's https port, so the
// library's https sign-in call reaches this machine through a proxy setting. The tests link this file.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static class TlsTunnel
{
	public static X509Certificate2 CreateCertificate()
	{
		using var key = RSA.Create(2048);
		var request = new CertificateRequest("CN=BackOffice stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		var names = new SubjectAlternativeNameBuilder();
		foreach (var host in new[] { "backoffice.example", "backoffice-demo.example", "backoffice-qa.example", "backoffice-sandbox.example" })
		{
			names.AddDnsName(host);
		}
		request.CertificateExtensions.Add(names.Build());
		return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
	}

	// Serves CONNECT on the started listener; every tunnel, whatever host it names, goes to 127.0.0.1:httpsPort.
	public static async Task Run(TcpListener proxy, int httpsPort)
	{
		while (true)
		{
			var client = await proxy.AcceptTcpClientAsync();
			_ = Task.Run(async () =>
			{
				using (client)
				using (var server = new TcpClient())
				{
					var stream = client.GetStream();
					var head = new byte[8192];
					var length = 0;
					while (!Encoding.ASCII.GetString(head, 0, length).Contains("\r\n\r\n"))
					{
						var read = await stream.ReadAsync(head.AsMemory(length));
						if (read == 0) return;
						length += read;
					}
					await server.ConnectAsync(IPAddress.Loopback, httpsPort);
					await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
					await Task.WhenAny(stream.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(stream));
				}
			});
		}
	}
}
