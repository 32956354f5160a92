/*
 * Binds a license to this Windows user and machine through a persistent P-256 signing key kept in
 * the software key storage provider, whose SHA-256 public-key fingerprint identifies the device.
 * Activate sends the activation code and the device public key to the service. Store accepts the
 * returned token only after Verify has checked the issuer signature and that the claims name this
 * product and this device, then writes the token DPAPI-protected to license.dat. IsActive reads
 * that file back and runs Verify again, so a file moved to another machine or user, or a lost
 * device key, counts as not active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class LicenseManager
{
    internal const string Service = "https://activation.example/api/v1/activate";
    /// <summary>
    /// Base64 issuer public key in the form CheckSignature accepts; the two-argument constructor
    /// uses it by default.
    /// </summary>
    internal const string Issuer = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENR4PmaRKKmgNP7yOZ4iL6lE/41s8Et5Pz9o+cqdVTqeQcImloZN8LF3kx2ZflQE3tauUUWe0mkIQf9s3RnFQSQ==";
    private readonly string folder;
    private readonly string product;
    private readonly string keyName;
    private readonly string issuer;
    /// <summary>
    /// Uses the built-in issuer key and derives the persisted key name from the product, so each
    /// product gets its own device key.
    /// </summary>
    internal LicenseManager(string folder, string product) : this(folder, product, Issuer, "GE.Desktop.License." + product + ".v1") { }
    /// <summary>
    /// Caps the length of JSON strings this instance serializes or deserializes, covering both
    /// token claims and service answers.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8192 };

    internal LicenseManager(string folder, string product, string issuer, string keyName)
    {
        this.folder = folder; this.product = product; this.issuer = issuer; this.keyName = keyName;
    }

    /// <summary>
    /// Builds the 91-byte public key that is sent as spki and hashed by Fingerprint. The exported
    /// 72-byte blob is an 8-byte header followed by 64 coordinate bytes, and those 64 bytes are
    /// appended to a fixed 27-byte header. Any other blob size throws rather than producing a
    /// malformed key.
    /// </summary>
    internal static byte[] PublicKey(CngKey key)
    {
        byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
        if (blob.Length != 72) { throw new CryptographicException(); }
        byte[] prefix = Hex("3059301306072a8648ce3d020106082a8648ce3d03010703420004");
        byte[] result = new byte[prefix.Length + 64];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(blob, 8, result, prefix.Length, 64);
        return result;
    }

    /// <summary>
    /// Reads pairs of hex digits. An odd trailing character is ignored because the length is halved
    /// with integer division: "abc" gives the single byte 0xAB.
    /// </summary>
    internal static byte[] Hex(string s)
    {
        byte[] bytes = new byte[s.Length / 2];
        for (int i = 0; i < bytes.Length; i++) { bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16); }
        return bytes;
    }

    /// <summary>
    /// Opens the named per-user key if it exists, and otherwise creates it only when asked, so
    /// read-only checks never make a key. Export policy None leaves the private key non-exportable,
    /// and PublicKey exports only the public blob.
    /// </summary>
    private CngKey Key(bool create)
    {
        if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)) { return CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider); }
        if (!create) { return null; }
        return CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None });
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the SHA-256 of the 91-byte public key. Returns an empty
    /// string when no key exists and create is false.
    /// </summary>
    internal string Fingerprint(bool create)
    {
        using (CngKey key = Key(create))
        {
            if (key == null) { return ""; }
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(PublicKey(key))).Replace("-", "").ToLowerInvariant(); }
        }
    }

    /// <summary>
    /// Decodes base64url by mapping - and _ back to + and / and restoring the padding. A
    /// 6-character input gets (4 - 6 % 4) % 4 = 2 '=' signs, and a multiple of 4 gets none. Inputs
    /// over 4096 characters are rejected before any decoding.
    /// </summary>
    internal static byte[] Decode(string s)
    {
        if (s.Length > 4096) { throw new FormatException(); }
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    internal static string Encode(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    /// <summary>
    /// Converts a DER ECDSA signature, a SEQUENCE of two INTEGERs, into the 64-byte r||s form that
    /// ECDsaCng verifies. A 33-byte integer must begin with a 0x00 sign byte, which is dropped. A
    /// shorter integer must not have its top bit set. The check der[1] == length - 2 and the final
    /// offset check reject both truncated and trailing data.
    /// </summary>
    internal static byte[] SignatureRaw(byte[] der)
    {
        if (der.Length < 8 || der.Length > 72 || der[0] != 0x30 || der[1] != der.Length - 2) { throw new FormatException(); }
        byte[] result = new byte[64];
        int offset = 2;
        for (int i = 0; i < 2; i++)
        {
            if (offset + 2 > der.Length || der[offset++] != 2) { throw new FormatException(); }
            int length = der[offset++];
            if (length < 1 || length > 33 || offset + length > der.Length) { throw new FormatException(); }
            int source = offset; offset += length;
            if (length == 33) { if (der[source++] != 0) { throw new FormatException(); } length--; }
            else if ((der[source] & 0x80) != 0) { throw new FormatException(); }
            // Right-aligns each value in its 32-byte half: a 31-byte s with i = 1 starts at 32 +
            // 32 - 31 = 33, leaving result[32] zero.
            Buffer.BlockCopy(der, source, result, i * 32 + 32 - length, length);
        }
        if (offset != der.Length) { throw new FormatException(); }
        return result;
    }

    /// <summary>
    /// Accepts only a 91-byte key whose first 27 bytes match the header PublicKey writes. It
    /// rebuilds a 72-byte import blob from a fixed 8-byte header and the 64 key bytes at offset 27,
    /// then verifies SHA-256 over the raw payload bytes. A malformed signature throws from
    /// SignatureRaw, and Verify turns that into false.
    /// </summary>
    internal static bool CheckSignature(byte[] payload, byte[] signature, string spkiText)
    {
        byte[] spki = Convert.FromBase64String(spkiText);
        byte[] prefix = Hex("3059301306072a8648ce3d020106082a8648ce3d03010703420004");
        if (spki.Length != 91) { return false; }
        for (int i = 0; i < prefix.Length; i++) { if (spki[i] != prefix[i]) { return false; } }
        byte[] blob = new byte[72];
        Buffer.BlockCopy(Hex("4543533120000000"), 0, blob, 0, 8);
        Buffer.BlockCopy(spki, 27, blob, 8, 64);
        using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
        using (ECDsaCng ecdsa = new ECDsaCng(key))
        {
            ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
            return ecdsa.VerifyData(payload, SignatureRaw(signature));
        }
    }

    /// <summary>
    /// The token is base64url(payload).base64url(DER signature) with exactly one dot. The signature
    /// is checked before the payload is parsed. The claims must have v = 1, app equal to the
    /// product, and device equal to this machine's existing fingerprint. Strict UTF-8 decoding
    /// throws on invalid bytes, and every exception yields false.
    /// </summary>
    internal bool Verify(string token)
    {
        try
        {
            if (token == null || token.Length > 2048) { return false; }
            string[] parts = token.Split('.');
            if (parts.Length != 2) { return false; }
            byte[] payload = Decode(parts[0]);
            if (!CheckSignature(payload, Decode(parts[1]), issuer)) { return false; }
            var claims = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
            return claims.ContainsKey("v") && Convert.ToInt32(claims["v"]) == 1 && claims.ContainsKey("app") && (string)claims["app"] == product && claims.ContainsKey("device") && (string)claims["device"] == Fingerprint(false) && Fingerprint(false) != "";
        }
        catch (Exception) { return false; }
    }

    internal bool IsActive()
    {
        // The product name is the DPAPI entropy and the scope is the current user. A missing,
        // unreadable or foreign file therefore means not active.
        try { return Verify(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(folder, "license.dat")), Encoding.UTF8.GetBytes(product), DataProtectionScope.CurrentUser))); }
        catch (Exception) { return false; }
    }

    internal string RequestBody(string code)
    {
        // Whitespace and hyphens are stripped so grouped codes are accepted, and exactly 32 hex
        // digits must remain. Key(true) creates the device key here, so the fingerprint exists
        // before the token comes back.
        code = Regex.Replace(code ?? "", @"[\s-]", "");
        if (!Regex.IsMatch(code, @"\A[0-9A-Fa-f]{32}\z")) { throw new ArgumentException("Ellenőrizd az e-mailben kapott aktiválókódot."); }
        using (CngKey key = Key(true)) { return json.Serialize(new { code, product, spki = Convert.ToBase64String(PublicKey(key)) }); }
    }

    internal void Store(string token)
    {
        // Verification happens before any disk write, so a rejected token leaves license.dat
        // unchanged.
        if (!Verify(token)) { throw new CryptographicException("A licenckiszolgáló válasza nem hiteles ehhez az alkalmazáshoz és számítógéphez."); }
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, "license.dat");
        string temp = target + ".new";
        // The token is written to license.dat.new first and then swapped in, so an interrupted
        // write leaves the previous license in place.
        File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(product), DataProtectionScope.CurrentUser));
        if (File.Exists(target)) { File.Replace(temp, target, null); } else { File.Move(temp, target); }
    }

    /// <summary>
    /// A bad code throws from RequestBody before any network traffic. Redirects are refused and
    /// both timeouts are 10 seconds.
    /// </summary>
    internal void Activate(string code)
    {
        byte[] body = Encoding.UTF8.GetBytes(RequestBody(code));
        // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Service);
        request.Method = "POST"; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
        request.ContentType = "application/json"; request.ContentLength = body.Length;
        try
        {
            using (Stream stream = request.GetRequestStream()) { stream.Write(body, 0, body.Length); }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) { throw new IOException("Sikertelen aktiválás."); }
                using (Stream stream = response.GetResponseStream()) using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[1024]; int count;
                    // Reads in 1024-byte chunks and aborts once the total would pass 4096 bytes.
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > 4096) { throw new IOException("Túl hosszú licencválasz."); } output.Write(buffer, 0, count); }
                    var answer = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output.ToArray()));
                    if (!answer.ContainsKey("token")) { throw new IOException("Hiányzó licenc."); }
                    Store((string)answer["token"]);
                }
            }
        }
        catch (WebException exception)
        {
            HttpWebResponse failed = exception.Response as HttpWebResponse;
            // Disposes the error response before throwing. HTTP 403 and 409 become
            // ArgumentException messages for the dialog, and every other web failure falls through
            // to the generic IOException.
            if (failed != null) { int status = (int)failed.StatusCode; failed.Dispose(); if (status == 403) { throw new ArgumentException("Ez a kód ehhez az alkalmazáshoz nem használható."); } if (status == 409) { throw new ArgumentException("Minden eszközhely foglalt. A PC külön eszköznek számít. Keresd az ügyfélszolgálatot."); } }
            throw new IOException("Az aktiválás sikertelen. Ellenőrizd az internetkapcsolatot, és próbáld újra.");
        }
    }
}
