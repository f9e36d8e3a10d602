using System.Text.Encodings.Web;

namespace Obderel.Api;

/// <summary>
/// Escapes strings exactly as JavaScript's <c>JSON.stringify</c> does: only <c>"</c>, <c>\</c> and
/// U+0000 to U+001F, with the short forms <c>\b \f \n \r \t</c> and lower-case <c>\u00xx</c> for the
/// other controls. Everything else, <c>&lt; &gt; &amp; ' +</c>, non-ASCII, U+2028 and U+2029
/// included, stays literal, so the server can rebuild the signed bytes with <c>JSON.stringify</c>.
/// </summary>
public sealed class JsonStringifyEncoder : JavaScriptEncoder
{
    public static JsonStringifyEncoder Instance { get; } = new();

    private JsonStringifyEncoder() { }

    /// <summary>The longest escape is <c>\u00xx</c>.</summary>
    public override int MaxOutputCharactersPerInputCharacter => 6;

    public override bool WillEncode(int unicodeScalar) => unicodeScalar is '"' or '\\' or < 0x20;

    public override unsafe int FindFirstCharacterToEncode(char* text, int textLength)
    {
        for (var i = 0; i < textLength; i++)
        {
            if (WillEncode(text[i])) return i;
        }
        return -1;
    }

    public override unsafe bool TryEncodeUnicodeScalar(int unicodeScalar, char* buffer, int bufferLength, out int numberOfCharactersWritten)
    {
        var escaped = unicodeScalar switch
        {
            '"' => "\\\"",
            '\\' => "\\\\",
            '\b' => "\\b",
            '\f' => "\\f",
            '\n' => "\\n",
            '\r' => "\\r",
            '\t' => "\\t",
            < 0x20 => $"\\u{unicodeScalar:x4}",
            _ => char.ConvertFromUtf32(unicodeScalar),
        };
        numberOfCharactersWritten = 0;
        if (escaped.Length > bufferLength) return false;
        escaped.AsSpan().CopyTo(new Span<char>(buffer, bufferLength));
        numberOfCharactersWritten = escaped.Length;
        return true;
    }
}
