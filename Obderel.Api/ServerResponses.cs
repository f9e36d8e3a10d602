using System.Text.Encodings.Web;
using System.Text.Json;

namespace Obderel.Api;

/// <summary>Convenience for the <see cref="LoginMethod"/> wire strings, and nothing more.</summary>
public static class LoginMethodExtensions
{
    /// <summary>
    /// The exact query-string value for this method.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Unknown value.
    /// </exception>
    public static string ToWireString(this LoginMethod method) => method switch
    {
        LoginMethod.Default => "defaultLogin",
        LoginMethod.Discord => "discordLogin",
        LoginMethod.Twitter => "twitterLogin",
        LoginMethod.Google => "googleLogin",
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown login method"),
    };
}

/// <summary>
/// Maps the server's status codes and bodies to messages for the user.
/// </summary>
internal static class ServerResponses
{
    /// <summary>
    /// The login endpoint's status codes. Any number outside the table gets a generic message.
    /// </summary>
    public static string LoginStatusMessage(int status) => status switch
    {
        1 => "Unknown server error, please try again later.",
        2 => "Computer not recognized, please contact support.",
        3 => "Username or password is invalid.",
        4 => "This account has been suspended for breaking our Terms of Service.",
        _ => "Unknown error, please contact support.",
    };

    /// <summary>
    /// The register endpoint's status codes: 0 taken username, 1 e-mail already used,
    /// 2 unknown server error.
    /// </summary>
    public static string RegisterStatusMessage(int status) => status switch
    {
        0 => "That username is taken.",
        1 => "That email has already been used to register.",
        2 => "Unknown server error, please try again later.",
        _ => "Unknown error, please contact support.",
    };

    /// <summary>
    /// What the login endpoint's body means, taken together with the HTTP status.
    /// Returns <c>null</c> when the body is the success <c>0</c> on a 2xx; otherwise a
    /// sentence naming what actually came back.
    /// </summary>
    public static string? InterpretLogin(int httpStatus, string body)
    {
        // Trimming lets a body with a trailing newline still parse as a code, and keeps
        // surrounding whitespace out of text shown to the user.
        var text = body.Trim();

        // A body that parses as a number is a status code; 0 with a 2xx means success.
        if (int.TryParse(
            text,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var code))
        {
            // A 0 on a non-2xx status is not success. It is reported as code 1, the unknown server
            // error; for example, body "0" with HTTP 500 gives "Unknown server error, please try
            // again later." Any other number goes through the table.
            return code is 0 && IsSuccess(httpStatus) ? null : LoginStatusMessage(code is 0 ? 1 : code);
        }

        // Text that mentions HWID, in any case, is shown to the user word for word, whatever the
        // HTTP status.
        if (text.Contains("HWID", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        // A non-empty body on a 2xx is unexpected. An empty body, or any non-numeric body on a
        // non-2xx, reports the HTTP status instead.
        return text.Length is not 0 && IsSuccess(httpStatus)
            ? "Unexpected response from the server."
            : $"The server could not sign you in (HTTP {httpStatus}).";
    }

    /// <summary>2xx status codes.</summary>
    public static bool IsSuccess(int httpStatus) => httpStatus is >= 200 and < 300;

    /// <summary>
    /// Whether the body is the bare <c>true</c>.
    /// </summary>
    public static bool IsTrue(string body) => body.Trim() == "true";

    /// <summary>
    /// An integer body. Anything that does not parse is an error rather than a zero.
    /// </summary>
    public static long ParseInt64(string body, string what) =>
        long.TryParse(
            body.Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : throw new ApiException($"Unexpected response from the server while reading {what}.");

    /// <summary>
    /// The body as a JSON object, or <c>null</c> when it is not valid JSON or not an object.
    /// </summary>
    public static JsonElement? TryParseObject(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // The clone is required because the document is disposed when the method returns, and
            // the root element would be unusable after that.
            return document.RootElement.ValueKind is JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A property as a string, whether it was sent as a string, a number or a boolean;
    /// <c>null</c> when missing or of another kind.
    /// </summary>
    public static string? GetString(JsonElement obj, string name)
    {
        // A number keeps its raw text, so "1.50" comes back as sent rather than reformatted. A
        // JSON null, object or array gives null.
        return obj.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            }
            : null;
    }

    /// <summary>
    /// Whether <paramref name="url"/> is an absolute https URL.
    /// </summary>
    public static bool IsHttpsUrl(string url, out Uri? uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps;
}
