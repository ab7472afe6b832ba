using System.Net;
using System.Security.Cryptography;
using Signage.Cloud.Google;
using Signage.Cloud.Local;
using Signage.Cloud.PCloud;
using Signage.Core.Contracts;
using Signage.Core.Licensing;
using Signage.Core.Models;
using Signage.Core.Sync;
using Signage.Storage.Sqlite;
using Signage.Weather;

namespace Signage.Player;

/// <summary>
/// Composition root: assembles the player's services from configuration and safe-default
/// fallbacks, so the display host never runs without storage, staging, settings and a logger.
/// </summary>
public sealed class AppServices : IAsyncDisposable
{
    /// <summary>Opens the player outbound handler: no redirects, full decompression.</summary>
    public static SocketsHttpHandler CreateProviderHandler() => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
    };

    /// <summary>A provider-bound <see cref="HttpClient"/> over <see cref="CreateProviderHandler"/>.</summary>
    public static HttpClient CreateProviderHttpClient() => new(CreateProviderHandler());

    /// <summary>
    /// Owned resources released by DisposeAsync; filled only after a successful build, so a failed
    /// build never hands them to an instance.
    /// </summary>
    private readonly List<IDisposable> _disposables = new();

    /// <summary>
    /// Cloud-provider factories. Each receives a client and an app diagnostic sink, and returns
    /// the registration wired to the provider's failure telemetry.
    /// </summary>
    public static IList<CloudProviderFactory> ProviderFactories { get; } =
    [
        (http, log) =>
        {
            // The diagnostic lambda tags every message with the provider key before it reaches the
            // app log.
            var provider = new GoogleDriveLinkProvider(
                http, diagnostics: message => log("gdrive", message));
            // The failure accessor reads the provider's current LastFailureMessage at call time,
            // not a snapshot taken at registration.
            return new CloudProviderRegistration(provider, () => provider.LastFailureMessage);
        },
        (http, log) =>
        {
            var provider = new PCloudLinkProvider(
                http, diagnostics: message => log("pcloud", message));
            return new CloudProviderRegistration(provider, () => provider.LastFailureMessage);
        },
    ];

    private AppServices(
        AppPaths paths,
        IClock clock,
        IDeviceIdentity identity,
        IMediaValidator validator,
        SqlitePlaylistStore playlistStore,
        SqliteLicenseStore licenseStore,
        SettingsStore settings,
        FileSystemStagingArea staging,
        IReadOnlyList<CloudProviderRegistration> registrations,
        SyncEngine sync,
        LicenseFileHandler licenseFiles,
        ILicenseVerifier licenseVerifier,
        TrialPolicy trial,
        IWeatherProvider? weather,
        ILocationResolver? locations,
        MaintenanceAccess maintenance,
        RotatingFileLogger log,
        BeaconChecker beacon)
    {
        Paths = paths;
        Clock = clock;
        Identity = identity;
        Validator = validator;
        PlaylistStore = playlistStore;
        LicenseStore = licenseStore;
        Settings = settings;
        Staging = staging;
        Registrations = registrations;
        // Providers keeps the registration order, which decides which provider claims a URL first
        // in BuildSourceConfigAsync.
        Providers = [.. registrations.Select(r => r.Provider)];
        Sync = sync;
        LicenseFiles = licenseFiles;
        LicenseVerifier = licenseVerifier;
        Trial = trial;
        Weather = weather;
        Locations = locations;
        Maintenance = maintenance;
        Log = log;
        Beacon = beacon;
    }

    public AppPaths Paths { get; }

    public IClock Clock { get; }

    public IDeviceIdentity Identity { get; }

    public IMediaValidator Validator { get; }

    public SqlitePlaylistStore PlaylistStore { get; }

    public SqliteLicenseStore LicenseStore { get; }

    public SettingsStore Settings { get; }

    public FileSystemStagingArea Staging { get; }

    public IReadOnlyList<ICloudFolderProvider> Providers { get; }

    /// <summary>
    /// Cloud-provider registrations with close-time failure telemetry and app-diagnostic
    /// logging.
    /// </summary>
    public IReadOnlyList<CloudProviderRegistration> Registrations { get; }

    public SyncEngine Sync { get; }

    /// <summary>
    /// The player's signed-license file handler: validates and installs license files
    /// through the deployment's issuer gate.
    /// </summary>
    public LicenseFileHandler LicenseFiles { get; }

    /// <summary>
    /// The deployment's license gate; the same gate the license-file handler
    /// and trial policy use.
    /// </summary>
    public ILicenseVerifier LicenseVerifier { get; }

    /// <summary>
    /// The trial policy.
    /// </summary>
    public TrialPolicy Trial { get; }

    /// <summary>
    /// The optional licensing beacon.
    /// </summary>
    public BeaconChecker Beacon { get; }

    /// <summary>Weather slide provider; <see langword="null"/> until the gazetteer dataset is supplied.</summary>
    public IWeatherProvider? Weather { get; }

    /// <summary>ZIP location resolver over the gazetteer dataset; <see langword="null"/> until supplied.</summary>
    public ILocationResolver? Locations { get; }

    public MaintenanceAccess Maintenance { get; }

    public RotatingFileLogger Log { get; }

    /// <summary>
    /// Builds player services: an explicit configured cache root (default under the app-owned
    /// root), local Sqlite/file storage, the supplied media validator, file-system
    /// staging, licensing, and the cloud-provider registry.
    /// </summary>
    public static async Task<AppServices> CreateAsync(
        AppPaths paths,
        IClock clock,
        IDeviceIdentity identity,
        IMediaValidator validator,
        // A factory, one client per provider, so no single client is shared across providers.
        Func<HttpClient> http,
        TrustedIssuerKeys? issuerKeys = null,
        CancellationToken ct = default,
        IBeaconClient? beaconClient = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(validator);
        ArgumentNullException.ThrowIfNull(http);

        paths.EnsureCreated();

        // Startup failures append to the local log rather than a console sink.
        var log = new RotatingFileLogger(Path.Combine(paths.LogRoot, "player.log"), now: () => clock.UtcNow);
        // Collects everything BuildAsync opens, so the catch below can release it when composition
        // throws partway.
        var disposables = new List<IDisposable>();
        try
        {
            return await BuildAsync(
                paths, clock, identity, validator, http, issuerKeys, log, disposables, ct, beaconClient).ConfigureAwait(false);
        }
        catch
        {
            // A composition failure must not leak locally opened resources: created clients,
            // keys and the log file would otherwise survive the failed build.
            foreach (var disposable in disposables)
            {
                // Only resources added before the failure are disposed; anything constructed after
                // the throwing step never existed.
                disposable.Dispose();
            }

            // The log is disposed last, after the other resources, and the original exception is
            // rethrown unchanged.
            log.Dispose();
            throw;
        }
    }

    private static async Task<AppServices> BuildAsync(
        AppPaths paths,
        IClock clock,
        IDeviceIdentity identity,
        IMediaValidator validator,
        Func<HttpClient> http,
        TrustedIssuerKeys? issuerKeys,
        RotatingFileLogger log,
        List<IDisposable> disposables,
        CancellationToken ct,
        IBeaconClient? beaconClient)
    {
        var settingsKeyValues = new SqliteSettingsStore(paths.DatabasePath);
        await settingsKeyValues.EnsureCreatedAsync(ct).ConfigureAwait(false);
        var settings = new SettingsStore(settingsKeyValues);
        var configured = await settings.LoadAsync(ct).ConfigureAwait(false);

        // A blank or whitespace configured root falls back to the app-owned default, the same rule
        // as CacheMaintenance.ResolveCacheRoot, so playback and cache clearing agree on one
        // folder.
        var cacheRoot = string.IsNullOrWhiteSpace(configured.CacheRoot) ? paths.CacheRoot : configured.CacheRoot;
        var playlistStore = new SqlitePlaylistStore(
            paths.DatabasePath,
            Path.Combine(cacheRoot, "assets"),
            clock);
        await playlistStore.EnsureCreatedAsync(ct).ConfigureAwait(false);

        // The license store shares the player database. It backs both the signed-license
        // file handler and the trial policy.
        var licenseStore = new SqliteLicenseStore(paths.DatabasePath, clock);
        await licenseStore.EnsureCreatedAsync(ct).ConfigureAwait(false);

        var staging = new FileSystemStagingArea(cacheRoot);

        // The player verifies the production issuer key by default unless
        // the caller supplies its own issuer keys. Key selection happens before any client
        // construction.
        TrustedIssuerKeys issuerBundle;
        // Caller-supplied keys stay owned by the caller and are not added to disposables; only the
        // production key created here is released at disposal.
        if (issuerKeys is not null)
        {
            issuerBundle = issuerKeys;
        }
        else
        {
            var productionKey = ProductionIssuerKeys.CreateKey();
            disposables.Add(productionKey);
            issuerBundle = ProductionIssuerKeys.CreateBundle(productionKey);
        }

        // The audience string passed here is the same verifier instance shared by license files,
        // trial and beacon, so all three accept the same tokens.
        var verifier = new JwsLicenseVerifier(issuerBundle, "obrania-signage-player", clock);
        var licenseFiles = new LicenseFileHandler(verifier, licenseStore, identity, clock);
        var beaconStore = new FileBeaconStateStore(Path.Combine(paths.Root, "beacon-state.json"));
        var trial = new TrialPolicy(clock, licenseStore, licenseStore, verifier, identity, beaconStore);
        // A supplied beacon client is used as is and its lifetime stays with the caller; only a
        // client built here gets an HttpClient owned by these services.
        if (beaconClient is null)
        {
            var beaconHttp = http();
            disposables.Add(beaconHttp);
            beaconClient = new HttpBeaconClient(beaconHttp);
        }

        var beacon = new BeaconChecker(beaconClient, issuerBundle, beaconStore, licenseStore, verifier, identity, clock);

        var registrations = new List<CloudProviderRegistration>();
        foreach (var factory in ProviderFactories)
        {
            // Each factory gets a fresh client, so providers never share handler state or default
            // headers.
            var client = http();
            disposables.Add(client);
            var registration = factory(client, log.Write);
            registrations.Add(registration);
            // Providers that hold their own resources are disposed with the services; others rely
            // on their client being disposed.
            if (registration.Provider is IDisposable provider)
            {
                disposables.Add(provider);
            }
        }

        // The local provider is added last with no failure telemetry, so cloud providers get the
        // first chance to resolve a URL.
        registrations.Add(new CloudProviderRegistration(new LocalFolderProvider(), static () => null));
        var sync = new SyncEngine(
            [.. registrations.Select(r => r.Provider)],
            playlistStore,
            validator,
            staging,
            clock,
            licenseFiles);

        IWeatherProvider? weather = null;
        ILocationResolver? locations = null;
        // Without the gazetteer both Weather and Locations stay null and no weather client is
        // created.
        if (File.Exists(paths.GazetteerPath))
        {
            locations = await UsZipCityLocationResolver.LoadAsync(
                paths.GazetteerPath, "GeoNames.org (CC BY 4.0)", ct).ConfigureAwait(false);

            // The weather client is player-created.
            var weatherHttp = http();
            weather = new NwsWeatherProvider(weatherHttp, clock);
            // Registered only after the provider is built; if the constructor throws, this client
            // is not in disposables.
            disposables.Add(weatherHttp);
        }
        else
        {
            log.Write("weather", "ZIP gazetteer not found; weather slide unavailable until the dataset ships with the app.");
        }

        var maintenance = new MaintenanceAccess(settings, clock, paths.Root);
        var services = new AppServices(
            paths, clock, identity, validator, playlistStore, licenseStore, settings, staging, registrations, sync, licenseFiles, verifier, trial, weather, locations, maintenance, log, beacon);

        // The locally created clients, keys and providers remain owned by the services and
        // release at service disposal.
        services._disposables.AddRange(disposables);

        return services;
    }

    /// <summary>
    /// Resolves the configured source URLs into a source configuration using the registered
    /// providers: each URL goes to the first provider that resolves it; URLs no
    /// provider resolves are skipped.
    /// </summary>
    public async Task<SignageSourceConfig> BuildSourceConfigAsync(PlayerSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var folders = new List<CloudFolderRef>();
        foreach (var url in settings.FolderUrls)
        {
            foreach (var provider in Providers)
            {
                // Providers are asked in order and the first non-null result wins; a URL no
                // provider resolves is dropped without error, so the result may hold fewer folders
                // than FolderUrls.
                var folder = await provider.TryResolveFolderAsync(url, ct).ConfigureAwait(false);
                if (folder is not null)
                {
                    folders.Add(folder);
                    break;
                }
            }
        }

        return new SignageSourceConfig(folders);
    }

    /// <summary>
    /// Composes every registered provider's close-time failure message into one diagnostic
    /// string. <see langword="null"/> when no provider reported a failure.
    /// </summary>
    public string? CollectProviderFailureMessage()
    {
        var messages = Registrations
            .Select(r => r.LastFailureMessage())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .ToList();

        // Example: messages "timeout" and "403" give "timeout | 403"; blank or null messages are
        // left out entirely.
        return messages.Count == 0 ? null : string.Join(" | ", messages);
    }

    public ValueTask DisposeAsync()
    {
        foreach (var disposable in _disposables)
        {
            disposable.Dispose();
        }

        // Cleared so a second DisposeAsync does not dispose the same resources twice.
        _disposables.Clear();
        Log.Dispose();
        return ValueTask.CompletedTask;
    }
}
