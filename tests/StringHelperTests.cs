/*
 * Checks the StringHelper extensions: JSON serialization and parsing, code page conversion,
 * password masking in JSON text, and validation of HMAC-signed requests. Two tests change shared
 * state, Global.Instance.CodePage and the secret file under the user path, and restore both in
 * finally blocks. This keeps later tests from seeing altered values.
 */
using System.Collections.Generic;
using System.IO;
using Nancy;
using WDDiscoveryService;
using WDDiscoveryService.Helpers;
using Xunit;

namespace Tests
{
    public class StringHelperTests
    {
        private const string Secret = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void JsonRoundTripsAndBadJsonGivesDefault()
        {
            // Global serializes to just its CodePage property.
            Assert.Equal("{\"CodePage\":" + Global.Instance.CodePage + "}", Global.Instance.ToJson());
            Assert.Equal("b", "{\"a\":\"b\"}".DeserializeJson<Dictionary<string, string>>()["a"]);
            // Malformed JSON gives the type's default, null here, instead of throwing.
            Assert.Null("{not json".DeserializeJson<Dictionary<string, string>>());
        }

        [Fact]
        public void CodePageRoundTrip()
        {
            int codePage = Global.Instance.CodePage;
            Global.Instance.CodePage = 1252;
            try
            {
                // With code page 1252, the two UTF-8 bytes of "é" read back as "Ã©", and the
                // reverse call undoes that.
                Assert.Equal("CafÃ©", "Café".FromUtfToDefaultCodePage());
                Assert.Equal("Café", "CafÃ©".FromDefaultCodePageToUtf());
                // A value that is not a string comes back unchanged.
                Assert.Equal(5, 5.FromUtfToDefaultCodePage());
            }
            finally
            {
                Global.Instance.CodePage = codePage;
            }
        }

        [Fact]
        public void ObfuscateMasksPasswordsInPlainAndEscapedJson()
        {
            // Each password-like field's value becomes "***" and its separator becomes ": ",
            // whatever spacing it had; other fields are untouched.
            Assert.Equal("{\"user\":\"bob\",\"password\": \"***\",\"newPassword\": \"***\"}",
                "{\"user\":\"bob\",\"password\":\"a\",\"newPassword\" : \"b\"}".Obfuscate());
            // The same masking works when the JSON's quotes are backslash-escaped.
            Assert.Equal("{\\\"confirmPassword\\\": \\\"***\\\",\\\"oldPassword\\\": \\\"***\\\"}",
                "{\\\"confirmPassword\\\":\\\"a\\\",\\\"oldPassword\\\":\\\"b\\\"}".Obfuscate());
        }

        [Fact]
        public void OnlyRequestsSignedWithTheSecretAreValid()
        {
            string file = Path.Combine(StringHelper.GetUserPath(), ".wdc", "system-data.json");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Validation reads the secret from this file, so any existing copy is saved above and
            // restored in finally.
            File.WriteAllText(file, "{\"secret\":\"" + Secret + "\"}");
            try
            {
                string body = "{\"Name\":\"Device\"}";
                // A valid Authentication value is "DALMEVIA:" plus the HMAC-SHA256 of the nonce
                // followed by the lowercased body, keyed by the secret.
                string hash = StringHelper.HmacSha256Digest("n1" + body.ToLower(), Secret);
                RequestHeaders signed = Headers("n1", "DALMEVIA:" + hash);

                Assert.Equal("DALMEVIA:" + hash, StringHelper.GetHeader(signed)["Authentication"]);
                Assert.True(StringHelper.IsValidRequest(signed, body));
                // Even one added trailing space changes the digest, so the request fails.
                Assert.False(StringHelper.IsValidRequest(signed, body + " "));
                Assert.False(StringHelper.IsValidRequest(Headers("n1", "DALMEVIX:" + hash), body));

                File.Delete(file);
                // Once the secret file is gone, even a correctly signed request is rejected.
                Assert.False(StringHelper.IsValidRequest(signed, body));
            }
            finally
            {
                if (saved == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, saved);
                }
            }
        }

        private static RequestHeaders Headers(string nonce, string authentication)
        {
            return new RequestHeaders(new Dictionary<string, IEnumerable<string>>
            {
                { "Nonce", new[] { nonce } },
                { "Authentication", new[] { authentication } }
            });
        }
    }
}
