/*
 * Decides whether license.json grants a licence. The file must exist, parse with licensee, tier,
 * expiryUtc and a base64 signature, verify against the public key, and not be past its expiry.
 * Each failure returns an invalid result with a message instead of throwing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DashboardCapture.Interfaces;
using DashboardCapture.Models;

namespace DashboardCapture.Services.Licensing;

/// <summary>
/// Checks license.json: an RSA (PKCS#1, SHA-256) signature over "licensee|tier|expiryUtc" and the expiry date.
/// </summary>
public class LicenseValidator : ILicenseValidator
{
    private const string EmbeddedPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxLURX5hXpmxIEF4KwA7P
        VRN23XjVgYgzZjID7Dj6AIlsHuBhcXj0/xdfm/aa3prZsvQLP3KVQBxJC5LmDyiO
        vidcRGrvWbHK/sRYKFA0EGfRlewyiaE2tHlIRo6i1iJfGYX/Q3LoaoW9ptkiGgVK
        tRbFzt8wWUgm6SS+KXUQHtKmVR4PUbo4IRtjobdZnwoApvJ5AMf/TuDIRRElMBf0
        u5jcJz8DjPvA2WbI/sMqhwzFgALmpdzfIboV3IkLEG3c2+Q4dIHeXAkheLDuSUwk
        MWY4PKwsXsuVw1+fhxu8jQFbLLVDlNqa0M8yUAjQ8/lk7FRjd1LtQELooWGbIMBc
        iQIDAQAB
        -----END PUBLIC KEY-----
        """;

    private readonly string _publicKeyPem;

    public LicenseValidator()
        : this(EmbeddedPublicKeyPem)
    {
    }

    /// <summary>
    /// Lets a caller supply another PEM public key; the parameterless constructor uses the embedded
    /// one.
    /// </summary>
    public LicenseValidator(string publicKeyPem)
    {
        _publicKeyPem = publicKeyPem;
    }

    public LicenseValidationResult Validate(string licenseFilePath)
    {
        if (!File.Exists(licenseFilePath))
        {
            return Invalid($"License file not found: {licenseFilePath}");
        }

        string licensee, tier, expiry;
        byte[] signature;
        DateTime expiryUtc;
        // A missing property, a non-string value, bad base64 or an unparseable date all land in
        // the catch below.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(licenseFilePath));
            var root = doc.RootElement;
            licensee = root.GetProperty("licensee").GetString()!;
            tier = root.GetProperty("tier").GetString()!;
            expiry = root.GetProperty("expiryUtc").GetString()!;
            signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
            // With AssumeUniversal and AdjustToUniversal, an expiry without an offset is read as
            // UTC and one with an offset is converted, so 12:00+02:00 becomes 10:00 UTC.
            expiryUtc = DateTime.Parse(expiry, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
        catch (Exception ex)
        {
            return Invalid($"License file is unreadable: {ex.Message}");
        }

        using var rsa = RSA.Create();
        // This call sits outside the try, so a malformed key throws from Validate instead of
        // returning an invalid result.
        rsa.ImportFromPem(_publicKeyPem);
        // The signed text uses the expiry string exactly as written, not the parsed date, so
        // reformatting the date in the file breaks the signature.
        var payload = Encoding.UTF8.GetBytes($"{licensee}|{tier}|{expiry}");
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return Invalid("License signature is invalid.");
        }

        // A date-only expiry parses to midnight UTC at its start, so the licence stops being valid
        // as that day begins.
        if (expiryUtc < DateTime.UtcNow)
        {
            return Invalid($"License expired on {expiryUtc:yyyy-MM-dd}.");
        }

        return new LicenseValidationResult
        {
            IsValid = true,
            Message = $"Valid license for {licensee} ({tier}), expires {expiryUtc:yyyy-MM-dd}.",
            License = new License { Licensee = licensee, Tier = tier, ExpiryUtc = expiryUtc }
        };
    }

    private static LicenseValidationResult Invalid(string message) => new() { IsValid = false, Message = message };
}
