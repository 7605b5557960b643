/*
 * Drives the main window. The constructor turns each saved RendererSettings entry into a
 * RendererViewModel, subscribes to the settings, rendering and pipe events, and lists the IPv4
 * addresses of interfaces that are up. Loaded stores the window, then the licence check runs and
 * the pipe opens after it. Whenever rendering changes or the pipe opens, ActivatePools publishes
 * one on or off message per pool and timer pair. When the pipe closes it is reopened unless
 * shutdown has begun. Saving depends on Renderers keeping the order of the saved settings list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanviTia.TenDukeClients.Services.Clients;
using LanviTia.WpfHelpers.Converters;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Helpers;
using MelteNix.Interfaces;
using MelteNix.Models;
using MelteNix.PubSubEvents;
using MelteNix.Services;
using MelteNix.Settings;
using MelteNix.Views;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Net;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace MelteNix.ViewModels;

/// <summary>
/// The shell's view model. It builds one renderer a saved RendererSettings, keeps the pipe to
/// DisplayLink open, asks DisplayLink for the pools that are rendering, and saves the settings.
/// </summary>
internal class MainWindowViewModel : BindableBase
{
    /// <summary>
    /// Used by DataInputStatusText to turn the pipe service's status value into display text.
    /// </summary>
    private static readonly EnumDisplayer StatusDisplayer = new(typeof(DataInputStatus));
    private readonly IEventAggregator _eventAggregator;
    private readonly TenDukeApiClient _licenceClient;
    private readonly IClientLogger _logger;
    private readonly SettingsManager<UserSettings> _settingsManager;
    private bool _allowClose;
    /// <summary>
    /// Set at the start of ShutdownAsync; it stops OnPipeClosed from reopening the pipe and makes
    /// repeated OnClose calls return at once.
    /// </summary>
    private bool _closing;
    private bool _isLicensed;
    private MainWindow? _mainWindow;

    public MainWindowViewModel(IEventAggregator eventAggregator, SettingsManager<UserSettings> settingsManager, IClientLogger logger,
        TenDukeApiClient licenceClient, ProtoBufPipeService pipeService)
    {
        _eventAggregator = eventAggregator;
        _settingsManager = settingsManager;
        _logger = logger;
        _licenceClient = licenceClient;
        PipeService = pipeService;

        // Renderers are added in saved-list order, and SaveSettings pairs them back up by
        // position, so the two lists must keep the same order.
        foreach (var settings in settingsManager.Settings.RendererSettings)
        {
            var renderer = new RendererViewModel(settingsManager, eventAggregator, logger);
            renderer.ApplySettings(settings);
            Renderers.Add(renderer);
        }

        // Any property change on the pipe service refreshes the status text, whichever property
        // changed.
        PipeService.PropertyChanged += (_, _) => RaisePropertyChanged(nameof(DataInputStatusText));
        eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Subscribe(SaveSettings);
        eventAggregator.GetEvent<RenderingChangedEvent>().Subscribe(ActivatePools);
        eventAggregator.GetEvent<ProtoBufPipeOpenedEvent>().Subscribe(ActivatePools);
        // Pipe-closed handling runs on a background thread, not on the publisher's thread.
        eventAggregator.GetEvent<ProtoBufPipeClosedEvent>().Subscribe(OnPipeClosed, ThreadOption.BackgroundThread);
        CloseCommand = new DelegateCommand<CancelEventArgs>(OnClose);
        // An address gets its network category by comparing the adapter ID, formatted in braces,
        // with the interface Id, ignoring case. An interface found in no connected network passes
        // null to NetworkCategoryToString. Each IPv4 address gives its own row, so an interface
        // with two addresses is listed twice.
        var networks = NetworkListManager.GetNetworks(NetworkConnectivityLevels.Connected).ToList();
        NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new NetworkInterfaceInfo(n.Name, n.NetworkInterfaceType.NetworkInterfaceTypeToString(), a.Address.ToString(),
                    a.Address.GetSubnetAddress(a.IPv4Mask), StringHelpers.NetworkCategoryToString(networks.FirstOrDefault(w =>
                        w.Connections.Any(c => c.AdapterId.ToString("B").Equals(n.Id, StringComparison.OrdinalIgnoreCase)))?.Category))))
            .ToList();
    }

    public ObservableCollection<RendererViewModel> Renderers { get; } = new();

    public ProtoBufPipeService PipeService { get; }

    /// <summary>
    /// Computed again on each read, and refreshed in the view by the PipeService handler in the
    /// constructor.
    /// </summary>
    public string DataInputStatusText => StatusDisplayer.Convert(PipeService.DataInputStatus, null, null, null).ToString();

    public List<NetworkInterfaceInfo> NetworkInterfaces { get; }

    public bool IsLicensed
    {
        get => _isLicensed;
        set
        {
            // The value is pushed to every renderer on each set, even when SetProperty finds it
            // unchanged.
            SetProperty(ref _isLicensed, value);
            foreach (var renderer in Renderers)
                renderer.IsLicensed = value;
        }
    }

    /// <summary>
    /// Set once the renderers are stopped, the pipe closed and the settings saved.
    /// </summary>
    public bool AllowClose
    {
        get => _allowClose;
        set => SetProperty(ref _allowClose, value);
    }

    public DelegateCommand<CancelEventArgs> CloseCommand { get; }

    public void Loaded(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        // The task is discarded, so Loaded returns at once while the licence check and the pipe
        // opening continue.
        _ = StartAsync();
    }

    internal async Task StartAsync()
    {
        // The pipe opens only after the licence check completes, whether it returns true or false.
        IsLicensed = await _licenceClient.CheckLicenseAsync();
        await PipeService.OpenAsync();
    }

    /// <summary>
    /// Tells DisplayLink which pool and timer pairs a rendering renderer needs, and switches off
    /// the others that a renderer is set to.
    /// </summary>
    private void ActivatePools()
    {
        // Renderers that share a pool and timer form one group, so each pair gets a single
        // message, and it is active if any of its renderers is rendering. Example: two renderers
        // on Pool2 timer 1, one of them rendering, give one message with IsActive true. Pairs that
        // no renderer uses get no message.
        foreach (var pair in Renderers.GroupBy(r => new PoolAndTimer(r.Renderer.Settings.PoolId, r.Renderer.Settings.TimerNumber)))
        {
            _eventAggregator.GetEvent<ActivatePoolEvent>().Publish(new ActivatePoolMessage
            {
                PoolId = pair.Key.PoolIdentifier,
                TimerNumber = pair.Key.TimerNumber,
                IsActive = pair.Any(r => r.Renderer.IsRendering)
            });
        }
    }

    /// <summary>
    /// DisplayLink left: try again after a second, which gives it time to open its next pipe.
    /// </summary>
    private async void OnPipeClosed()
    {
        await Task.Delay(1000);
        // The flag is checked after the delay, so a shutdown that begins during that second stops
        // the reopen.
        if (!_closing)
            await PipeService.OpenAsync();
    }

    private void SaveSettings()
    {
        // The lock stops another save on a different thread from interleaving its copy and write
        // with this one.
        lock (_settingsManager)
        {
            // Zip pairs entries by position and stops at the shorter list. The saved objects are
            // updated in place through CopyFrom rather than replaced.
            foreach (var (saved, renderer) in _settingsManager.Settings.RendererSettings.Zip(Renderers))
                saved.CopyFrom(renderer.Renderer.Settings);

            _settingsManager.SaveSettings();
        }
    }

    /// <summary>
    /// The window stays open until the shutdown has finished, then closes itself.
    /// </summary>
    private async void OnClose(CancelEventArgs e)
    {
        // Every close request this handler sees is cancelled. A request that arrives while
        // shutdown runs returns at once, because _closing is already set.
        e.Cancel = true;
        if (_closing)
            return;

        await ShutdownAsync();
        AllowClose = true;
        _mainWindow?.Close();
    }

    internal async Task ShutdownAsync()
    {
        // The flag is set before the pipe is closed, so the pipe-closed event that follows does
        // not start a reconnect.
        _closing = true;
        _logger.LogInformation("Closing");
        // Rendering renderers are stopped one at a time, each awaited, before the pipe closes and
        // the settings are saved.
        foreach (var renderer in Renderers.Where(r => r.Renderer.IsRendering))
            await renderer.StopRenderingAsync();

        await PipeService.CloseAsync();
        SaveSettings();
    }
}
