/*
 * Signs and verifies license files that bind a customer payload to one machine code with an RSA
 * SHA-256 PKCS#1 signature. LicenseSigner builds canonical bytes from the payload and signs them
 * with a private key. It stores the Base64 signature with the format version in a LicenseDocument.
 * LicenseValidator parses the JSON and rebuilds the same bytes for that version. It checks the
 * signature with the public key, then the machine code and the expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalraTec.Licensing;

public sealed record LicensePayload(
    string LicenseId,
    string MachineCode,
    string CustomerName,
    string TaxCode,
    string Edition,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Ver chooses which canonical byte form is signed and verified. Alg is written out but never read
/// by the validator.
/// </summary>
public sealed record LicenseDocument(LicensePayload Payload, string Signature, string Alg = "RS256", int Ver = 1);

public enum LicenseStatus { Valid, Missing, Malformed, BadSignature, WrongMachine, Expired }

public sealed record LicenseCheck(LicenseStatus Status, LicensePayload? Payload);

// Canonical bytes for signing/verification. V1 kept the legacy JSON form. V2
// uses explicit field order and separators so cross-language verifiers can
// reproduce the same bytes without depending on JSON serializer details.
public static class LicenseCanonical
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public static readonly JsonSerializerOptions FileOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// V1 bytes are whatever the serializer emits for the record. Changing property order or these
    /// options changes the bytes and breaks existing version 1 signatures.
    /// </summary>
    public static byte[] PayloadBytes(LicensePayload payload)
        => JsonSerializer.SerializeToUtf8Bytes(payload, Options);

    public static byte[] PayloadBytes(LicensePayload payload, int documentVersion)
    {
        // A Ver of 1, 0 or a negative number takes the JSON form. Any value of 2 or more takes the
        // V2 form.
        return documentVersion >= 2 ? PayloadBytesV2(payload) : PayloadBytes(payload);
    }

    public static byte[] PayloadBytesV2(LicensePayload payload)
    {
        const char separator = '\n';
        // Text fields are Base64-encoded so a newline inside a field cannot shift the separators.
        // Times keep whole seconds only, so an instant 90.7 seconds after the epoch becomes "90".
        var parts = new[]
        {
            "EVBEVO-LICENSE-V2",
            ToBase64(payload.LicenseId),
            ToBase64(payload.MachineCode),
            ToBase64(payload.CustomerName),
            ToBase64(payload.TaxCode),
            ToBase64(payload.Edition),
            payload.IssuedAtUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            payload.ExpiresAtUtc.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        return Encoding.UTF8.GetBytes(string.Join(separator, parts));
    }

    internal static string ToBase64(string value)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));

    public static string SerializeDocument(LicenseDocument doc)
        => JsonSerializer.Serialize(doc, FileOptions);

    public static LicenseDocument? DeserializeDocument(string json)
        => JsonSerializer.Deserialize<LicenseDocument>(json, Options);
}

public static class LicenseValidator
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins. A license that is both expired and
    /// for another machine reports WrongMachine.
    /// </summary>
    public static LicenseCheck Validate(string? documentJson, string currentMachineCode, DateTimeOffset nowUtc, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(documentJson))
            return new LicenseCheck(LicenseStatus.Missing, null);

        LicenseDocument? doc;
        try { doc = LicenseCanonical.DeserializeDocument(documentJson); }
        catch { return new LicenseCheck(LicenseStatus.Malformed, null); }

        if (doc?.Payload is null || string.IsNullOrWhiteSpace(doc.Signature))
            return new LicenseCheck(LicenseStatus.Malformed, doc?.Payload);

        bool signatureOk;
        try
        {
            // A bad key PEM or a signature that is not Base64 is reported as Malformed, not
            // BadSignature.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var data = LicenseCanonical.PayloadBytes(doc.Payload, doc.Ver);
            var sig = Convert.FromBase64String(doc.Signature);
            signatureOk = rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return new LicenseCheck(LicenseStatus.Malformed, doc.Payload); }

        if (!signatureOk)
            return new LicenseCheck(LicenseStatus.BadSignature, doc.Payload);

        // Comparison trims both sides and ignores case. Two null codes count as equal.
        if (!string.Equals(doc.Payload.MachineCode?.Trim(), currentMachineCode?.Trim(), StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseStatus.WrongMachine, doc.Payload);

        // The comparison is strict, so a license is still Valid at the exact expiry instant.
        if (nowUtc > doc.Payload.ExpiresAtUtc)
            return new LicenseCheck(LicenseStatus.Expired, doc.Payload);

        return new LicenseCheck(LicenseStatus.Valid, doc.Payload);
    }
}

public static class LicenseSigner
{
    /// <summary>
    /// Ver is stored in the document so the validator rebuilds the same canonical form that was
    /// signed.
    /// </summary>
    public static LicenseDocument Sign(LicensePayload payload, string privateKeyPem, int documentVersion = 1)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var data = LicenseCanonical.PayloadBytes(payload, documentVersion);
        var sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new LicenseDocument(payload, Convert.ToBase64String(sig), "RS256", documentVersion);
    }
}
