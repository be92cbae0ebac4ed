/*
 * Signs licence payloads with RSA keys made for the run and checks the status the validator
 * returns. Sign produces a document, SerializeDocument turns it into the JSON that Validate reads,
 * and Validate checks the signature against a public key, the machine id and the time against the
 * expiry. The fault theory spoils exactly one of these inputs per case.
 */
using System.Security.Cryptography;
using DalraTec.Licensing;

namespace DalraTec.Tests.Core;

/// <summary>Key pairs made here for the tests only.</summary>
public class LicensingTests
{
    private static readonly RSA Key = RSA.Create(2048);
    /// <summary>
    /// Its signatures must fail against PublicPem.
    /// </summary>
    private static readonly RSA OtherKey = RSA.Create(2048);
    private static readonly string PrivatePem = Key.ExportRSAPrivateKeyPem();
    private static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// A check at exactly this instant still passes, and one second later it is Expired.
    /// </summary>
    private static readonly DateTimeOffset Expiry = new(2026, 12, 31, 17, 0, 0, TimeSpan.Zero);

    private static readonly LicensePayload Payload = new(
        "L-0001", "ABC-123", "Công ty Minh Anh", "0101234567", "Pro", new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), Expiry);

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void Signed_licence_file_validates_on_its_machine_until_expiry(int version)
    {
        var json = LicenseCanonical.SerializeDocument(LicenseSigner.Sign(Payload, PrivatePem, version));

        // The machine id is trimmed and compared without regard to case.
        var check = LicenseValidator.Validate(json, " abc-123 ", Expiry, PublicPem);

        Assert.Equal(new LicenseCheck(LicenseStatus.Valid, Payload), check);
    }

    [Theory]
    [InlineData(null, LicenseStatus.Missing)]
    [InlineData(" ", LicenseStatus.Missing)]
    [InlineData("{", LicenseStatus.Malformed)]
    [InlineData("null", LicenseStatus.Malformed)]
    [InlineData("no signature", LicenseStatus.Malformed)]
    [InlineData("signature not base64", LicenseStatus.Malformed)]
    [InlineData("bad public key", LicenseStatus.Malformed)]
    [InlineData("payload changed", LicenseStatus.BadSignature)]
    [InlineData("other key", LicenseStatus.BadSignature)]
    [InlineData("V1 read as V2", LicenseStatus.BadSignature)]
    [InlineData("other machine", LicenseStatus.WrongMachine)]
    [InlineData("a second late", LicenseStatus.Expired)]
    public void Validator_refuses_with_the_matching_status(string? fault, LicenseStatus expected)
    {
        var doc = LicenseSigner.Sign(Payload, PrivatePem);
        var (machine, now, pem) = ("ABC-123", Expiry, PublicPem);
        // Each fault spoils one input. The first four are passed through as raw text, not as a
        // signed document.
        var json = fault switch
        {
            null or " " or "{" or "null" => fault,
            "no signature" => Json(doc with { Signature = "" }),
            "signature not base64" => Json(doc with { Signature = "%%%" }),
            "payload changed" => Json(doc with { Payload = Payload with { Edition = "Enterprise" } }),
            "other key" => Json(LicenseSigner.Sign(Payload, OtherKey.ExportRSAPrivateKeyPem())),
            "V1 read as V2" => Json(doc with { Ver = 2 }),
            _ => Json(doc),
        };
        // This PEM has a valid frame but its body is no usable key, so the result is Malformed
        // rather than BadSignature.
        if (fault == "bad public key") pem = "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----";
        if (fault == "other machine") machine = "XYZ-999";
        if (fault == "a second late") now = Expiry.AddSeconds(1);

        var check = LicenseValidator.Validate(json, machine, now, pem);

        Assert.Equal(expected, check.Status);
        // A payload comes back whenever the text parses into a document, even when the check then
        // fails.
        Assert.Equal(json is null or " " or "{" or "null", check.Payload is null);
    }

    /// <summary>V2 signs whole Unix seconds, so the same instant written with another offset still verifies; V1 signs the JSON text.</summary>
    [Theory]
    [InlineData(2, LicenseStatus.Valid)]
    [InlineData(1, LicenseStatus.BadSignature)]
    public void Only_v2_ignores_how_the_expiry_instant_is_written(int version, LicenseStatus expected)
    {
        var doc = LicenseSigner.Sign(Payload, PrivatePem, version);
        // ToOffset keeps the instant and changes only the offset written into the JSON.
        var moved = doc with { Payload = Payload with { ExpiresAtUtc = Expiry.ToOffset(TimeSpan.FromHours(7)) } };

        Assert.Equal(expected, LicenseValidator.Validate(Json(moved), "ABC-123", Expiry, PublicPem).Status);
    }

    private static string Json(LicenseDocument doc) => LicenseCanonical.SerializeDocument(doc);
}
