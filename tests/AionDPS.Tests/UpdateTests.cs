/*
 * Checks UpdateService.CachedPackageMatches against a file that either holds five characters of
 * text or does not exist. The cases change the size or one hash at a time against fixed constants.
 */
using AionDPS.Update;

namespace AionDPS.Tests;

public class UpdateTests
{
    private const string Sha1 = "AAF4C61DDCC5E8A2DABEDE0F3B482CD9AEA9434D";
    private const string Sha256 = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824";

    [Theory]
    [InlineData(true, 5, Sha1, Sha256, true)]
    [InlineData(true, 0, " ", null, true)]
    [InlineData(true, 6, Sha1, Sha256, false)]
    [InlineData(true, 5, "0000000000000000000000000000000000000000", Sha256, false)]
    [InlineData(true, 5, Sha1, "00", false)]
    [InlineData(false, 0, "", null, false)]
    public void CachedPackage_MustExistAndMatchSizeAndHashes(bool exists, long size, string sha1, string? sha256, bool expected)
    {
        // Each case gets its own temporary directory, which the finally block deletes recursively.
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, "A2Overlay-1.0.0-full.nupkg");
            // When exists is false, no file is written, so the check must fail on the missing
            // file.
            if (exists)
                File.WriteAllText(path, "hello");

            Assert.Equal(expected, UpdateService.CachedPackageMatches(path, size, sha1, sha256));
        }
        finally
        {
            directory.Delete(true);
        }
    }
}
