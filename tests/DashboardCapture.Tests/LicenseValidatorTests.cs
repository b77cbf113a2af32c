/*
 * Checks LicenseValidator against licence files signed in the test with a fresh 2048-bit RSA key,
 * whose public key is passed to the validator as PEM. Files that are missing, not JSON, altered
 * after signing or past their expiry are refused, each with its own message. A correctly signed
 * file checked against the validator's built-in key is refused too.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DashboardCapture.Services.Licensing;

namespace DashboardCapture.Tests;

public class LicenseValidatorTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly RSA _key = RSA.Create(2048);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void RefusesMissingMalformedTamperedAndExpiredLicenses()
    {
        var validator = new LicenseValidator(_key.ExportSubjectPublicKeyInfoPem());

        var missing = validator.Validate(Path.Combine(_directory, "none.json"));
        Assert.False(missing.IsValid);
        Assert.Contains("not found", missing.Message);

        var malformed = validator.Validate(Write("malformed.json", "{ not json"));
        Assert.False(malformed.IsValid);
        Assert.Contains("unreadable", malformed.Message);

        // The signature covers tier Pro but the file says Enterprise, so the check fails on the
        // signature even though the expiry is far off.
        var tampered = validator.Validate(Write("tampered.json", Sign("Contoso", "Pro", "2099-01-01T00:00:00Z", writtenTier: "Enterprise")));
        Assert.False(tampered.IsValid);
        Assert.Contains("signature", tampered.Message);

        var expired = validator.Validate(Write("expired.json", Sign("Contoso", "Pro", "2020-01-01T00:00:00Z")));
        Assert.False(expired.IsValid);
        Assert.Contains("expired", expired.Message);

        // The parameterless constructor uses its embedded key, which does not match the test key.
        var embeddedKey = new LicenseValidator().Validate(Write("other-key.json", Sign("Contoso", "Pro", "2099-01-01T00:00:00Z")));
        Assert.False(embeddedKey.IsValid);
    }

    [Fact]
    public void AcceptsLicenseSignedWithTheMatchingKey()
    {
        var validator = new LicenseValidator(_key.ExportSubjectPublicKeyInfoPem());

        var result = validator.Validate(Write("license.json", Sign("Contoso", "Pro", "2099-01-01T00:00:00Z")));

        Assert.True(result.IsValid, result.Message);
        Assert.Equal("Contoso", result.License!.Licensee);
        Assert.Equal("Pro", result.License.Tier);
        // DateTime equality compares ticks only, so Kind does not take part in this check.
        Assert.Equal(new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc), result.License.ExpiryUtc);
    }

    private string Sign(string licensee, string tier, string expiryUtc, string? writtenTier = null)
    {
        // Signs the UTF-8 bytes of licensee|tier|expiryUtc with SHA-256 and PKCS#1 v1.5 padding,
        // so the JSON fields alone must rebuild the exact signed string.
        var signature = _key.SignData(Encoding.UTF8.GetBytes($"{licensee}|{tier}|{expiryUtc}"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new
        {
            licensee,
            tier = writtenTier ?? tier,
            expiryUtc,
            signature = Convert.ToBase64String(signature)
        });
    }

    private string Write(string name, string content)
    {
        var path = Path.Combine(_directory, name);
        File.WriteAllText(path, content);
        return path;
    }
}
