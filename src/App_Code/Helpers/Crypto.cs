using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using LayoutIndicator.Forms;
using LayoutIndicator.Properties;

namespace LayoutIndicator.App_Code.Helpers
{
    /// <summary>
    /// Registration codes and signed licences.
    /// </summary>
    public static class Crypto
    {
        static readonly Action<string> log = text => MainForm.Log(text, nameof(Crypto));

        /// <summary>
        /// A licence allows this release when its updates run until this date or later.
        /// </summary>
        public static readonly DateTime ReleaseDate = new DateTime(2026, 11, 21);

        const string LicensePrefix = "LI2";

        /// <summary>
        /// The product's public licence key (RSA, XML form) is not part of this source. This
        /// placeholder stands in its place; it is no key, so no signature verifies and no licence
        /// is accepted.
        /// </summary>
        static readonly string LicensePublicKeyXml = "LICENSE_PUBLIC_KEY_PLACEHOLDER";

        public class License
        {
            public string Email;
            public string Product;
            public int LicenseVersion;
            public DateTime PurchaseDate;
            public DateTime UpdatesUntil;
            public string PayloadJson;
        }

        public class LicenseValidationResult
        {
            public bool IsSignatureValid;
            public bool IsValidForRelease;
            public License License;
            public string Error;
        }

        /// <summary>
        /// The product's registration secret is not part of this source either. While this
        /// placeholder stands in its place, no mail has a registration code.
        /// </summary>
        const string RegistrationSecretPlaceholder = "REGISTRATION_SECRET_PLACEHOLDER";
        static readonly string RegistrationSecret = RegistrationSecretPlaceholder;

        /// <summary>
        /// The registration code of a mail: the first 10 bytes of a SHA-256 over the registration
        /// secret and the trimmed, lower-case mail, as five groups of four hexadecimal digits;
        /// empty while the secret is the placeholder.
        /// </summary>
        public static string makeRegistrationCodeByMail(string mail)
        {
            if (RegistrationSecret == RegistrationSecretPlaceholder)
                return "";
            string normalized = (mail ?? "").Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(RegistrationSecret + "/" + normalized));
                var code = new StringBuilder();
                for (int i = 0; i < 10; i++)
                {
                    if (i > 0 && i % 2 == 0)
                        code.Append('-');
                    code.Append(hash[i].ToString("X2"));
                }
                return code.ToString();
            }
        }

        /// <summary>
        /// Registers the program to the mail when the code is that mail's code; a wrong code
        /// changes nothing, and an empty expected code matches no code.
        /// </summary>
        public static bool registerApplication(string mail, string code)
        {
            string expected = makeRegistrationCodeByMail(mail);
            if (string.IsNullOrWhiteSpace(mail) || code == null || expected.Length == 0 ||
                !string.Equals(expected, code.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                log("Код регистрации не подходит");
                return false;
            }

            Settings.Default.isRegister = true;
            Settings.Default.ownerMail = mail.Trim();
            Settings.Default.Save();
            log("Программа зарегистрирована");
            return true;
        }

        /// <summary>
        /// Reads a licence "LI2.&lt;payload&gt;.&lt;signature&gt;": both parts base64url, the payload a JSON
        /// object. The signature is checked on its own, so a readable licence with a bad signature
        /// still shows its contents.
        /// </summary>
        public static LicenseValidationResult ValidateLicense(string licenseText)
        {
            var result = new LicenseValidationResult();
            string[] parts = (licenseText ?? "").Trim().Split('.');
            if (parts.Length != 3 || parts[0] != LicensePrefix)
            {
                result.Error = $"Неверный формат лицензии: ожидается {LicensePrefix}.<данные>.<подпись>";
                return result;
            }

            byte[] payload = FromBase64Url(parts[1]);
            byte[] signature = FromBase64Url(parts[2]);
            result.IsSignatureValid = payload != null && signature != null && VerifySignature(payload, signature);

            if (payload == null)
            {
                result.Error = "Данные лицензии не в base64url";
                return result;
            }

            try
            {
                string json = Encoding.UTF8.GetString(payload);
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    JsonElement root = document.RootElement;
                    result.License = new License
                    {
                        Email = root.GetProperty("email").GetString(),
                        Product = root.GetProperty("product").GetString(),
                        LicenseVersion = root.GetProperty("licenseVersion").GetInt32(),
                        PurchaseDate = root.GetProperty("purchaseDate").GetDateTime(),
                        UpdatesUntil = root.GetProperty("updatesUntil").GetDateTime(),
                        PayloadJson = json
                    };
                }
            }
            catch (Exception e)
            {
                result.Error = "Данные лицензии не читаются: " + e.Message;
                return result;
            }

            if (!result.IsSignatureValid)
                result.Error = "Подпись лицензии не подтверждена";
            result.IsValidForRelease = result.IsSignatureValid && result.License.UpdatesUntil >= ReleaseDate;
            return result;
        }

        static bool VerifySignature(byte[] payload, byte[] signature)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(LicensePublicKeyXml);
                    return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e)
            {
                log("Подпись лицензии не проверить: " + e.Message);
                return false;
            }
        }

        static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
