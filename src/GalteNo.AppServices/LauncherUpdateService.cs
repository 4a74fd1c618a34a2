/*
 * Keeps the launcher up to date from a signed release feed and publishes every step through
 * Changed and its status properties. Start loads the stored switches and then runs CheckAsync
 * every six hours on the injected clock. CheckAsync fetches the feed and its signature, verifies
 * them and picks the newest release above CurrentVersion. DownloadAsync streams the chosen package
 * or delta into StagingFolder, hashing it as it goes, and marks it Ready only when the digest
 * matches. StartInstall then hands the staged file to a copy of the setup program. CheckAsync and
 * DownloadAsync share one gate, so a check never runs in the middle of a download.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using GalteNo.Domain.Account;
using GalteNo.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Reads the signed release feed from the site (<c>launcher/releases.json</c> beside
/// <c>Website:BaseUrl</c>, its signature in <c>releases.json.sig</c>, checked against
/// <c>LauncherUpdate:PublicKey</c>), stages the delta or the full package with its digest checked,
/// and hands it to the setup program's update mode.
/// </summary>
internal sealed class LauncherUpdateService : ILauncherUpdateService
{
    /// <summary>
    /// The name of the HttpClient that both the feed request and the package download ask the
    /// factory for.
    /// </summary>
    public const string ClientName = "launcher-update";
    /// <summary>
    /// Both switch keys hold "1" or "0" in the key-value repository.
    /// </summary>
    private const string AutoCheckKey = "launcher-update:auto-check";
    private const string IncludeBetaKey = "launcher-update:include-beta";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly IHttpClientFactory _http;
    private readonly IKeyValueRepository _keyValues;
    private readonly IAccountSessionService _session;
    private readonly TimeProvider _clock;
    private readonly ILogger<LauncherUpdateService> _logger;
    private readonly string _feedUrl;
    private readonly string? _publicKey;
    /// <summary>
    /// Admits one check or download at a time; every path releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Path of a package whose digest matched; set only after that check, and StartInstall refuses
    /// to run without it.
    /// </summary>
    private string? _staged;
    /// <summary>
    /// Read and written through Interlocked; 1 once Start has spawned the check loop.
    /// </summary>
    private int _started;

    public LauncherUpdateService(
        IHttpClientFactory http, IKeyValueRepository keyValues, IAccountSessionService session,
        IConfiguration configuration, TimeProvider clock, ILogger<LauncherUpdateService> logger)
    {
        _http = http;
        _keyValues = keyValues;
        _session = session;
        _clock = clock;
        _logger = logger;
        // Trailing slashes are trimmed before the fixed path is appended, so a base of "X/" and a
        // base of "X" both give "X/launcher/releases.json".
        _feedUrl = (configuration["Website:BaseUrl"] ?? "https://site.example").TrimEnd('/') + "/launcher/releases.json";
        _publicKey = configuration["LauncherUpdate:PublicKey"];
        var informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Build metadata after '+' is dropped: "1.4.2+abc123" becomes "1.4.2". A missing
        // attribute, or a value that trims to nothing, gives "0.0.0", so every release in the feed
        // counts as newer.
        CurrentVersion = informational?.Split('+')[0].Trim() is { Length: > 0 } version ? version : "0.0.0";
    }

    public string CurrentVersion { get; }
    public LauncherUpdateStatus Status { get; private set; } = LauncherUpdateStatus.Idle;
    public LauncherRelease? Available { get; private set; }
    public double Progress { get; private set; }
    public string? Message { get; private set; }
    public DateTime? LastCheckedUtc { get; private set; }
    public bool AutoCheck { get; private set; } = true;
    public bool IncludeBeta { get; private set; }
    public long DownloadSize { get; private set; }
    public bool DownloadIsDelta { get; private set; }

    /// <summary>Where packages are staged until the setup program has applied them.</summary>
    public static string StagingFolder { get; } = Path.Combine(Path.GetTempPath(), "GalteNoUpdate");

    public event EventHandler? Changed;

    /// <summary>The launcher runs again, so a package staged before is spent.</summary>
    public void ReportStarted()
    {
        // A package staged by this same process is still waiting to be installed, so the folder is
        // kept.
        if (_staged is not null) return;
        try
        {
            // The folder also holds the Updater.exe copy made by StartInstall. A locked file makes
            // the delete throw, and that is only logged at debug level.
            if (Directory.Exists(StagingFolder)) Directory.Delete(StagingFolder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "The old update packages could not be removed");
        }
    }

    public void Start()
    {
        // The first caller swaps 0 for 1 and goes on; any later caller gets 1 back and returns, so
        // only one loop ever runs.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            AutoCheck = await ReadSwitchAsync(AutoCheckKey, true).ConfigureAwait(false);
            IncludeBeta = await ReadSwitchAsync(IncludeBetaKey, false).ConfigureAwait(false);
            Changed?.Invoke(this, EventArgs.Empty);
            // The loop keeps ticking even while AutoCheck is off; CheckAsync returns at once in
            // that case, so turning the switch back on takes effect at the next tick.
            while (true)
            {
                await CheckAsync(manual: false).ConfigureAwait(false);
                // Waiting on the injected TimeProvider lets a fake clock advance the six hours.
                await Task.Delay(CheckEvery, _clock).ConfigureAwait(false);
            }
        });
    }

    public async Task SetIncludeBetaAsync(bool enabled)
    {
        // The property changes before the write, so the running loop sees the new value even while
        // it is being stored; if the write throws, Changed is not raised.
        IncludeBeta = enabled;
        await _keyValues.SetAsync(IncludeBetaKey, enabled ? "1" : "0").ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task SetAutoCheckAsync(bool enabled)
    {
        AutoCheck = enabled;
        await _keyValues.SetAsync(AutoCheckKey, enabled ? "1" : "0").ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task CheckAsync(bool manual, CancellationToken cancellationToken = default)
    {
        // Automatic checks obey the switch, while a manual check always runs.
        if (!manual && !AutoCheck) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A package being fetched or waiting to be installed is not replaced by a newer find.
            if (Status is LauncherUpdateStatus.Downloading or LauncherUpdateStatus.Ready) return;
            // Set clears Message, so an error left by an earlier attempt disappears when a new
            // check starts.
            Set(LauncherUpdateStatus.Checking);
            var client = _http.CreateClient(ClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, _feedUrl);
            // The account token is sent as a cookie only when a signed-in account is present. A
            // 401 or 403 then becomes NoToken instead of a general failure.
            if (_session.State == AccountState.SignedIn && _session.Current is { } account)
                request.Headers.Add("Cookie", "lorvedex_user_token=" + account.Token);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Set(LauncherUpdateStatus.NoToken, "برای دریافت به‌روزرسانی وارد حساب کاربری شوید.");
                return;
            }

            // Any other non-success status throws HttpRequestException, which the catch below
            // turns into Failed.
            response.EnsureSuccessStatusCode();
            // The raw bytes are kept because the signature is verified over exactly these bytes;
            // they are only decoded as UTF-8 afterwards.
            var feed = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var signature = await client.GetStringAsync(_feedUrl + ".sig", cancellationToken).ConfigureAwait(false);
            // Only a feed signed by the release key is believed; without the key nothing is.
            if (string.IsNullOrWhiteSpace(_publicKey) || !UpdateSigning.Verify(feed, signature, _publicKey))
            {
                Set(LauncherUpdateStatus.Failed, "فهرست نسخه‌ها امضای معتبر ندارد.");
                return;
            }

            var manifest = UpdateManifest.Parse(System.Text.Encoding.UTF8.GetString(feed));
            if (manifest is null)
            {
                Set(LauncherUpdateStatus.Failed, "فهرست نسخه‌ها خوانا نبود.");
                return;
            }

            // LastCheckedUtc moves only once a verified and readable feed has arrived; failed
            // checks leave the previous time in place.
            LastCheckedUtc = _clock.GetUtcNow().UtcDateTime;
            Available = manifest.NewestAfter(CurrentVersion, IncludeBeta);
            Set(Available is null ? LauncherUpdateStatus.UpToDate : LauncherUpdateStatus.Available);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation(ex, "The launcher update check failed");
            Set(LauncherUpdateStatus.Failed, "بررسی به‌روزرسانی ممکن نشد؛ اتصال اینترنت را بررسی کنید.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DownloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var file = string.Empty;
        try
        {
            // Without an available package, or with a download already running or staged, the call
            // does nothing.
            if (Available?.Package is not { } package || Status is LauncherUpdateStatus.Downloading or LauncherUpdateStatus.Ready) return;
            // The delta only fits the exact version it was built from.
            var delta = package.Delta is { } d && LauncherVersion.TryParse(d.From, out var from)
                        && LauncherVersion.TryParse(CurrentVersion, out var current) && from == current ? d : null;
            var (url, sha256, size) = delta is null ? (package.Url, package.Sha256, package.Size) : (delta.Url, delta.Sha256, delta.Size);
            DownloadSize = size;
            DownloadIsDelta = delta is not null;
            Progress = 0;
            Set(LauncherUpdateStatus.Downloading);

            Directory.CreateDirectory(StagingFolder);
            // The staged file is named after the release's version, with "-delta" added for a
            // delta, for example GalteNo-1.5.0-delta.zip.
            file = Path.Combine(StagingFolder, $"GalteNo-{Available.Version}{(delta is null ? string.Empty : "-delta")}.zip");
            using var response = await _http.CreateClient(ClientName)
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var output = File.Create(file))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Each chunk is hashed as it is written, so the digest is ready once the
                    // stream ends and the file never has to be read again.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Progress is the share of the size from the feed, capped at 1. For example,
                    // 40 MB of 80 MB gives 0.5; a body larger than announced stops at 1.
                    Progress = Math.Min(1, received / (double)size);
                    Changed?.Invoke(this, EventArgs.Empty);
                }
            }

            // The digest comes from the signed feed, so a package changed on the way is refused.
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                Set(LauncherUpdateStatus.Failed, "بسته‌ی دانلودشده با نسخه‌ی منتشرشده یکی نیست و کنار گذاشته شد.");
                return;
            }

            _staged = file;
            Set(LauncherUpdateStatus.Ready);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "The launcher update could not be downloaded");
            // A partial or failed file is removed, so the staging folder never holds a package
            // that was not verified.
            if (File.Exists(file)) File.Delete(file);
            Set(LauncherUpdateStatus.Failed, "دانلود به‌روزرسانی کامل نشد.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Starts the setup program in its update mode on the staged package. It waits for this
    /// process to exit, swaps the program folder and starts the launcher again. Returns why it
    /// could not start, or null.
    /// </summary>
    public string? StartInstall()
    {
        // Both conditions are needed: Ready without a staged path, or a staged path under another
        // status, does not start anything.
        if (Status != LauncherUpdateStatus.Ready || _staged is null)
            return "هنوز به‌روزرسانی‌ای آماده‌ی نصب نیست.";

        // BaseDirectory ends with a separator; trimming it passes the target to the setup program
        // as a plain folder path.
        var folder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var setup = Path.Combine(folder, "Uninstall.exe");
        if (!File.Exists(setup))
            return "برنامه‌ی نصب کنار لانچر پیدا نشد؛ نسخه‌ی تازه را از سایت نصب کنید.";

        try
        {
            // Named Updater, the setup program runs in its update mode; its own file name would
            // make it an uninstaller.
            var updater = Path.Combine(StagingFolder, "Updater.exe");
            // The copy sits in the staging folder, outside the program folder the setup program is
            // about to replace; overwrite replaces a copy left by an earlier attempt.
            File.Copy(setup, updater, overwrite: true);
            var start = new ProcessStartInfo(updater) { UseShellExecute = false };
            // ArgumentList quotes each value itself, so paths with spaces arrive intact; the
            // process id tells the setup program which process to wait for.
            foreach (var argument in new[] { "/apply", _staged, "/target", folder, "/wait", Environment.ProcessId.ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(argument);
            // Disposing the Process object only releases its handle; the setup program keeps
            // running.
            using var process = Process.Start(start);
            return process is null ? "اجرای برنامه‌ی نصب ممکن نشد." : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            _logger.LogWarning(ex, "The launcher updater could not be started");
            return "اجرای برنامه‌ی نصب ممکن نشد: " + ex.Message;
        }
    }

    private async Task<bool> ReadSwitchAsync(string key, bool fallback)
    {
        var stored = await _keyValues.GetAsync(key).ConfigureAwait(false);
        // A missing key gives the fallback; any stored value other than "1" reads as off.
        return stored is null ? fallback : stored == "1";
    }

    /// <summary>
    /// Every status change goes through here, so Changed is raised once per change and Message is
    /// reset when no message is given.
    /// </summary>
    private void Set(LauncherUpdateStatus status, string? message = null)
    {
        Status = status;
        Message = message;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
