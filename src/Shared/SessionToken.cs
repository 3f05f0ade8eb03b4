using System.IO;
using System.Text.Json;

namespace PriteVik.Shared;

public sealed record SessionToken(
    string AccessToken,
    string RefreshToken,
    DateTime AccessExpiresAt,
    DateTime RefreshExpiresAt,
    Guid UserId,
    string Email,
    string Username);

public sealed class SessionTokenStore
{
    private sealed record Persisted(
        string AccessToken, string RefreshToken,
        DateTime AccessExpiresAt, DateTime RefreshExpiresAt,
        Guid UserId, string Email, string Username);

    private readonly string _path;
    private readonly object _sync = new();

    public SessionTokenStore(string path)
    {
        _path = path;
    }

    public bool Save(SessionToken session)
    {
        ArgumentNullException.ThrowIfNull(session);

        byte[] protected_;
        try
        {
            var payload = new Persisted(
                session.AccessToken,
                session.RefreshToken,
                session.AccessExpiresAt,
                session.RefreshExpiresAt,
                session.UserId,
                session.Email,
                session.Username);

            protected_ = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload)),
                optionalEntropy: null,
                scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        catch
        {
            return false;
        }

        lock (_sync)
        {
            for (var attempt = 0; attempt < 4; attempt++)
            {
                string? tempPath = null;
                try
                {
                    var dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    tempPath = Path.Combine(
                        dir ?? ".",
                        $"auth-tokens.dat.tmp.{Guid.NewGuid():N}");
                    File.WriteAllBytes(tempPath, protected_);

                    if (File.Exists(_path))
                    {
                        try
                        {
                            var attrs0 = File.GetAttributes(_path);
                            if ((attrs0 & FileAttributes.Hidden) != 0)
                                File.SetAttributes(_path, attrs0 & ~FileAttributes.Hidden);
                        }
                        catch { }
                    }

                    File.Move(tempPath, _path, overwrite: true);
                    tempPath = null;

                    try
                    {
                        var attrs = File.GetAttributes(_path) | FileAttributes.Hidden;
                        File.SetAttributes(_path, attrs);
                    }
                    catch { }

                    return Verify(session.UserId, session.RefreshExpiresAt);
                }
                catch
                {
                    if (tempPath is not null)
                    {
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                        catch { }
                    }

                    if (attempt == 3) return false;
                    Thread.Sleep(TimeSpan.FromMilliseconds(25 * (attempt + 1)));
                }
            }

            return false;
        }
    }

    private bool Verify(Guid expectedUserId, DateTime expectedRefreshExpiresAt)
    {
        try
        {
            var loaded = Load();
            return loaded is not null
                   && loaded.UserId == expectedUserId
                   && loaded.RefreshExpiresAt == expectedRefreshExpiresAt;
        }
        catch
        {
            return false;
        }
    }

    public SessionToken? Load()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_path)) return null;

                var bytes = File.ReadAllBytes(_path);
                byte[] plain;
                try
                {
                    plain = System.Security.Cryptography.ProtectedData.Unprotect(
                        bytes,
                        optionalEntropy: null,
                        scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);
                }
                catch
                {
                    try { File.Delete(_path); }
                    catch { }
                    return null;
                }

                var json = System.Text.Encoding.UTF8.GetString(plain);
                var p = JsonSerializer.Deserialize<Persisted>(json);
                if (p is null) return null;

                return new SessionToken(
                    p.AccessToken,
                    p.RefreshToken,
                    p.AccessExpiresAt,
                    p.RefreshExpiresAt,
                    p.UserId,
                    p.Email,
                    p.Username);
            }
            catch
            {
                return null;
            }
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            try
            {
                if (File.Exists(_path))
                {
                    try
                    {
                        var attrs = File.GetAttributes(_path);
                        if ((attrs & FileAttributes.Hidden) != 0)
                            File.SetAttributes(_path, attrs & ~FileAttributes.Hidden);
                    }
                    catch { }

                    File.Delete(_path);
                }
            }
            catch { }
        }
    }

    public bool HasTokens
    {
        get
        {
            lock (_sync) return File.Exists(_path);
        }
    }
}
