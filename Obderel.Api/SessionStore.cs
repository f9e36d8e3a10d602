using System.Security.Cryptography;
using System.Text.Json;

namespace Obderel.Api;

/// <summary>
/// What the server handed over for one login. The password never reaches this type.
/// </summary>
/// <param name="Username">The account's username.</param>
/// <param name="Token">The session token.</param>
/// <param name="Method">How the session was signed in.</param>
/// <param name="DisplayName">The account's display name, or <c>null</c> when none was sent.</param>
/// <param name="Bearer">Whether <see cref="Token"/> travels as a bearer token.</param>
public sealed record StoredSession(
    string Username,
    string Token,
    LoginMethod Method = LoginMethod.Default,
    string? DisplayName = null,
    bool Bearer = false);

/// <summary>
/// Keeps the last session around for the next launch.
/// </summary>
/// <remarks>
/// The session lands under %LOCALAPPDATA% in the Obderel folder, protected for the current
/// Windows user. A session that doesn't read back cleanly is no session.
/// </remarks>
public sealed class SessionStore
{
    public SessionStore(string filePath) => FilePath = filePath;

    /// <summary>
    /// %LOCALAPPDATA%\Obderel\session.bin.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Obderel",
        "session.bin");

    public static SessionStore Default { get; } = new(DefaultPath);

    public string FilePath { get; }

    /// <summary>
    /// Fixed application entropy on top of the per-user scope.
    /// </summary>
    private static readonly byte[] Entropy = "Obderel.Session.v1"u8.ToArray();

    /// <summary>
    /// Writes to a side file and moves it into place, so a crash mid-write can't leave a
    /// truncated session behind.
    /// </summary>
    /// <exception cref="IOException"/>
    /// <exception cref="UnauthorizedAccessException"/>
    public void Save(StoredSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
        // The plaintext JSON is wiped once the encrypted copy exists, so only the protected bytes
        // remain from this point.
        CryptographicOperations.ZeroMemory(json);

        var directory = Path.GetDirectoryName(FilePath);
        // A bare file name has no directory part, and creating a directory from an empty string
        // would throw.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = FilePath + ".tmp";
        File.WriteAllBytes(temporaryPath, protectedBytes);
        // The move replaces any existing session in one step. A .tmp left by an earlier failed run
        // is simply overwritten by the write above.
        File.Move(temporaryPath, FilePath, overwrite: true);
    }

    /// <summary>
    /// The saved session, or <c>null</c> when there isn't one or it can't be read back.
    /// </summary>
    public StoredSession? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(FilePath);
            // This needs the same entropy and scope as Save. A file written by another user or
            // with other entropy throws CryptographicException, which is caught below as no
            // session.
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<StoredSession>(json);
            CryptographicOperations.ZeroMemory(json);

            // A JSON null, an empty username or an empty token all count as no session.
            return session is { Username.Length: > 0, Token.Length: > 0 } ? session : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt, foreign or unreadable — the same answer as nothing saved: sign in.
            return null;
        }
    }

    /// <summary>
    /// Removes the saved session. A file that can't be removed is left as it is.
    /// </summary>
    public void Clear()
    {
        try
        {
            // Delete does not throw when the file is missing, so clearing with nothing saved is
            // harmless.
            File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort.
        }
    }
}
