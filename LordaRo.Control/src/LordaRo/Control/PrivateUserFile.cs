using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace LordaRo.Control;

/// <summary>
/// A small file that only the current user may read: on Windows its bytes are kept under DPAPI
/// for the current user with the purpose as entropy; elsewhere the file has mode 0600.
/// </summary>
public static class PrivateUserFile
{
    /// <summary>
    /// Reads the file; where it is missing and the plain legacy file exists, that file is moved
    /// into the protected one first.
    /// </summary>
    public static byte[] ReadOrMigrate(string path, string legacyPath, string purpose, int limit)
    {
        if (File.Exists(path))
        {
            return Unprotect(ReadBounded(path, limit), purpose);
        }
        if (!File.Exists(legacyPath))
        {
            throw new FileNotFoundException("No such private file.", path);
        }
        var plain = ReadBounded(legacyPath, limit);
        Write(path, purpose, plain, replaceExisting: true);
        File.Delete(legacyPath);
        return plain;
    }

    /// <summary>
    /// Writes the file whole; without replaceExisting an existing file is an IOException.
    /// </summary>
    public static void Write(string path, string purpose, byte[] bytes, bool replaceExisting)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(Protect(bytes, purpose));
            }
            File.Move(temporary, path, replaceExisting);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static byte[] ReadBounded(string path, int limit)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > limit)
        {
            throw new InvalidDataException("The private file is over its limit.");
        }
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static byte[] Protect(byte[] bytes, string purpose) =>
        OperatingSystem.IsWindows() ? ProtectForUser(bytes, purpose) : bytes;

    private static byte[] Unprotect(byte[] bytes, string purpose) =>
        OperatingSystem.IsWindows() ? UnprotectForUser(bytes, purpose) : bytes;

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectForUser(byte[] bytes, string purpose) =>
        ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectForUser(byte[] bytes, string purpose) =>
        ProtectedData.Unprotect(bytes, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
}
