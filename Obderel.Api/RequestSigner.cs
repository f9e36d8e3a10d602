using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Obderel.Api;

/// <summary>
/// Request signing: <c>HMAC-SHA256(hmacKey, rawBody)</c> as lower-case hex, sent in the
/// <c>x-signature</c> header. The body must be byte-exact, so the signature has to be
/// computed over exactly the bytes that go out.
/// </summary>
public sealed class RequestSigner
{
    /// <summary>Header carrying the lower-case hex digest.</summary>
    public const string SignatureHeader = "x-signature";

    /// <summary>Header carrying the nonce.</summary>
    public const string NonceHeader = "x-nonce";

    private readonly byte[] _key;

    public RequestSigner(string hmacKey)
    {
        // A null or empty key throws here rather than producing signatures under an empty key.
        ArgumentException.ThrowIfNullOrEmpty(hmacKey);

        // The key is hashed as UTF-8 bytes.
        _key = Encoding.UTF8.GetBytes(hmacKey);
    }

    /// <summary>
    /// Build the body for a <b>flat</b> JSON object, in the order given.
    /// </summary>
    /// <remarks>
    /// Order is part of the signature: these bytes are hashed exactly as written.
    /// Values are written as JSON strings; a <c>null</c> value is written as an empty string.
    /// </remarks>
    public static string BuildBody(params ReadOnlySpan<(string Name, string? Value)> fields)
    {
        var buffer = new ArrayBufferWriter<byte>(128);
        // The writer must be disposed before the buffer is read, because disposing flushes it;
        // only after the block does WrittenSpan hold the whole object.
        using (var json = new Utf8JsonWriter(buffer, WriterOptions))
        {
            json.WriteStartObject();
            foreach (var (name, value) in fields)
            {
                // Every field is written, null included, so the names in the signed body never
                // depend on which values happen to be present.
                json.WriteString(name, value ?? string.Empty);
            }

            json.WriteEndObject();
        }

        // Decoding the writer's UTF-8 here and re-encoding it in Sign(string) gives the same
        // bytes, so signing this string hashes what the writer produced.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// HMAC-SHA256 over the UTF-8 bytes of <paramref name="body"/>, lower-case hex. The
    /// string must be the same one that is sent, with no re-serialization between.
    /// </summary>
    public string Sign(string body) => Sign(Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// HMAC-SHA256 over <paramref name="body"/>, lower-case hex. The bytes must be the same
    /// ones that are sent, with no re-serialization between.
    /// </summary>
    public string Sign(ReadOnlySpan<byte> body) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_key, body));

    /// <summary>
    /// A fresh random nonce: 16 bytes, Base64.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// No indentation means no whitespace between tokens. The encoder decides how characters are
    /// escaped, so changing either option changes the bytes that get signed.
    /// </summary>
    internal static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JsonStringifyEncoder.Instance,
        Indented = false,
        SkipValidation = false,
    };
}
