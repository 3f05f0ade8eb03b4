using System.IO;
using System.Security.Cryptography;

namespace PriteVik.Installer.Services;

public static class HashUtil
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        await using var fs = File.OpenRead(path);
        var buffer = new byte[256 * 1024];
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(), ct)) > 0)
            sha.TransformBlock(buffer, 0, read, null, 0);
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }
}
