using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriteVik.Shared;

namespace PriteVik.Installer.Services;

public sealed class InstallerAuthClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly SessionTokenStore _store;
    private SessionToken? _session;
    private bool _reauthRequired;
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public InstallerAuthClient(string apiBaseUrl, SessionTokenStore store, HttpMessageHandler? handler = null)
    {
        _store = store;
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        _http.BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(15);
        _session = _store.Load();
    }

    public bool HasSavedSession => _store.HasTokens;
    public string Email => _session?.Email ?? "";
    public bool RequiresReauthentication => _reauthRequired;
    public bool IsSignedIn => _session is not null && !_reauthRequired;

    public async Task<InstallerSessionRestoreResult> RestoreOnStartupAsync(CancellationToken ct = default)
    {
        if (_store.Load() is null)
        {
            _session = null;
            return InstallerSessionRestoreResult.NoSession;
        }

        using var sharedLock = await SessionRefreshLock.AcquireAsync(ct);
        _session = _store.Load();
        if (_session is null) return InstallerSessionRestoreResult.NoSession;

        using var restore = await PostRefreshAsync(_session.RefreshToken, context: "startup", ct);
        if (restore.IsSuccessStatusCode)
        {
            var payload = await ReadAuthAsync(restore, ct);
            if (payload is null || !Save(payload)) return InstallerSessionRestoreResult.NetworkError;
            _reauthRequired = false;
            return InstallerSessionRestoreResult.Restored;
        }

        var error = await ReadErrorAsync(restore, ct);
        if (error?.Code == "PASSWORD_REAUTH_REQUIRED")
        {
            _reauthRequired = true;
            return InstallerSessionRestoreResult.ReauthRequired;
        }

        if (restore.StatusCode == HttpStatusCode.Unauthorized && error?.Code == "SESSION_INVALID")
        {
            _store.Clear();
            _session = null;
            _reauthRequired = false;
            return InstallerSessionRestoreResult.InvalidSession;
        }

        return InstallerSessionRestoreResult.NetworkError;
    }

    public async Task<(bool Ok, string? Error)> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        using var sharedLock = await SessionRefreshLock.AcquireAsync(ct);
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "api/v1/auth/login",
                new { email = email.Trim(), password, deviceName = "Calralio" },
                _json,
                ct);

            if (!response.IsSuccessStatusCode)
            {
                var err = await ReadErrorAsync(response, ct);
                return (false, err?.Message ?? Strings.T("login.failed"));
            }

            var body = await ReadAuthAsync(response, ct);
            if (body is null || !Save(body))
                return (false, Strings.T("login.saveFailed"));
            _reauthRequired = false;
            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, Strings.F("errNetwork", ex.Message));
        }
    }

    public async Task<(bool Ok, string? Error)> ReauthenticateAsync(string password, CancellationToken ct = default)
    {
        using var sharedLock = await SessionRefreshLock.AcquireAsync(ct);
        try
        {
            _session = _store.Load() ?? _session;
            if (_session is null) return (false, Strings.T("login.sessionExpired"));

            using var response = await _http.PostAsJsonAsync(
                "api/v1/auth/reauthenticate",
                new { refreshToken = _session.RefreshToken, password },
                _json,
                ct);

            if (response.IsSuccessStatusCode)
            {
                var body = await ReadAuthAsync(response, ct);
                if (body is null || !Save(body)) return (false, Strings.T("login.saveFailed"));
                _reauthRequired = false;
                return (true, null);
            }

            var error = await ReadErrorAsync(response, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized && error?.Code == "SESSION_INVALID")
            {
                _store.Clear();
                _session = null;
                _reauthRequired = false;
            }

            return (false, error?.Message ?? Strings.T("login.reauthFailed"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, Strings.F("errNetwork", ex.Message));
        }
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        _session = _store.Load() ?? _session;
        if (_session is null || _reauthRequired) return null;
        if (_session.AccessExpiresAt > DateTime.UtcNow.AddMinutes(2))
            return _session.AccessToken;

        using var sharedLock = await SessionRefreshLock.AcquireAsync(ct);
        _session = _store.Load() ?? _session;
        if (_session is null) return null;
        if (_session.AccessExpiresAt > DateTime.UtcNow.AddMinutes(2))
            return _session.AccessToken;

        try
        {
            using var response = await PostRefreshAsync(_session.RefreshToken, context: null, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct);
                if (error?.Code == "PASSWORD_REAUTH_REQUIRED") _reauthRequired = true;
                else if (error?.Code == "SESSION_INVALID")
                {
                    _store.Clear();
                    _session = null;
                }

                return null;
            }

            var body = await ReadAuthAsync(response, ct);
            return body is not null && Save(body) ? body.AccessToken : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        using var sharedLock = await SessionRefreshLock.AcquireAsync(ct);
        _session = _store.Load() ?? _session;
        if (_session is not null)
        {
            try
            {
                using var _ = await _http.PostAsJsonAsync("api/v1/auth/logout", new { refreshToken = _session.RefreshToken }, _json, ct);
            }
            catch { /* Local cleanup still proceeds. */ }
        }

        _store.Clear();
        _session = null;
        _reauthRequired = false;
    }

    private Task<HttpResponseMessage> PostRefreshAsync(string refreshToken, string? context, CancellationToken ct) =>
        _http.PostAsJsonAsync("api/v1/auth/refresh", new { refreshToken, context }, _json, ct);

    private async Task<AuthResponse?> ReadAuthAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<AuthResponse>(_json, ct); }
        catch { return null; }
    }

    private async Task<ErrorBody?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<ErrorBody>(_json, ct); }
        catch { return null; }
    }

    private bool Save(AuthResponse response)
    {
        if (response.User is null || string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.RefreshToken))
            return false;
        var session = new SessionToken(response.AccessToken, response.RefreshToken, response.AccessTokenExpiresAt, response.RefreshTokenExpiresAt, response.User.Id, response.User.Email, response.User.Username ?? "");
        if (!_store.Save(session)) return false;
        _session = session;
        return true;
    }

    public void Dispose() => _http.Dispose();

    private sealed record AuthResponse(string AccessToken, string RefreshToken, DateTime AccessTokenExpiresAt, DateTime RefreshTokenExpiresAt, AuthUser User);
    private sealed record AuthUser(Guid Id, string Email, string Username);
    private sealed record ErrorBody(string Message, string? Code);
}
