using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Coffres.ReplayReader;

namespace Coffres.Client;

/// <summary>Le PC est identifié par un jeton opaque délivré par le site. Le site l'associe au joueur une fois lié.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase, so the records map
    /// onto the site's fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AppState _state;
    private readonly HttpClient _http;
    // Réenregistrement concurrentiel (dont 401/replay) protégé par ce verrou.
    private readonly SemaphoreSlim _registerLock = new(1, 1);

    public ApiClient(AppState state)
    {
        _state = state;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CompteurDeCoffres", AppState.Version));
        _http.DefaultRequestHeaders.Add("X-Client-Version", AppState.Version);
    }

    /// <summary>
    /// Paths are appended as they are, so each must start with "/".
    /// </summary>
    private string Url(string path) => _state.EffectiveServerUrl + path;

    /// <summary>S'enregistre auprès du site (nouveau jeton) s'il n'y en a pas. Retourne true si un (re)enregistrement a eu lieu.</summary>
    public async Task<bool> EnsureRegisteredAsync(CancellationToken ct = default)
    {
        // This fast path skips the lock whenever a token is already stored.
        if (!string.IsNullOrEmpty(_state.DeviceToken)) return false;

        await _registerLock.WaitAsync(ct);
        try
        {
            // Checked a second time under the lock. A concurrent caller may have registered while
            // this one waited, and a second POST would issue a second token.
            if (!string.IsNullOrEmpty(_state.DeviceToken)) return false; // un autre appel a déjà réenregistré

            using var res = await _http.PostAsJsonAsync(Url("/api/v1/devices"), new { client_version = AppState.Version }, Json, ct);
            if (!res.IsSuccessStatusCode)
                throw new ApiException($"Enregistrement refusé ({(int)res.StatusCode})", res.StatusCode);

            var r = await res.Content.ReadFromJsonAsync<RegisterResponse>(Json, ct)
                    ?? throw new ApiException("Réponse vide");
            _state.DeviceToken = r.Token;
            // A new token belongs to an unlinked PC, so the link page prompt is shown again.
            _state.LinkPageOpened = false; // nouveau PC non lié → guider vers la page de liaison
            _state.Save();
            Log.Write("Nouveau PC enregistré auprès du site.");
            return true;
        }
        finally
        {
            _registerLock.Release();
        }
    }

    /// <summary>Requête authentifiée. En cas de 401 (jeton révoqué côté site) : efface le jeton, réenregistre, rejoue UNE fois.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> build,
        CancellationToken ct)
    {
        await EnsureRegisteredAsync(ct);
        // Keep the token actually sent so that a 401 only clears the token if no other call has
        // replaced it meanwhile.
        var usedToken = _state.DeviceToken;

        // A request message cannot be sent twice, so the factory builds a fresh one here and again
        // for the retry.
        var request = build();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", usedToken);
        var res = await _http.SendAsync(request, ct);

        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            res.Dispose();
            Log.Write("Jeton refusé par le site (401) : réenregistrement.");
            await _registerLock.WaitAsync(ct);
            try
            {
                // Un autre appel peut déjà avoir remplacé le jeton pendant notre attente : n'effacer
                // que si celui qu'on vient d'utiliser est encore en place.
                if (_state.DeviceToken == usedToken)
                {
                    _state.DeviceToken = null;
                    // Totals cached for the revoked token are dropped so the counter does not show
                    // another PC's data.
                    _state.LastMe = null; // compteur/site d'un autre PC : ne plus les afficher
                    _state.Save();
                }
            }
            finally
            {
                _registerLock.Release();
            }
            // This registers a new device if the token was cleared above, or returns at once if
            // another call already did.
            await EnsureRegisteredAsync(ct);

            // The retry happens only once. If the new token is also refused, that second 401 goes
            // back to the caller unchanged.
            request = build();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _state.DeviceToken);
            res = await _http.SendAsync(request, ct);
        }
        return res;
    }

    public async Task<string> GetLinkUrlAsync(CancellationToken ct = default)
    {
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/link-code")), ct);
        if (!res.IsSuccessStatusCode)
            throw new ApiException($"Lien indisponible ({(int)res.StatusCode})", res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<LinkResponse>(Json, ct)
                   ?? throw new ApiException("Réponse vide");
        return body.Url;
    }

    public async Task<CachedMe> GetMeAsync(CancellationToken ct = default)
    {
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Url("/api/v1/me")), ct);
        if (!res.IsSuccessStatusCode)
            throw new ApiException($"Stats indisponibles ({(int)res.StatusCode})", res.StatusCode);
        // An empty JSON body (null) becomes an empty CachedMe rather than an error.
        return await res.Content.ReadFromJsonAsync<CachedMe>(Json, ct) ?? new CachedMe();
    }

    /// <summary>Saison en cours (et prochaine) : dates, multiplicateurs, butin — pour la bannière d'évènement. Null si indispo.</summary>
    public async Task<SeasonInfo?> GetSeasonAsync(CancellationToken ct = default)
    {
        // Season and version are fetched without a bearer token and without registering first. Any
        // failure status yields null instead of an exception.
        using var res = await _http.GetAsync(Url("/api/v1/saison"), ct);
        if (!res.IsSuccessStatusCode) return null;
        return await res.Content.ReadFromJsonAsync<SeasonInfo>(Json, ct);
    }

    /// <summary>Dernière version du compteur disponible (mise à jour auto). Null si indispo.</summary>
    public async Task<VersionInfo?> GetVersionAsync(CancellationToken ct = default)
    {
        using var res = await _http.GetAsync(Url("/api/v1/version"), ct);
        if (!res.IsSuccessStatusCode) return null;
        return await res.Content.ReadFromJsonAsync<VersionInfo>(Json, ct);
    }

    /// <summary>Télécharge le compteur publié sur le site dans un fichier.</summary>
    public async Task DownloadExeAsync(string destination, CancellationToken ct = default)
    {
        // A separate client is used because the shared one times out after 20 seconds, too short
        // for the executable. This client sends only the User-Agent, with no version header and no
        // token.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CompteurDeCoffres", AppState.Version));
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // file in memory.
        using var res = await http.GetAsync(Url("/telecharger"), HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        using var input = await res.Content.ReadAsStreamAsync(ct);
        // FileMode.Create overwrites any existing file at the destination.
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, ct);
    }

    /// <summary>Fichier mis en ligne sur le site ; null si indispo.</summary>
    public async Task<byte[]?> DownloadAsync(string path, CancellationToken ct = default)
    {
        using var res = await _http.GetAsync(Url(path), ct);
        return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync(ct) : null;
    }

    /// <summary>Enregistre le total de départ et renvoie les totaux du site. Conflict si le PC n'est pas encore lié.</summary>
    public async Task<CachedMe> SetStartingTotalAsync(long total, CancellationToken ct = default)
    {
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/starting-total"))
        {
            Content = JsonContent.Create(new { total }, options: Json)
        }, ct);

        // Conflict is tested before the generic failure so that an unlinked PC gets the linking
        // instructions.
        if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw new ApiException("Lie d'abord ce PC à ton profil (menu → Lier ce PC à mon profil).", res.StatusCode);
        if (!res.IsSuccessStatusCode)
            throw new ApiException($"Enregistrement impossible ({(int)res.StatusCode})", res.StatusCode);

        return await res.Content.ReadFromJsonAsync<CachedMe>(Json, ct) ?? new CachedMe();
    }

    /// <summary>Retourne true si la partie a été ajoutée, plus les totaux renvoyés par le site pour mise à jour immédiate du compteur.</summary>
    public async Task<(bool Added, CachedMe? Me)> UploadAsync(MatchSummary match, CancellationToken ct = default)
    {
        using var res = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Url("/api/v1/matches"))
        {
            Content = JsonContent.Create(match, options: Json)
        }, ct);

        // The raw response text of a 400 goes into the message so the site's reason is shown.
        if (res.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            throw new ApiException("Partie refusée par le site : " + text, res.StatusCode);
        }
        if (!res.IsSuccessStatusCode)
            throw new ApiException($"Envoi impossible ({(int)res.StatusCode})", res.StatusCode);

        var body = await res.Content.ReadFromJsonAsync<UploadResponse>(Json, ct);
        // The match counts as added only when the status is exactly "added". An empty body gives
        // (false, null).
        return (body?.Status == "added", body?.Me);
    }

    private record RegisterResponse(long DeviceId, string Token);
    private record LinkResponse(string Url, DateTime ExpiresAt, bool Linked);
    private record UploadResponse(string? Status, CachedMe? Me);
    public record SeasonSlot(DateTime Debut, DateTime Fin, string? Note, double? MultiplicateurJeton = null, bool MultiplicateurMax = false);
    public record SeasonLoot(string Nom, double Normal, double? HeureTresor, bool Jeton = false, string? Image = null);
    public record SeasonInfo(string? Titre, SeasonSlot? EnCours, SeasonSlot? Prochaine, List<SeasonLoot>? Butin, string? Filigrane = null);
    public record VersionInfo(string? Latest, string? DownloadUrl, string? Sha256, long? Size);
}
