using System.Security.Cryptography;
using System.Text;

namespace Proline.CommonUtils.Misc.Crypto;

public static class CryptoUtils
{
	/// <summary>SHA-256 of the UTF-8 text as lowercase hex.</summary>
	public static async Task<string> GetSha256HashAsync(string text)
	{
		using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
		return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
	}
}
