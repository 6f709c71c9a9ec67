/*
 * Creates and checks stateless session values of the form email|expiry|signature. The signature is
 * uppercase hex HMAC-SHA256 over "email|expiry", keyed with at least 32 bytes. Create and
 * TryValidate share Sign, so a value validates only under the same key and before its expiry
 * second.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalreTix.BaseWebApi.Middlewares
{
    /// <summary>
    /// Self-contained signed cookie for the Swagger gate: "email|expiryUnix|hmacSha256Hex".
    /// Stateless; validity depends only on the key and the expiry.
    /// </summary>
    internal static class SwaggerSessionCookie
    {
        public const string Name = ".t360.swagger";
        public const string KeyVariable = "SWAGGER_SESSION_KEY";

        public static readonly TimeSpan Lifetime = TimeSpan.FromHours(8);
        /// <summary>
        /// 32 bytes is 44 base64 characters with padding; shorter keys make ParseKey return null.
        /// </summary>
        private const int MinKeyBytes = 32;

        /// <summary>Parses the injected base64 key; null when missing, malformed or too short.</summary>
        public static byte[] ParseKey(string base64Key)
        {
            if (string.IsNullOrWhiteSpace(base64Key))
            {
                return null;
            }

            try
            {
                var key = Convert.FromBase64String(base64Key.Trim());
                return key.Length >= MinKeyBytes ? key : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static string Create(byte[] key, string email, DateTimeOffset expires)
        {
            var payload = email + "|" + expires.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return payload + "|" + Sign(key, payload);
        }

        public static bool TryValidate(byte[] key, string value, DateTimeOffset now, out string email)
        {
            email = "";
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var signatureSeparator = value.LastIndexOf('|');
            if (signatureSeparator <= 0)
            {
                return false;
            }

            var expirySeparator = value.LastIndexOf('|', signatureSeparator - 1);
            if (expirySeparator <= 0)
            {
                return false;
            }

            var payload = value.Substring(0, signatureSeparator);
            var expected = Encoding.ASCII.GetBytes(Sign(key, payload));
            var actual = Encoding.ASCII.GetBytes(value.Substring(signatureSeparator + 1));
            // FixedTimeEquals returns false when the lengths differ. Because Sign emits uppercase
            // hex, a lowercase signature also fails.
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                return false;
            }

            var expiry = value.Substring(expirySeparator + 1, signatureSeparator - expirySeparator - 1);
            // NumberStyles.None accepts digits only, so signs, spaces or decimal points fail.
            if (!long.TryParse(expiry, NumberStyles.None, CultureInfo.InvariantCulture, out var expires))
            {
                return false;
            }

            // The expiry is exclusive: with expiry 100, a now of 99 passes and a now of 100 fails.
            if (now.ToUnixTimeSeconds() >= expires)
            {
                return false;
            }

            email = value.Substring(0, expirySeparator);
            return true;
        }

        private static string Sign(byte[] key, string payload)
        {
            return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));
        }
    }
}
