/*
 * Runs a background loop over the game's replay folder. It detects a match ending from the newest
 * replay's header, retries queued uploads, analyses new or changed replays, uploads their
 * summaries, and refreshes stats and season data on timers, raising events for the UI. Start
 * creates the folder watcher and the loop. WakeUp, called by the watcher or by other code, cuts
 * short the loop's five-second pause. A per-file fingerprint of size, write time and status in
 * AppState.Files keeps finished replays from being analysed again. _scanLock serialises the flush
 * and the scan between the loop and RefreshNowAsync.
 */
using System.Net;
using System.Runtime;
using Coffres.ReplayReader;

namespace Coffres.Client;

/// <summary>
/// Surveille les replays Fortnite : dès qu'une partie se termine ou qu'un nouveau
/// replay apparaît, l'analyse l'envoie au serveur, puis expose les stats.
/// </summary>
public sealed class ReplayWorker : IDisposable
{
    private readonly AppState _state;
    private readonly ApiClient _api;
    private FileSystemWatcher? _watcher;
    private Task? _loop;
    /// <summary>
    /// Volatile because watcher callbacks and callers set it from other threads while the loop
    /// reads and clears it.
    /// </summary>
    private volatile bool _forceScan;

    public event Action<MatchSummary, bool>? MatchProcessed;
    public event Action<CachedMe>? StatsUpdated;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Written only by CheckLiveMatch, so it changes only when the loop or a refresh polls the
    /// newest replay.
    /// </summary>
    private bool _inMatch;
    public bool InMatch => _inMatch;
    public event Action<bool>? MatchStateChanged;

    public event Action<ApiClient.SeasonInfo?>? SeasonUpdated;

    // Révocation propre : on annule la boucle, on ne ferme jamais le signal sous ses pieds.
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts at zero, so waits time out unless WakeUp released it. Several releases add up,
    /// letting that many later waits return at once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    public ReplayWorker(AppState state, ApiClient api)
    {
        _state = state;
        _api = api;
    }

