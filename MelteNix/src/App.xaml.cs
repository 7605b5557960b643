/*
 * Starts the application on Prism with a Unity container and sets up the main window, localization
 * diagnostics and error reporting. Prism's base OnStartup runs RegisterTypes and then CreateShell,
 * so services such as the settings manager, logger, dialog service and the two 10Duke clients are
 * registered before the main window is resolved from them. After that base call, OnStartup
 * configures the Exceptionless client. It then hooks a handler that shows each reported error to
 * the user before it is sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using MelteNix.Helpers;
using MelteNix.Interfaces;
using MelteNix.Logging;
using MelteNix.Services;
using MelteNix.Settings;
using MelteNix.Views;
using Prism.Ioc;
using Prism.Unity;
using MahApps.Metro.Controls;
using WPFLocalizeExtension.Engine;
using LanviTia.WpfHelpers.Data;
using LanviTia.WpfHelpers.Helpers;
using LanviTia.WpfHelpers.Services;
using LanviTia.TenDukeClients.Services.Clients;
using Exceptionless;
using Unity;
using Unity.Lifetime;

namespace MelteNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        private readonly string _baseUri = "https://id.fabrikam.example";

        protected override Window CreateShell()
        {
            // Localization keys with no translation are written to the console rather than
            // interrupting the UI.
            LocalizeDictionary.Instance.MissingKeyEvent += Instance_MissingKeyEvent;

            Execute.InitializeWithDispatcher();
            var shell = Container.Resolve<MainWindow>();
            // The window is registered under the name "MainWindow", the same name given to the
            // DialogService in RegisterTypes. With an externally controlled lifetime, the
            // container does not dispose the window or own its lifetime.
            Container.GetContainer().RegisterInstance(typeof(MetroWindow), "MainWindow", shell, new ExternallyControlledLifetimeManager());
            return shell;
        }

        private void Instance_MissingKeyEvent(object sender, MissingKeyEventArgs e)
        {
            Console.WriteLine("Missing Key: " + e.Key);
        }

        /// <summary>
        /// Session-start and log events pass silently. Any other submitted event is shown to the
        /// user with its exception's message before it is sent.
        /// </summary>
        private void ExceptionlessOnSubmittingEvent(object sender, EventSubmittingEventArgs eventSubmittingEventArgs)
        {
            // Ignore session start and log events.
            if (eventSubmittingEventArgs.Event.IsSessionStart() || eventSubmittingEventArgs.Event.IsLog())
            {
                return;
            }

            // The client stores the exception that caused the event in the plugin context under
            // this key.
            Exception exception = eventSubmittingEventArgs.PluginContextData["@@_Exception"] as Exception;
            MessageBox.Show("A fatal error has occurred.\r\nData is being sent to Fabrikam.\r\n\r\n" + exception.Message,
                "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the main window ends the process, even if other windows such as the renderer
            // options are still open.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            ExceptionlessClient.Default.Configuration.ApiKey = "YOUR_EXCEPTIONLESS_API_KEY";
            ExceptionlessClient.Default.Configuration.SessionsEnabled = false;
            // Events that are not yet sent are queued on disk beside the application's log data.
            ExceptionlessClient.Default.Configuration.UseFolderStorage(
                Path.Combine(ClientLogger.LogDataDir, "ExceptionlessClient"));
            ExceptionlessClient.Default.Configuration.SetVersion(
                typeof(App).GetTypeInfo().Assembly.GetName().Version.ToString(3) ?? "");
            ExceptionlessClient.Default.Configuration.IncludePrivateInformation = false;
            ExceptionlessClient.Default.Configuration.IncludeMachineName = false;
            // Private information and machine name are excluded, but the Windows user name is
            // still attached as the user identity.
            ExceptionlessClient.Default.Configuration.SetUserIdentity(Environment.UserName);
            ExceptionlessClient.Default.SubmittingEvent += ExceptionlessOnSubmittingEvent;

            // Automatic capture of unhandled exceptions is registered only when no debugger is
            // attached, so debugging sessions send no reports.
            if (!Debugger.IsAttached)
            {
                ExceptionlessClient.Default.Register(false);
            }
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Settings are loaded before the instance is registered, so every consumer receives
            // the already-populated manager.
            var userSettingsMgr = new SettingsManager<UserSettings>("userSettings.json");
            userSettingsMgr.LoadSettings();

            containerRegistry.RegisterSingleton<IClientLogger, ClientLogger>();
            containerRegistry.RegisterSingleton<DataStoreService>();
            containerRegistry.RegisterInstance(userSettingsMgr);
            containerRegistry.Register<IExecute, Execute>();

            // The dialog service needs an IExecute at construction, so one is resolved from the
            // container straight away and a single instance is registered.
            var executeService = Container.Resolve<IExecute>();
            var dialogService = new DialogService(nameof(MainWindow), executeService);
            containerRegistry.RegisterInstance<IDialogService>(dialogService);
            containerRegistry.Register<IFileDialogService, FileDialogService>();

            // Both clients are singletons built by the factories below. The API client's factory
            // resolves the auth client, so both share one auth client instance.
            containerRegistry.RegisterSingleton<TenDukeAuthClient>(AuthClientFactoryMethod)
                .RegisterSingleton<TenDukeApiClient>(EntitlementRestClientFactoryMethod);
        }

        private object AuthClientFactoryMethod(IContainerProvider containerProvider)
        {
            return new TenDukeAuthClient(null, _baseUri, "YOUR_CLIENT_ID", "Software\\LanviTia\\MelteNix",
                "http://localhost:*/oidc-cb", null, true);
        }

        private object EntitlementRestClientFactoryMethod(IContainerProvider containerProvider)
        {
            var authClient = containerProvider.Resolve<TenDukeAuthClient>();
            return new TenDukeApiClient(_baseUri, authClient);
        }
    }
}
