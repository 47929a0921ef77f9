using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ELTENOR.Shared.Helpers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELTENOR.Tests
{
    /// <summary>
    /// api/v1 through the HTTP pipeline of the real Startup, against the stand-in central server.
    /// </summary>
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps each test's folders apart from those of every other test.
        /// </summary>
        private readonly string _folders = Path.Combine(Path.GetTempPath(), "eltenor-api-" + Guid.NewGuid().ToString("N"));
        private readonly IHost _host;
        private readonly HttpClient _client;

        public ApiTests()
        {
            var settings = TestEnvironment.FolderSettings(_folders);
            // The stored key is the one the header below sends, so every Send is authorised.
            settings["ApiKey"] = "test-api-key";
            _host = TestEnvironment.StartWeb(TestEnvironment.SeededDatabase(settings));
            _client = _host.GetTestClient();
            _client.DefaultRequestHeaders.Add("X-API-USER", "test-api-key");
        }

        /// <summary>
        /// Prefixes the API path and sends the body, when given, as UTF-8 JSON. Blocking on Result
        /// keeps the tests synchronous.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, "/api/v1/" + url);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return _client.SendAsync(request).Result;
        }

        private static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void RequestWithoutTheKeyIsRefusedAndRunsNothing()
        {
            // A second client from the same host, without the default key header.
            var anonymous = _host.GetTestClient();
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.PostAsync("/api/v1/liteaccount", new StringContent("{\"EmailAddress\":\"a@example.test\"}", Encoding.UTF8, "application/json")).Result.StatusCode);
            anonymous.DefaultRequestHeaders.Add("X-API-USER", "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("/api/v1/liteaccount").Result.StatusCode);
            // An empty list, read with the valid key, shows the refused POST created no account.
            Assert.Equal("[]", Text(Send(HttpMethod.Get, "liteaccount")));
        }

        [Fact]
        public void AddressBookAddsFromTheCentralServerSearchesAndDeletes()
        {
            var partner = TestEnvironment.PartnerEndpoint;
            StandIn.PublishProfile(partner, "Searchable Partner");

            // A non-GUID identifier is refused with a text reply.
            Assert.Equal("Invalid Profile Identifier", Text(Send(HttpMethod.Post, "addressbook/add?profileIdentifier=not-a-guid")));
            // A well-formed GUID the central server does not know gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "addressbook/add?profileIdentifier=" + Guid.NewGuid()).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Post, "addressbook/add?profileIdentifier=" + partner).StatusCode);
            // Adding the same partner again is refused with a text reply.
            Assert.Equal("Profile already in local address book", Text(Send(HttpMethod.Post, "addressbook/add?profileIdentifier=" + partner)));

            var book = JArray.Parse(Text(Send(HttpMethod.Get, "addressbook")));
            Assert.Equal(partner, (string)book.Single()["identifier"]);
            // The partner is listed under "Searchable Partner Trading", the name its pickup folder
            // uses below.
            Assert.Equal("Searchable Partner Trading", (string)JArray.Parse(Text(Send(HttpMethod.Get, "addressbook/search?searchTerm=partner"))).Single()["name"]);
            // With globalSearch=true the search also finds the partner published to the central
            // server.
            Assert.Contains(JArray.Parse(Text(Send(HttpMethod.Get, "addressbook/search?globalSearch=true&searchTerm=searchable"))), m => (string)m["identifier"] == partner);
            Assert.Equal("true", Text(Send(HttpMethod.Get, "addressbook/" + partner + "/isonline")));
            Assert.Equal("Profile not in local address book", Text(Send(HttpMethod.Get, "addressbook/" + Guid.NewGuid() + "/isonline")));

            // A waiting file keeps the profile
            var folder = Path.Combine(_folders, "pickup", "Searchable Partner Trading");
            // A file in the partner's pickup folder makes the API refuse the delete.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "waiting.txt"), "waiting");
            // The reply is compared character for character with the API's text.
            Assert.Equal("Profile has files waiting to be sent. Clear these files any try again.", Text(Send(HttpMethod.Delete, "addressbook/delete?profileIdentifier=" + partner)));
            File.Delete(Path.Combine(folder, "waiting.txt"));
            // Once the file is gone the delete succeeds, although the empty folder remains.
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "addressbook/delete?profileIdentifier=" + partner).StatusCode);
            Assert.Equal("[]", Text(Send(HttpMethod.Get, "addressbook")));
        }

        [Fact]
        public void EncryptedSendLandsAsTheOriginalBytesWithItsMetadata()
        {
            StandIn.PublishProfile(TestEnvironment.PartnerEndpoint, "Encrypted Partner");
            // The reply carries an alias and a key, where the key is a base64-encoded PEM
            // certificate.
            var certificate = JObject.Parse(Text(Send(HttpMethod.Get, "send/generatecertificate")));
            var pem = Encoding.UTF8.GetString(Convert.FromBase64String((string)certificate["key"]));
            using var rsa = X509Certificate2.CreateFromPem(pem).GetRSAPublicKey();

            // Random, non-text bytes make the byte-for-byte check below meaningful.
            var original = RandomNumberGenerator.GetBytes(5000);
            var password = "one-time-password";
            // Data is the base64 of the original, encrypted with the password. The password itself
            // is encrypted with the certificate's RSA key using PKCS#1 padding, then
            // base64-encoded.
            var response = Send(HttpMethod.Post, "file/send", new
            {
                ProfileIdentifier = TestEnvironment.PartnerEndpoint,
                FileName = "secret.bin",
                Data = CryptoJsEncrypt(Convert.ToBase64String(original), password),
                EncryptionKeyAlias = (string)certificate["alias"],
                EncryptionKeyPassword = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.Pkcs1))
            });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);

            // Known only to the central server, the profile is made for this send alone
            var file = Path.Combine(_folders, "pickup", "Encrypted Partner Trading", "secret.bin");
            // Matching bytes show the server undid both layers of encryption before writing the
            // file.
            Assert.Equal(original, File.ReadAllBytes(file));
            using var context = TestEnvironment.Context();
            Assert.True(context.Profiles.Single(m => m.ProfileIdentifier == TestEnvironment.PartnerEndpoint).RemoveOnSendComplete);
            var metadata = context.TransactedMessageMetadatas.Single();
            // One metadata row links the SHA-256 of the written file to the key ORIGIN, with the
            // value API, for the partner as recipient.
            Assert.Equal(new[] { "FILEHASH", EncryptionHelper.GetSha256Hash(file), "ORIGIN", "API", TestEnvironment.PartnerEndpoint }, new[] { metadata.IdentifierType, metadata.Identifier, metadata.Key, metadata.Value, metadata.RecipientIdentifier });
        }

        [Fact]
        public void SendRefusesItsCheckedMistakes()
        {
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes("content"));
            // Each of these sends breaks one check and expects that check's exact text.
            Assert.Equal("No File Name Provided", Text(Send(HttpMethod.Post, "file/send", new { ProfileIdentifier = TestEnvironment.PartnerEndpoint, Data = data })));
            // A name that climbs out of the folder is refused.
            Assert.Equal("Invalid File Name Provided", Text(Send(HttpMethod.Post, "file/send", new { ProfileIdentifier = TestEnvironment.PartnerEndpoint, FileName = "../escape.txt", Data = data })));
            Assert.Equal("Invalid Encryption Key Alias", Text(Send(HttpMethod.Post, "file/send", new { ProfileIdentifier = TestEnvironment.PartnerEndpoint, FileName = "a.txt", Data = data, EncryptionKeyAlias = "UNKNOWN" })));
            Assert.Equal("Unknown Profile Identifier or Lite Account", Text(Send(HttpMethod.Post, "file/send", new { ProfileIdentifier = Guid.NewGuid().ToString(), FileName = "a.txt", Data = data })));
            // An email address that is not a lite account is refused with the same text as an
            // unknown profile.
            Assert.Equal("Unknown Profile Identifier or Lite Account", Text(Send(HttpMethod.Post, "file/send", new { ProfileIdentifier = "nobody@example.test", FileName = "a.txt", Data = data })));
        }

        [Fact]
        public void LiteAccountsAreAddedPublishedChangedAndDeleted()
        {
            // Eight hex characters from a GUID give each run its own address.
            var email = "guest" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            var added = JObject.Parse(Text(Send(HttpMethod.Post, "liteaccount", new { EmailAddress = email, TransferLimit = 5, Message = "Welcome" })));
            // The add reply already reports published, so the account is sent to the central
            // server during the add itself.
            Assert.True((bool)added["published"]);
            Assert.Matches("^[0-9]{4}$", (string)added["pin"]);
            Assert.True(Directory.Exists(Path.Combine(_folders, "pickup", email)) && Directory.Exists(Path.Combine(_folders, "drop", email)));
            // The upper-cased address is treated as a duplicate, so existing addresses are
            // compared ignoring case.
            Assert.Equal("Account already exists", Text(Send(HttpMethod.Post, "liteaccount", new { EmailAddress = email.ToUpper() })));
            Assert.Equal("Missing or invalid email address", Text(Send(HttpMethod.Post, "liteaccount", new { EmailAddress = "no-at-sign" })));
            // The address names the account's folders: one that leaves them is refused
            Assert.Equal("Missing or invalid email address", Text(Send(HttpMethod.Post, "liteaccount", new { EmailAddress = "../outside@example.test" })));
            // "../" from the pickup folder would land directly in the test folder, so nothing may
            // exist there.
            Assert.False(Directory.Exists(Path.Combine(_folders, "outside@example.test")));

            var published = (JObject)StandIn.State()["liteAccounts"][TestEnvironment.LocalEndpoint];
            Assert.Equal("Welcome", (string)published[MD5(email)]["message"]);

            Assert.Equal(email, (string)JArray.Parse(Text(Send(HttpMethod.Get, "liteaccount"))).Single()["emailAddress"]);
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Put, "liteaccount", new { EmailAddress = email, TransferLimit = 9, Message = "Changed" }).StatusCode);
            var stored = JArray.Parse(Text(Send(HttpMethod.Get, "liteaccount/" + email))).Single();
            // The transfer limit is read back as text, so 9 is compared as "9".
            Assert.Equal(new[] { "Changed", "9" }, new[] { (string)stored["message"], (string)stored["transferLimit"] });
            Assert.NotNull(JObject.Parse(Text(Send(HttpMethod.Put, "liteaccount/" + email + "/extend")))["expires"]);
            var pin = (string)JObject.Parse(Text(Send(HttpMethod.Put, "liteaccount/" + email + "/resetpin")))["pin"];
            // The central server holds only the MD5 of the new PIN, not the PIN itself.
            Assert.Equal(MD5(pin), (string)StandIn.State()["liteAccounts"][TestEnvironment.LocalEndpoint][MD5(email)]["pin"]);

            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "liteaccount/" + email).StatusCode);
            Assert.Equal("[]", Text(Send(HttpMethod.Get, "liteaccount")));
            // Deleting locally also removes the account from the central server.
            Assert.Null(StandIn.State()["liteAccounts"][TestEnvironment.LocalEndpoint][MD5(email)]);
        }

        private static string MD5(string value) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(value.ToLower().Trim()))).ToLower();

        /// <summary>
        /// The browser's encryption: 16 salt and 16 IV characters, then the AES-CBC ciphertext in
        /// base64, all base64 again.
        /// </summary>
        private static string CryptoJsEncrypt(string plain, string password)
        {
            // Salt and IV are each 16 hex characters, and their UTF-8 bytes are 16 bytes, the IV
            // length AES needs.
            var salt = Guid.NewGuid().ToString("N").Substring(0, 16);
            var iv = Guid.NewGuid().ToString("N").Substring(0, 16);
            using var aes = Aes.Create();
            // PBKDF2 with SHA-1, 1000 iterations and a 16-byte output gives an AES-128 key.
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes(salt), 1000, HashAlgorithmName.SHA1, 16);
            // EncryptCbc pads with PKCS7 by default.
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), Encoding.UTF8.GetBytes(iv));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(salt + iv + Convert.ToBase64String(cipher)));
        }

        public void Dispose()
        {
            // The host is stopped before it is disposed, then the folders are deleted recursively.
            _host.StopAsync().Wait();
            _host.Dispose();
            if (Directory.Exists(_folders)) Directory.Delete(_folders, true);
        }
    }
}
