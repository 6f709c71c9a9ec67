using System.Security.Cryptography;
using System.Text;

namespace Proline.CommonUtils.Misc;

public static class EncryptionUtils
{
	private const string DefaultKey = "Proline.CommonUtils.Misc.EncryptionUtils";

	/// <summary>
	/// AES-256-CBC encryption of the UTF-8 text with a key derived (SHA-256) from the given key,
	/// or from the default key when it is null. Returns Base64 of the random IV followed by the cipher text.
	/// </summary>
	public static string Encrypt(string plainText, string? key)
	{
		using var aes = Aes.Create();
		aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? DefaultKey));
		var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
		return Convert.ToBase64String([.. aes.IV, .. cipher]);
	}
}
