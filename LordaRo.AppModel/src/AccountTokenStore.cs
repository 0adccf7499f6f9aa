using System.Security.Cryptography;
using System.Text;
using LordaRo.Control;

namespace LordaRo.AppModel;

/// <summary>
/// The saved account token: one private file, token.dat, in the app's folder under local
/// application data.
/// </summary>
public sealed class AccountTokenStore
{
    private const string Purpose = "token";
    private const int Limit = 4096;
    private readonly string path;

    public AccountTokenStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordaRo", "token.dat"))
    {
    }

    internal AccountTokenStore(string path) => this.path = path;

    /// <summary>False when the token could not be written.</summary>
    public bool Save(AccountToken token)
    {
        try
        {
            PrivateUserFile.Write(path, Purpose, Encoding.UTF8.GetBytes(token.Reveal()), replaceExisting: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>The stored token, or null when there is none or it is not a token.</summary>
    public AccountToken? Load()
    {
        try
        {
            // There is no older plain file to migrate, so the file stands as its own legacy path.
            var bytes = PrivateUserFile.ReadOrMigrate(path, path, Purpose, Limit);
            return AccountToken.TryCreate(Encoding.UTF8.GetString(bytes), out var token) ? token : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException)
        {
            return null;
        }
    }

    public void Delete()
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
