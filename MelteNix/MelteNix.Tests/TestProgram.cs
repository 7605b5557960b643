/*
 * Builds a single container for the whole test run on first use. It points the data and log
 * folders into a fresh temporary directory, then registers the event aggregator, logger, data
 * store, loaded user settings manager and licensing clients. Events and DataStore resolve from
 * that shared container, so every test sees the same aggregator and store. Parallel runs are
 * switched off so tests sharing the container and the pipe name run one at a time. Eventually
 * polls a condition until it holds or a deadline passes.
 */
using LanviTia.TenDukeClients.Services.Clients;
using MelteNix.Common;
using MelteNix.Interfaces;
using MelteNix.Logging;
using MelteNix.Services;
using MelteNix.Settings;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelteNix.Tests;

/// <summary>
/// Joins MelteNix's services as App.RegisterTypes does, on the Prism stand-in's container, with
/// the data folder in a temporary directory. One container serves the test run, as one serves
/// the program.
/// </summary>
internal static class TestProgram
{
    /// <summary>
    /// Each run gets a new temporary subdirectory, so files from earlier runs are not read.
    /// </summary>
    public static readonly string DataDir = Directory.CreateTempSubdirectory("meltenix").FullName;
    private static UnityContainerExtension? _container;

    public static IContainerProvider Container
    {
        get
        {
            // The lock ensures that two first calls build only one container.
            lock (DataDir)
            {
                if (_container != null)
                    return _container;

                // The folders are set before the settings manager is created, so userSettings.json
                // and the logs land in the temporary directory.
                StreamingScoreboardConstants.DataDir = DataDir;
                ClientLogger.LogDataDir = Path.Combine(DataDir, "Logs");
                var container = new UnityContainerExtension();
                // Registered with the locator so code that resolves through ContainerLocator finds
                // this container.
                ContainerLocator.SetContainerExtension(container);
                container.RegisterSingleton<IEventAggregator, EventAggregator>();
                var userSettingsMgr = new SettingsManager<UserSettings>("userSettings.json");
                userSettingsMgr.LoadSettings();
                container.RegisterSingleton<IClientLogger, ClientLogger>();
                container.RegisterSingleton<DataStoreService>();
                container.RegisterInstance(userSettingsMgr);
                // The factories run on first resolve. The API client gets the same singleton auth
                // client from the provider.
                container.RegisterSingleton<TenDukeAuthClient>(_ => new TenDukeAuthClient(null, "https://id.fabrikam.example", "YOUR_CLIENT_ID", "Software\\LanviTia\\MelteNix", "http://localhost:*/oidc-cb", null, true))
                    .RegisterSingleton<TenDukeApiClient>(provider => new TenDukeApiClient("https://id.fabrikam.example", provider.Resolve<TenDukeAuthClient>()));
                // The field is set only after every registration, so a later call never returns a
                // half-built container.
                return _container = container;
            }
        }
    }

    public static IEventAggregator Events => Container.Resolve<IEventAggregator>();

    public static DataStoreService DataStore => Container.Resolve<DataStoreService>();

    /// <summary>
    /// Checks the condition every 20 ms on the calling thread. With the default ten seconds that is
    /// about 500 checks before a TimeoutException.
    /// </summary>
    public static void Eventually(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not come true");
            Thread.Sleep(20);
        }
    }
}
