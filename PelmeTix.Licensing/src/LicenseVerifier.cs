/*
 * Checks an ECDSA SHA-256 signature over the decoded payload bytes with the given public key. Only
 * if the signature holds does it deserialize those same bytes into the requested type. Every
 * failure yields null.
 */
namespace PelmeTix.Licensing;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

/// <summary>Verifies a signed token (<c>payload</c> base64 + <c>signature</c> base64 DER) against the
/// server public key (base64 SPKI / SubjectPublicKeyInfo DER). The signed bytes are the payload's UTF-8 JSON.</summary>
public static class LicenseVerifier
{
    public static LicenseToken? Verify(string? payloadBase64, string? signatureBase64, string publicKeyBase64) =>
        VerifyPayload(payloadBase64, signatureBase64, publicKeyBase64, LicensingJsonContext.Default.LicenseToken);

    internal static T? VerifyPayload<T>(string? payloadBase64, string? signatureBase64, string publicKeyBase64, JsonTypeInfo<T> typeInfo)
        where T : class
    {
        // A missing payload or signature returns null before any decoding.
        if (string.IsNullOrEmpty(payloadBase64) || string.IsNullOrEmpty(signatureBase64))
        {
            return null;
        }

        try
        {
            var payload = Convert.FromBase64String(payloadBase64);
            var signature = Convert.FromBase64String(signatureBase64);

            using var ecdsa = ECDsa.Create();
            // The imported SPKI replaces the default key, and the curve comes from that key.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);

            // Rfc3279DerSequence expects a DER-encoded (r, s) sequence rather than fixed-width
            // concatenation. The exact verified bytes are deserialized, so the JSON is never
            // re-encoded.
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                ? JsonSerializer.Deserialize(payload, typeInfo)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        {
            // Bad base64, a bad key or signature, and malformed JSON all return null, so callers
            // cannot tell these cases apart.
            return null;
        }
    }
}