    public void Start()
    {
        TryStartWatcher();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    public void WakeUp()
    {
        _forceScan = true;
        _wake.Release();
    }

    private void TryStartWatcher()
    {
        // Returns when a watcher already exists or the folder is missing. The loop calls this on
        // every pass, so the watcher appears once the folder is created.
        if (_watcher is not null || !Directory.Exists(DemosFolder))
            return;
        // Only Created and Renamed wake the loop. A replay that grows in place is picked up by the
        // 45-second periodic scan.
        _watcher = new FileSystemWatcher(DemosFolder, "*.replay")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Created += (_, _) => WakeUp();
        _watcher.Renamed += (_, _) => WakeUp();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // MinValue makes the scan, the stats refresh and the season refresh all due on the first
        // pass.
        var nextScan = DateTime.MinValue;
        var lastStats = DateTime.MinValue;
        var lastSeason = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                TryStartWatcher();
                // Maintenance runs when a match has just ended, when a wake was forced, or when 45
                // seconds have passed. The flag is cleared before the run, so a WakeUp during it
                // sets the flag again and triggers one more run.
                if (CheckLiveMatch() || _forceScan || DateTime.UtcNow >= nextScan)
                {
                    _forceScan = false;
                    await RunHeavyMaintenanceAsync(ct);
                    nextScan = DateTime.UtcNow.AddSeconds(45);
                }

                if (DateTime.UtcNow - lastStats > TimeSpan.FromMinutes(30))
                {
                    // The timestamp is set before the await, so a failed refresh waits a full
                    // interval before it is tried again.
                    lastStats = DateTime.UtcNow;
                    await RefreshStatsAsync(ct);
                }

                if (DateTime.UtcNow - lastSeason > TimeSpan.FromMinutes(60))
                {
                    lastSeason = DateTime.UtcNow;
                    await RefreshSeasonAsync(ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure is shown as an offline status, and the loop keeps going.
                StatusChanged?.Invoke("Hors ligne : " + ex.Message);
            }

            // Waits up to five seconds, or less if a release is pending; cancellation ends the
            // loop.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // Signal léger : vérifie la fin de partie en lisant seulement l'en-tête du
    // replay le plus récent. Pas de parsing, pas d'envoi — coût négligeable.
    private bool CheckLiveMatch()
    {
        var wasInMatch = _inMatch;
        bool inMatch = false;
        if (Directory.Exists(DemosFolder))
        {
            var latest = new DirectoryInfo(DemosFolder).EnumerateFiles("*.replay")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            // Counts as in a match only if the newest replay changed in the last three minutes and
            // its header reports it as live. An unreadable header (null) counts as not in a match.
            inMatch = latest is not null
                && DateTime.UtcNow - latest.LastWriteTimeUtc < TimeSpan.FromMinutes(3)
                && ReplayHeader.IsLive(latest.FullName) == true;
        }
        // True only on the transition from in a match to out of one, which forces an immediate
        // scan in the loop.
        var matchEnded = wasInMatch && !inMatch;
        if (inMatch != _inMatch)
        {
            _inMatch = inMatch;
            MatchStateChanged?.Invoke(inMatch);
            StatusChanged?.Invoke(inMatch ? "Partie en cours : comptage à la fin" : "Partie terminée, analyse...");
        }
        return matchEnded;
    }

    public async Task<CachedMe?> RefreshNowAsync()
    {
        // Uses the worker's own token and shares _scanLock with the loop. Exceptions reach the
        // caller, and the result is whatever RefreshStatsAsync stored.
        var ct = _cts.Token;
        await RunHeavyMaintenanceAsync(ct);
        await RefreshStatsAsync(ct);
        await RefreshSeasonAsync(ct);
        return _state.LastMe;
    }

    public static string ImagesFolder => Path.Combine(AppState.Folder, "images");

    private async Task RefreshSeasonAsync(CancellationToken ct)
    {
        var season = await _api.GetSeasonAsync(ct);
        // A null season gives an empty loop, and SeasonUpdated still fires with null.
        foreach (var reward in season?.Butin ?? [])
        {
            if (reward.Image is not { } url)
                continue;
            // Une seule image par fichier de l'API.
            var file = Path.Combine(ImagesFolder, Path.GetFileName(url));
            if (File.Exists(file))
                continue;
            try
            {
                var bytes = await _api.DownloadAsync(url, ct);
                // A null or empty download writes nothing, so the next season refresh tries again.
                if (bytes is { Length: > 0 })
                {
                    Directory.CreateDirectory(ImagesFolder);
                    await File.WriteAllBytesAsync(file, bytes, ct);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Write("Image de récompense non téléchargée", ex);
            }
        }
        SeasonUpdated?.Invoke(season);
    }

    public async Task RefreshStatsAsync(CancellationToken ct = default)
    {
        var me = await _api.GetMeAsync(ct);
        _state.LastMe = me;
        _state.Save();
        StatsUpdated?.Invoke(me);
        // The status is left alone during a match so the in-match message stays visible.
        if (!_inMatch)
            StatusChanged?.Invoke(me.Linked ? "En attente de la prochaine partie" : "PC non lié");
    }

    private async Task RunHeavyMaintenanceAsync(CancellationToken ct)
    {
        await _scanLock.WaitAsync(ct);
        try
        {
            await FlushPendingAsync(ct);
            await ScanAsync(ct);
        }
        finally { _scanLock.Release(); }
    }

    private async Task FlushPendingAsync(CancellationToken ct)
    {
        // The queue is first-in first-out. The head is removed only after a success or a 400
        // response. Any other failure stops the flush and keeps the order, and a cancellation
        // propagates because the filter excludes it.
        while (_state.PendingUploads.Count > 0)
        {
            var summary = _state.PendingUploads[0];
            try
            {
                var (_, me) = await _api.UploadAsync(summary, ct);
                _state.PendingUploads.RemoveAt(0);
                if (me is not null)
                {
                    _state.LastMe = me;
                    StatsUpdated?.Invoke(me);
                }
                _state.Save();
            }
            catch (ApiException ex) when (ex.Status == HttpStatusCode.BadRequest)
            {
                _state.PendingUploads.RemoveAt(0);
                _state.Save();
            }
            catch when (!ct.IsCancellationRequested)
            {
                // Site injoignable : la tête reste en place et l'analyse des replays suit.
                break;
            }
        }
    }

    private async Task ScanAsync(CancellationToken ct)
    {
        if (!Directory.Exists(DemosFolder))
        {
            StatusChanged?.Invoke("Dossier des replays introuvable : active les replays dans Fortnite");
            return;
        }

        // Oldest first, so uploads follow the order in which matches were played.
        var files = new DirectoryInfo(DemosFolder).GetFiles("*.replay")
            .OrderBy(f => f.LastWriteTimeUtc).ToList();

        var existing = files.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Drops records for replays no longer in the folder, so AppState.Files only holds present
        // files.
        foreach (var k in _state.Files.Keys.Where(k => !existing.Contains(k)).ToList()) _state.Files.Remove(k);

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Reloads size and time, since earlier awaits in this loop may have left the listing
            // stale.
            file.Refresh();
            // Les replays antérieurs à l'installation ne sont pas importés par défaut.
            if (!_state.ImportOldReplays && file.LastWriteTimeUtc < _state.InstalledAtUtc) continue;

            _state.Files.TryGetValue(file.Name, out var rec);
            // Skips only files whose fingerprint is unchanged and whose status is final. "retry"
            // and "incomplete" are analysed again, and any change in size or write time
            // re-analyses even a "done" file.
            if (rec is not null && rec.Size == file.Length && rec.MtimeTicks == file.LastWriteTimeUtc.Ticks
                && rec.Status is "done" or "skipped" or "error") continue;

            // Ne jamais analyser tant que Fortnite écrit encore le fichier : un replay
            // incomplet produit des compteurs faux.
            bool? live = ReplayHeader.IsLive(file.FullName);
            if (live == true)
            {
                // A header still marked live after two hours without writes is marked "error", so
                // it is skipped until the file changes.
                if (DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromHours(2))
                {
                    _state.Files[file.Name] = new FileRecord
                    {
                        Size = file.Length, MtimeTicks = file.LastWriteTimeUtc.Ticks, Status = "error",
                    };
                    _state.Save();
                }
                continue;
            }
            // En-tête illisible + fichier trop neuf : laisser Fortnite finir d'écrire
            // avant d'en prendre l'empreinte définitive.
            if (live is null && DateTime.UtcNow - file.LastWriteTimeUtc < TimeSpan.FromSeconds(20)) continue;

            // The fingerprint is stored before analysis so every later status applies to the
            // current size and time. Attempts is not reset when the file changes.
            if (rec is null) rec = new FileRecord();
            rec.Size = file.Length;
            rec.MtimeTicks = file.LastWriteTimeUtc.Ticks;
            _state.Files[file.Name] = rec;

            StatusChanged?.Invoke("Analyse de la partie...");
            MatchSummary? summary;
            try
            {
                summary = await Task.Run(() => ChestAnalyzer.Analyze(file.FullName), ct);
            }
            catch (Exception ex) when (ex.Message.Contains("not yet marked as completed", StringComparison.OrdinalIgnoreCase))
            {
                // Recognised only by message text. "incomplete" is not final, so the next scan
                // tries this replay again.
                rec.Status = "incomplete";
                _state.Save();
                continue;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Ne pas figer définitivement un replay : Fortnite peut encore le
                // verrouiller ou l'avoir écrit au-delà du point de lecture initial.
                rec.Attempts++;
                // Example: the first and second failures give "retry", and the third gives
                // "error", which stops further attempts while the file stays unchanged.
                rec.Status = rec.Attempts >= 3 ? "error" : "retry";
                _state.Save();
                continue;
            }
            finally
            {
                // This runs on every exit from the try, including the continue statements in the
                // catch blocks.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // L'analyse a grossi le LOH ; on le dégonfle tout de suite.
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            }

            if (summary is null)
            {
                // Pas de coffre spawné dans ce replay (partie trop courte) : rien à envoyer.
                rec.Status = "skipped";
                _state.Save();
                continue;
            }

            // Set before the upload, so a failed upload goes to PendingUploads and the replay
            // itself is not analysed again.
            rec.Status = "done";
            bool sent = false;
            CachedMe? me = null;
            try
            {
                (_, me) = await _api.UploadAsync(summary, ct);
                sent = true;
                if (me is not null)
                {
                    _state.LastMe = me;
                    StatsUpdated?.Invoke(me);
                }
            }
            catch (ApiException ex) when (ex.Status == HttpStatusCode.BadRequest)
            {
                // Replay invalide pour l'API : inutile de réessayer.
                sent = true;
            }
            catch when (!ct.IsCancellationRequested)
            {
                // Queued uploads are retried by FlushPendingAsync at the start of the next
                // maintenance run.
                _state.PendingUploads.Add(summary);
            }

            // The last-match figures are updated whether or not the upload succeeded.
            _state.LastMatchOpened = summary.Opened;
            _state.LastMatchDestroyed = summary.Destroyed;
            _state.LastMatchAtUtc = DateTime.UtcNow;
            _state.Save();
            MatchProcessed?.Invoke(summary, sent);
        }

        if (!_inMatch)
            StatusChanged?.Invoke(_state.LastMe?.Linked == false ? "PC non lié" : "En attente de la prochaine partie");
    }

    public void Dispose()
    {
        // Cancelling first makes the loop's pending wait throw and exit. The wait is limited to
        // three seconds, and its exceptions are ignored before the token source is disposed.
        _cts.Cancel();
        _watcher?.Dispose();
        try { _loop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        _cts.Dispose();
    }

    /// <summary>
    /// Computed once from the local application data folder. Every folder check, the watcher and
    /// the scans use this path.
    /// </summary>
    public static string DemosFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FortniteGame", "Saved", "Demos");
}
