using System.Security.Cryptography;
using System.Text;

namespace Proline.CommonUtils.Misc.Crypto;

public static class CryptoUtils
{
	/// <summary>SHA-256 of the UTF-8 text as lowercase hex.</summary>
	public static Task<string> GetSha256HashAsync(string text) =>
		Task.FromResult(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))));
}
