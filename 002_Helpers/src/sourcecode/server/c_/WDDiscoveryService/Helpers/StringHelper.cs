/*
 * Extension helpers for JSON round-tripping, code-page re-encoding and masking password values in
 * JSON text, plus HMAC-SHA256 checks on incoming Nancy requests. IsValidRequest drives the
 * signature path: it loads a shared secret from the user profile with GetSecretID, flattens the
 * request headers with GetHeader, recomputes the digest with HmacSha256Digest and compares it with
 * FixedTimeEquals. The conversion helpers catch their own exceptions and fall back to an empty
 * string, the default value or the unchanged input.
 */
using Nancy;
using NLog;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WDDiscoveryService.Helpers
{
    public static class StringHelper
    {
        #region [Fields]
        const short SECRET_LENGTH = 32;
        const short SIGNATURE_LEN = 8;
        /// <summary>
        /// Authentication header layout: the first SIGNATURE_LEN (8) characters must equal
        /// SIGNATURE_ID_CHECK, the character at index 8 is never examined, and the hex digest
        /// starts at index 9.
        /// </summary>
        const short HASH_START_INDEX = 9;
        const string AUTHENTICATION_KEY = "Authentication";
        const string NONCE_KEY = "Nonce";
        const string SIGNATURE_ID_CHECK = "DALMEVIA";
        const string SECRET_KEY = "secret";
        const string SYSTEM_DATA_FILENAME = "system-data.json";
        const string SECRET_FOLDER = ".wdc";

        #endregion
        #region [Json]

        /// <summary>
        /// Returns an empty string instead of throwing when serialization fails, so callers cannot
        /// tell a failure from an object that serialized to nothing.
        /// </summary>
        public static string ToJson(this object obj)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
                return serializer.Serialize(obj);
            }
            catch
            {
                return string.Empty;
            }
            
        }

        /// <summary>
        /// Any deserialization failure yields default(T), which is null for reference types.
        /// </summary>
        public static T DeserializeJson<T>(this string json)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Deserialize<T>(json);
            }
            catch
            {
                return default(T);
            }
        }

        #endregion
        #region [Codepage]

        /// <summary>
        /// Takes the UTF-8 bytes of a string and decodes them with the configured code page.
        /// Non-string objects, and strings whose conversion throws, are returned unchanged.
        /// </summary>
        public static object FromUtfToDefaultCodePage(this  object  obj)
        {
            if (obj is string)
            {
                try
                {
                    return Encoding.GetEncoding(Global.Instance.CodePage).GetString(Encoding.UTF8.GetBytes(obj as string));
                }
                catch
                {
                    return obj;
                }
            }

            return obj;
        }

        /// <summary>
        /// The inverse of FromUtfToDefaultCodePage: it encodes with the configured code page and
        /// decodes the bytes as UTF-8.
        /// </summary>
        public static object FromDefaultCodePageToUtf(this  object  obj)
        {
            if (obj is string)
            {
                try
                {
                    Encoding encodingObj = Encoding.GetEncoding(Global.Instance.CodePage);
                    return Encoding.UTF8.GetString(encodingObj.GetBytes(obj as string));
                }
                catch
                {
                    return obj;
                }
            }

            return obj;
        }

        #endregion
        #region [Obfuscate]

        public static string Obfuscate(this string text)
        {
            try
            {
                string ret = text;
                if (ret.Contains("password"))
                {
                    ret = ObfuscateField(ret, "password");
                }

                if (ret.Contains("confirmPassword"))
                {
                    ret = ObfuscateField(ret, "confirmPassword");
                }

                if (ret.Contains("newPassword"))
                {
                    ret = ObfuscateField(ret, "newPassword");
                }

                if (ret.Contains("oldPassword"))
                {
                    ret = ObfuscateField(ret, "oldPassword");
                }

                return ret;
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// Masks a field in two passes. The first handles JSON nested inside a string, where the
        /// quotes are backslash-escaped. The second handles plain "field": "value" pairs.
        /// </summary>
        static string ObfuscateField(this string text, string field)
        {
            try
            {
                string replacement = "\"" + field + "\\\": \\\"***\\\"";
                string replacement2 = "\"" + field + "\": \"***\"";

                // The lazy (.*?) stops at the first closing quote. An escaped quote inside the
                // value therefore ends the match early.
                Regex rgx = new Regex("\"" + field + "\\\\\"\\s*:\\s*\\\\\"(.*?)\\\\\"", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                Regex rgx2 = new Regex("\"" + field + "\"\\s*:\\s*\"(.*?)\"", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                return rgx2.Replace(rgx.Replace(text, replacement), replacement2);
            }
            catch
            {
                return text;
            }
        }

        #endregion
        #region [HMAC Signature]

        /// <summary>
        /// ASCIIEncoding turns each non-ASCII character of the secret or message into '?' before
        /// hashing.
        /// </summary>
        public static string HmacSha256Digest(string message, string secret)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] keyByte = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(message);
            HMACSHA256 cryptographer = new HMACSHA256(keyByte);

            // Lowercase hex without dashes, which gives 64 characters for the 32-byte SHA-256
            // output.
            return BitConverter.ToString(cryptographer.ComputeHash(messageBytes)).Replace("-", "").ToLower();
            
        }

        public static string GetUserPath()
        {
           return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>
        /// Returns "" when the file does not exist, and IsValidRequest then rejects every request.
        /// </summary>
        public static string GetSecretID()
        {
            // Resolves to <user profile>\.wdc\system-data.json. The file must be a flat JSON
            // object of string values with a "secret" entry.
            string systemDataFilePath = GetUserPath() + $"\\{SECRET_FOLDER}\\{SYSTEM_DATA_FILENAME}";
            string secret = "";
            if (File.Exists(systemDataFilePath))
            {
                using (StreamReader r = new StreamReader(systemDataFilePath))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    var dict = serializer.Deserialize<Dictionary<string,string>>(r.ReadToEnd());
                    secret = dict[SECRET_KEY];
                }
            }
            return secret;
        }

        public static Dictionary<string, string> GetHeader(Nancy.RequestHeaders requestHeader)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, string> headerDictionary = new Dictionary<string, string>();
            // Round-trips the headers through JSON so that each entry can be read as a dynamic
            // Key/Value pair, where Value is an array.
            dynamic result = serializer.DeserializeObject(requestHeader.ToJson());

            foreach (var r in result)
            {
                try
                {
                    // Keeps only the first value of each header. Entries that throw, such as those
                    // with an empty value array or a repeated key, are silently skipped.
                    object val = r["Value"][0];
                    headerDictionary.Add(r["Key"],val.ToString());
                }
                catch (Exception)
                {

                }
            }

            return headerDictionary;
            
        }

        /// <summary>
        /// The secret must be exactly 32 characters long. The header must also carry both
        /// Authentication and Nonce with the expected marker.
        /// </summary>
        public static bool IsValidRequest(Nancy.RequestHeaders req, string body)
        {
            bool IsValid = false;
            // The body is lowercased before hashing, so the signer must also compute the digest
            // over the lowercased body.
            body = body.ToLower();
            string secret = GetSecretID();
            if (!String.IsNullOrEmpty(secret) && secret.Length == SECRET_LENGTH)
            {
                Dictionary<string, string> headerDictionary = GetHeader(req);
                string Authentication;
                string Nonce;
                headerDictionary.TryGetValue(AUTHENTICATION_KEY, out Authentication);
                headerDictionary.TryGetValue(NONCE_KEY, out Nonce);

                if (!String.IsNullOrEmpty(Authentication) && !String.IsNullOrEmpty(Nonce) && Authentication.Length >= HASH_START_INDEX && (Authentication.Substring(0, SIGNATURE_LEN) == SIGNATURE_ID_CHECK))
                {
                    // The signed message is the nonce followed directly by the body, with no
                    // separator.
                    string hash = HmacSha256Digest(Nonce + body, secret);
                    if (!String.IsNullOrEmpty(hash))
                    {
                        // The header digest is compared exactly, so it must be lowercase hex to
                        // match.
                        if (FixedTimeEquals(hash, Authentication.Substring(HASH_START_INDEX)))
                        {
                            IsValid = true;
                        }
                    }
                }

            }

            return IsValid;
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            // A length mismatch sets diff up front, and the loop still runs over the shorter
            // string. For example, "ab" against "abc" gives 2^3 = 1, so the result is false.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }

        #endregion
    }
}
