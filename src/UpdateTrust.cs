using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace RenviRex;

/// <summary>
/// Checks the update feed's signed metadata: an envelope whose base64 "signature" (ECDSA P-256 over
/// SHA-256, r‖s) must match its base64 "payload" before the payload is read.
/// </summary>
internal static class UpdateTrust
{
    /// <summary>
    /// The update feed's key; keep lines flush with the closing quotes.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEc8xRCOZ198rYaGxmaFNICP4l4Vwn
baY5olSun1Z+aCbLvxZMy9GqhfGTRV1OPVtKjynVgsHdBTpUpzal19qI/A==
-----END PUBLIC KEY-----
""";
    private static readonly AsymmetricKeyParameter PublicKey =
        (AsymmetricKeyParameter)new PemReader(new StringReader(PublicKeyPem)).ReadObject();
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Throws CryptographicException for a bad signature, FormatException for bad base64 and
    /// JsonException for bad JSON.
    /// </summary>
    internal static T Verify<T>(byte[] bytes)
    {
        var envelope = JsonSerializer.Deserialize<Envelope>(bytes, Options);
        byte[] payload = Convert.FromBase64String(envelope?.Payload ?? "");
        byte[] signature = Convert.FromBase64String(envelope?.Signature ?? "");
        ISigner verifier = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        verifier.Init(false, PublicKey);
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            throw new CryptographicException("The update metadata is not signed by the update feed.");
        return JsonSerializer.Deserialize<T>(payload, Options) ?? throw new JsonException("The update metadata is empty.");
    }

    private sealed record Envelope(string? Payload, string? Signature);
}
