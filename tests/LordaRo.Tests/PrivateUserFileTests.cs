/*
 * Tests PrivateUserFile, which reads a size-limited user file and moves a legacy file into it on
 * first read. The work happens in a temporary folder that Dispose deletes recursively. The tests
 * cover a missing file, the migration, owner-only permissions on Unix, the size limit, and whether
 * Write overwrites an existing file.
 */
using LordaRo.Control;

namespace LordaRo.Tests;

public sealed class PrivateUserFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lordaro-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ALegacyFileIsMovedIntoThePrivateOne()
    {
        var path = Path.Combine(folder, "sub", "settings.dat");
        var legacy = Path.Combine(folder, "settings.json");
        // With neither file present ReadOrMigrate throws; the sub folder in the target path
        // doesn't exist yet either.
        Assert.Throws<FileNotFoundException>(() => PrivateUserFile.ReadOrMigrate(path, legacy, "settings", 64));

        File.WriteAllText(legacy, "{}");
        Assert.Equal("{}"u8.ToArray(), PrivateUserFile.ReadOrMigrate(path, legacy, "settings", 64));
        Assert.False(File.Exists(legacy));
        // The legacy file is gone after the first read, so this second read comes from the new
        // path alone.
        Assert.Equal("{}"u8.ToArray(), PrivateUserFile.ReadOrMigrate(path, legacy, "settings", 64));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        }
    }

    [Fact]
    public void AFileOverItsLimitIsRefusedAndAnExistingOneIsKeptUnlessReplaced()
    {
        var path = Path.Combine(folder, "crash.dat");
        PrivateUserFile.Write(path, "crash", new byte[65], replaceExisting: false);
        Assert.Throws<InvalidDataException>(() => PrivateUserFile.ReadOrMigrate(path, path + ".txt", "crash", 64));
        Assert.Throws<IOException>(() => PrivateUserFile.Write(path, "crash", new byte[1], replaceExisting: false));
        PrivateUserFile.Write(path, "crash", new byte[1], replaceExisting: true);
        Assert.Single(PrivateUserFile.ReadOrMigrate(path, path + ".txt", "crash", 64));
        // After all the writes, exactly one file remains in the folder.
        Assert.Single(Directory.GetFiles(folder));
    }
}
