/*
 * Exposes an NdiRenderer's settings to the renderer screen and keeps the screen's choice lists in
 * step with the chosen sport. Every change to a Renderer.Settings property passes through
 * RendererSettingsOnPropertyChanged, which rebuilds the scoreboard-type and input lists, rescales
 * lane offsets when quality flips, publishes UpdateAndSaveSettingsEvent and refreshes the start
 * and stop commands. PublishSettingsChanges is the shared switch that tells that handler whether a
 * change is a user edit to save or loaded settings being applied. Rendering is started and stopped
 * through the commands, each of which announces the new state with RenderingChangedEvent.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LanviTia.WpfHelpers.Converters;
using LanviTia.WpfHelpers.Data.Commands;
using MelteNix.BaseClasses;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Interfaces;
using MelteNix.Models;
using MelteNix.PubSubEvents;
using MelteNix.Services;
using MelteNix.Settings;
using MelteNix.Views;
using MoreLinq;
using Prism.Commands;
using Prism.Events;
using System.Threading.Tasks;

namespace MelteNix.ViewModels;

internal class RendererViewModel : ViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IClientLogger _logger;
    private readonly SettingsManager<UserSettings> _settingsManager;
    private ObservableCollection<AvailableScoreboardType> _availableScoreboardTypes = new();
    private ObservableCollection<AvailableSport> _availableSports = new();
    private ObservableCollection<InputId> _inputIds = new();

    private bool _isLicensed;

    private string _poolSelectionFormatString;

    /// <summary>
    /// Each displayer turns an enum value into its display text through a converter-style Convert
    /// call, with the remaining arguments left null.
    /// </summary>
    private static readonly EnumDisplayer PoolIdentifierDisplayer = new(typeof(PoolIdentifier));
    private static readonly EnumDisplayer ScoreboardTypeDisplayer = new(typeof(ScoreboardType));
    private static readonly EnumDisplayer SportDisplayer = new(typeof(CurrentSport));
    private NdiRenderer _renderer;
    private RendererView _rendererView;
    private DebouncedDelegateCommand _showRendererOptionsCommand;
    private bool _showPoolSelection;
    private DelegateCommand _startRenderingCommand;
    private DelegateCommand _stopRenderingCommand;
    private ObservableCollection<int> _timerNumbers = new();

    /// <summary>
    /// The lists filled here are the widest sets: all three sports, timers 1 to 4 and all nine
    /// inputs. A later Sport change narrows the timer and input lists through
    /// RefreshInputSelections.
    /// </summary>
    public RendererViewModel(SettingsManager<UserSettings> settingsManager, IEventAggregator eventAggregator, IClientLogger logger)
    {
        _settingsManager = settingsManager;
        _eventAggregator = eventAggregator;
        _logger = logger;

        AvailableSports.Add(new AvailableSport(CurrentSport.Swimming, SportDisplayer.Convert(CurrentSport.Swimming, null, null, null).ToString()));
        AvailableSports.Add(new AvailableSport(CurrentSport.Diving, SportDisplayer.Convert(CurrentSport.Diving, null, null, null).ToString()));
        AvailableSports.Add(new AvailableSport(CurrentSport.WaterPolo, SportDisplayer.Convert(CurrentSport.WaterPolo, null, null, null).ToString()));

        TimerNumbers.Add(1);
        TimerNumbers.Add(2);
        TimerNumbers.Add(3);
        TimerNumbers.Add(4);

        PoolSelectionFormatString = "Pool {0}";

        InputIds.Add(new InputId("WELVANIX Aquatics 1", PoolIdentifier.Pool1));
        InputIds.Add(new InputId("WELVANIX Aquatics 2", PoolIdentifier.Pool2));
        InputIds.Add(new InputId("WELVANIX Aquatics 3", PoolIdentifier.Pool3));
        InputIds.Add(new InputId("WELVANIX Aquatics 4", PoolIdentifier.Pool4));
        InputIds.Add(new InputId("WELVANIX MultiSport 1", PoolIdentifier.CalviTec));
        InputIds.Add(new InputId("WELVANIX MultiSport 2", PoolIdentifier.Renvenix));
        InputIds.Add(new InputId("WELVANIX MultiSport 3", PoolIdentifier.Aurora));
        InputIds.Add(new InputId("WELVANIX MultiSport 4", PoolIdentifier.MelmeRo));
        InputIds.Add(new InputId("WELVANIX MultiSport 5", PoolIdentifier.GalleBex));

        // The handler is attached only after the renderer exists; publishing is switched on last,
        // so nothing raised before that point triggers a save.
        _renderer = new NdiRenderer(eventAggregator, "Scoreboard");
        Renderer.Settings.PropertyChanged += RendererSettingsOnPropertyChanged;

        PublishSettingsChanges = true;
    }

    public ObservableCollection<int> TimerNumbers
    {
        get => _timerNumbers;
        set => SetProperty(ref _timerNumbers, value);
    }

    /// <summary>
    /// Raises the change only when a different collection instance is assigned; the refresh methods
    /// clear and refill the same instance instead.
    /// </summary>
    public ObservableCollection<AvailableScoreboardType> AvailableScoreboardTypes
    {
        get => _availableScoreboardTypes;
        set
        {
            if (value != _availableScoreboardTypes)
            {
                _availableScoreboardTypes = value;
                RaisePropertyChanged(nameof(AvailableScoreboardTypes));
            }
        }
    }

    public ObservableCollection<AvailableSport> AvailableSports
    {
        get => _availableSports;
        set => SetProperty(ref _availableSports, value);
    }

    /// <summary>
    /// While false, RendererSettingsOnPropertyChanged still refreshes the lists and commands but
    /// neither saves nor resets dependent settings, and UseLowQuality changes are treated as
    /// already matching the stored offsets.
    /// </summary>
    public bool PublishSettingsChanges { get; set; }

    public NdiRenderer Renderer
    {
        get => _renderer;
        set => SetProperty(ref _renderer, value);
    }

    public bool IsLicensed
    {
        get => _isLicensed;
        set => SetProperty(ref _isLicensed, value);
    }

    public bool ShowPoolSelection
    {
        get => _showPoolSelection;
        set => SetProperty(ref _showPoolSelection, value);
    }

    public DebouncedDelegateCommand ShowRendererOptionsCommand
    {
        get
        {
            return _showRendererOptionsCommand ??= new DebouncedDelegateCommand(ShowRendererOptions);
        }
    }

    public DelegateCommand StartRenderingCommand
    {
        get
        {
            // The action discards the returned task. ObservesProperty makes Prism re-query
            // CanStartRendering when the listed properties change; TimerNumber is not in the list,
            // so its handler case raises the change explicitly.
            return _startRenderingCommand ??= new DelegateCommand(
            () => { _ = StartRenderingAsync(); },
            CanStartRendering).
            ObservesProperty(() => Renderer.Settings.Sport).
            ObservesProperty(() => Renderer.Settings.ScoreboardType).
            ObservesProperty(() => Renderer.Settings.PoolId).
            ObservesProperty(() => IsLicensed);
        }
    }

    public DelegateCommand StopRenderingCommand
    {
        get
        {
            return _stopRenderingCommand ??= new DelegateCommand(
            () => { _ = StopRenderingAsync(); },
            CanStopRendering);
        }
    }

    /// <summary>
    /// Scales the output frame and the lane offsets only for the InLanes scoreboard; other
    /// scoreboard types keep their frame size. At startup the saved offsets already match the saved
    /// quality, so they are not rescaled. Offsets are halved only when the frame halves and doubled
    /// only when it doubles, so a quality change made under another scoreboard type moves nothing.
    /// </summary>
    private void AdjustRendererForQuality(bool atStartup)
    {
        if (Renderer.Settings.ScoreboardType != ScoreboardType.InLanes)
        {
            return;
        }

        // Read before the frame size is overwritten, so it reflects the previous quality. For
        // example, in high definition with LanesTopOffsetX at 200, turning on low quality finds
        // halfFrame false, sets 960 by 540 and halves the offset to 100; turning it off again
        // finds halfFrame true and doubles it back to 200.
        var halfFrame = Renderer.FullFrameWidth == 960;
        if (Renderer.Settings.UseLowQuality)
        {
            Renderer.FullFrameWidth = 960;
            Renderer.FullFrameHeight = 540;
            if (atStartup == false && !halfFrame)
            {
                Renderer.Settings.LanesTopOffsetX /= 2;
                Renderer.Settings.LanesTopOffsetY /= 2;
                Renderer.Settings.LanesTopEdgeOffsetY /= 2;
                Renderer.Settings.LanesBottomOffsetX /= 2;
                Renderer.Settings.LanesBottomOffsetY /= 2;
                Renderer.Settings.LanesBottomEdgeOffsetY /= 2;
            }
        }
        else
        {
            Renderer.FullFrameWidth = NdiRenderer.hiDefWidth;
            Renderer.FullFrameHeight = NdiRenderer.hiDefHeight;
            if (atStartup == false && halfFrame)
            {
                Renderer.Settings.LanesTopOffsetX *= 2;
                Renderer.Settings.LanesTopOffsetY *= 2;
                Renderer.Settings.LanesTopEdgeOffsetY *= 2;
                Renderer.Settings.LanesBottomOffsetX *= 2;
                Renderer.Settings.LanesBottomOffsetY *= 2;
                Renderer.Settings.LanesBottomEdgeOffsetY *= 2;
            }
        }
    }

    /// <summary>
    /// Publishing is suspended for the bulk copy so the loaded values are neither saved back nor
    /// cause PoolId and TimerNumber to be reset when Sport changes.
    /// </summary>
    public void ApplySettings(RendererSettings settings)
    {
        PublishSettingsChanges = false;
        Renderer.Settings.CopyFrom(settings);
        PublishSettingsChanges = true;
    }

    /// <summary>
    /// Requires a sport, a scoreboard type and a pool, plus a nonzero timer for swimming or diving.
    /// For example, Swimming with InLanes, Pool1 and timer 0 is refused, while WaterPolo ignores
    /// the timer. It also requires a license and no rendering already in progress.
    /// </summary>
    private bool CanStartRendering()
    {
        if (Renderer.Settings.Sport == CurrentSport.None || Renderer.Settings.ScoreboardType == ScoreboardType.None || Renderer.Settings.PoolId == PoolIdentifier.None)
        {
            return false;
        }

        if (Renderer.Settings.Sport is CurrentSport.Swimming or CurrentSport.Diving && Renderer.Settings.TimerNumber == 0)
        {
            return false;
        }

        return IsLicensed && !Renderer.IsRendering;
    }

    private bool CanStopRendering()
    {
        return Renderer.IsRendering;
    }

    /// <summary>
    /// Reads the backing fields directly, so both command properties must have been read once
    /// before this is called.
    /// </summary>
    internal void RaiseCanExecuteChanged()
    {
        _startRenderingCommand.RaiseCanExecuteChanged();
        _stopRenderingCommand.RaiseCanExecuteChanged();
    }

    public ObservableCollection<InputId> InputIds
    {
        get => _inputIds;
        set => SetProperty(ref _inputIds, value);
    }

    /// <summary>
    /// Swimming offers timers 1 and 2 and Diving offers 1 to 4, each with the four Aquatics inputs;
    /// Diving also relabels the pool choice as an event. WaterPolo adds the five MultiSport inputs
    /// and leaves the timer list and format string as they were, since the pool selection is hidden
    /// for that sport. Any other sport changes nothing.
    /// </summary>
    private void RefreshInputSelections()
    {
        switch (Renderer.Settings.Sport)
        {
            case CurrentSport.Swimming:
                TimerNumbers.Clear();
                TimerNumbers.Add(1);
                TimerNumbers.Add(2);
                InputIds.Clear();
                InputIds.Add(new InputId("WELVANIX Aquatics 1", PoolIdentifier.Pool1));
                InputIds.Add(new InputId("WELVANIX Aquatics 2", PoolIdentifier.Pool2));
                InputIds.Add(new InputId("WELVANIX Aquatics 3", PoolIdentifier.Pool3));
                InputIds.Add(new InputId("WELVANIX Aquatics 4", PoolIdentifier.Pool4));
                PoolSelectionFormatString = "Pool {0}";
                break;
            case CurrentSport.Diving:
                TimerNumbers.Clear();
                TimerNumbers.Add(1);
                TimerNumbers.Add(2);
                TimerNumbers.Add(3);
                TimerNumbers.Add(4);
                InputIds.Clear();
                InputIds.Add(new InputId("WELVANIX Aquatics 1", PoolIdentifier.Pool1));
                InputIds.Add(new InputId("WELVANIX Aquatics 2", PoolIdentifier.Pool2));
                InputIds.Add(new InputId("WELVANIX Aquatics 3", PoolIdentifier.Pool3));
                InputIds.Add(new InputId("WELVANIX Aquatics 4", PoolIdentifier.Pool4));
                PoolSelectionFormatString = "Event {0}";
                break;
            case CurrentSport.WaterPolo:
                InputIds.Clear();
                InputIds.Add(new InputId("WELVANIX Aquatics 1", PoolIdentifier.Pool1));
                InputIds.Add(new InputId("WELVANIX Aquatics 2", PoolIdentifier.Pool2));
                InputIds.Add(new InputId("WELVANIX Aquatics 3", PoolIdentifier.Pool3));
                InputIds.Add(new InputId("WELVANIX Aquatics 4", PoolIdentifier.Pool4));
                InputIds.Add(new InputId("WELVANIX MultiSport 1", PoolIdentifier.CalviTec));
                InputIds.Add(new InputId("WELVANIX MultiSport 2", PoolIdentifier.Renvenix));
                InputIds.Add(new InputId("WELVANIX MultiSport 3", PoolIdentifier.Aurora));
                InputIds.Add(new InputId("WELVANIX MultiSport 4", PoolIdentifier.MelmeRo));
                InputIds.Add(new InputId("WELVANIX MultiSport 5", PoolIdentifier.GalleBex));
                break;
        }
    }

    public string PoolSelectionFormatString
    {
        get => _poolSelectionFormatString;
        set => SetProperty(ref _poolSelectionFormatString, value);
    }

    /// <summary>
    /// Rebuilds the list for the current sport, then keeps the selected type only if it is still
    /// offered. Switching from Swimming with InLanes to Diving leaves JudgesAwardsResult and
    /// Leaderboard, so JudgesAwardsResult is selected; a sport with no types, such as None, falls
    /// back to ScoreboardType.None.
    /// </summary>
    private void RefreshAvailableScoreboardTypes()
    {
        AvailableScoreboardTypes.Clear();
        switch (Renderer.Settings.Sport)
        {
            case CurrentSport.Swimming:
                AvailableScoreboardTypes.Add(new AvailableScoreboardType(ScoreboardType.Floating,
                    ScoreboardTypeDisplayer.Convert(ScoreboardType.Floating, null, null, null).ToString()));
                AvailableScoreboardTypes.Add(new AvailableScoreboardType(ScoreboardType.InLanes,
                    ScoreboardTypeDisplayer.Convert(ScoreboardType.InLanes, null, null, null).ToString()));
                break;
            case CurrentSport.Diving:
                AvailableScoreboardTypes.Add(new AvailableScoreboardType(ScoreboardType.JudgesAwardsResult,
                    ScoreboardTypeDisplayer.Convert(ScoreboardType.JudgesAwardsResult, null, null, null).ToString()));
                AvailableScoreboardTypes.Add(new AvailableScoreboardType(ScoreboardType.Leaderboard,
                    ScoreboardTypeDisplayer.Convert(ScoreboardType.Leaderboard, null, null, null).ToString()));
                break;
            case CurrentSport.WaterPolo:
                AvailableScoreboardTypes.Add(new AvailableScoreboardType(ScoreboardType.TimeAndScoresBug,
                    ScoreboardTypeDisplayer.Convert(ScoreboardType.TimeAndScoresBug, null, null, null).ToString()));
                break;
        }

        if (AvailableScoreboardTypes.All(x => x.ScoreboardType != Renderer.Settings.ScoreboardType))
        {
            Renderer.Settings.ScoreboardType = AvailableScoreboardTypes.FirstOrDefault()?.ScoreboardType ?? ScoreboardType.None;
        }
    }

    /// <summary>
    /// Cases that do more than save are Sport, PoolId, TimerNumber and UseLowQuality; the last
    /// group of properties is only saved when publishing is on.
    /// </summary>
    private void RendererSettingsOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(RendererSettings.Sport):
                {
                    // The scoreboard list is refreshed before the command state is raised, so
                    // CanStartRendering sees a type valid for the new sport.
                    RefreshAvailableScoreboardTypes();
                    RefreshInputSelections();
                    ShowPoolSelection = Renderer.Settings.Sport is CurrentSport.Swimming or CurrentSport.Diving;
                    // A user's sport change invalidates the earlier pool and timer, so the pool is
                    // cleared, forcing a fresh choice before rendering can start, and the timer
                    // returns to 1; loaded settings keep their stored pool and timer.
                    if (PublishSettingsChanges)
                    {
                        Renderer.Settings.PoolId = PoolIdentifier.None;
                        Renderer.Settings.TimerNumber = 1;
                        _eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Publish();
                    }

                    StartRenderingCommand.RaiseCanExecuteChanged();
                    StopRenderingCommand.RaiseCanExecuteChanged();
                }

                break;
            // Both values feed CanStartRendering, so the command state is refreshed even when
            // nothing is published.
            case nameof(RendererSettings.PoolId):
            case nameof(RendererSettings.TimerNumber):
                if (PublishSettingsChanges)
                {
                    _eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Publish();
                }

                StartRenderingCommand.RaiseCanExecuteChanged();
                StopRenderingCommand.RaiseCanExecuteChanged();
                break;
            case nameof(RendererSettings.UseLowQuality):
                // Settings applied at start already hold offsets for their quality.
                AdjustRendererForQuality(!PublishSettingsChanges);
                if (PublishSettingsChanges)
                {
                    _eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Publish();
                }

                break;
            case nameof(RendererSettings.UseCustomName):
            case nameof(RendererSettings.ScoreboardType):
            case nameof(RendererSettings.LaneCount):
            case nameof(RendererSettings.StreamName):
            case nameof(RendererSettings.PoloBarPosition):
            case nameof(RendererSettings.PoloBugPosition):
                if (PublishSettingsChanges)
                {
                    _eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Publish();
                }

                break;
        }
    }

    /// <summary>
    /// The options dialog edits the live Renderer so changes preview immediately; the settings copy
    /// taken first is what Cancel restores.
    /// </summary>
    private void ShowRendererOptions()
    {
        var settingsCopy = new RendererSettings();
        settingsCopy.CopyFrom(Renderer.Settings);
        List<LaneGeometry> laneGeometries = new();
        Renderer.Settings.LaneGeometries.ForEach(x =>
        {
            laneGeometries.Add(x.Clone());
        });

        var rendererOptionsView = new RendererOptionsView(_eventAggregator)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        RendererOptionsViewModel viewModel = new(rendererOptionsView, _eventAggregator);

        viewModel.Renderer = Renderer;
        // Opens the dialog with the top lane blocks as the only focused region.
        viewModel.Renderer.LanesTopBlocksFocused = true;

        viewModel.Renderer.LanesTopEdgeFocused = viewModel.Renderer.LanesBottomBlocksFocused = viewModel.Renderer.LanesBottomEdgeFocused = false;

        // The lane and pool editors apply only to the InLanes scoreboard, and only the option
        // group for the current sport is shown.
        viewModel.ShowLanes = Renderer.Settings.ScoreboardType == ScoreboardType.InLanes;
        viewModel.ShowPool = Renderer.Settings.ScoreboardType == ScoreboardType.InLanes;
        viewModel.ShowSwimmingOptions = Renderer.Settings.Sport == CurrentSport.Swimming;
        viewModel.ShowDivingOptions = Renderer.Settings.Sport == CurrentSport.Diving;
        viewModel.ShowPoloOptions = Renderer.Settings.Sport == CurrentSport.WaterPolo;
        rendererOptionsView.DataContext = viewModel;
        // ShowDialog blocks until the window closes, so Confirmed is read only after the user has
        // finished.
        rendererOptionsView.ShowDialog();
        if (viewModel.Confirmed)
        {
            _eventAggregator.GetEvent<UpdateAndSaveSettingsEvent>().Publish();
        }
        else
        {
            // Restores every setting from the copy taken before the dialog opened, undoing the
            // preview edits.
            Renderer.Settings.CopyFrom(settingsCopy);
        }

        // Cleared on both paths so the renderer leaves any lane-adjusting or pool-setup mode the
        // dialog may have entered.
        Renderer.AdjustingLanes = false;
        Renderer.SettingUpPool = false;
    }

    /// <summary>
    /// The guard repeats the command's CanExecute check because this method can be called directly,
    /// not just through StartRenderingCommand.
    /// </summary>
    internal async Task StartRenderingAsync()
    {
        if (!CanStartRendering())
        {
            return;
        }

        await Renderer.StartRenderingAsync();
        // Raised only after the await, once Renderer.IsRendering reflects the new state, so Start
        // and Stop enable correctly; other listeners then learn of the change through
        // RenderingChangedEvent.
        RaiseCanExecuteChanged();
        _eventAggregator.GetEvent<RenderingChangedEvent>().Publish();
    }

    internal async Task StopRenderingAsync()
    {
        // Unlike start, there is no CanStopRendering check here, so a direct call always forwards
        // to the renderer.
        await Renderer.StopRenderingAsync();
        RaiseCanExecuteChanged();
        _eventAggregator.GetEvent<RenderingChangedEvent>().Publish();
    }

    private void UpdateAvailableSports()
    {
        Renderer.Settings.Sport = CurrentSport.None;
        AvailableSports.Clear();

        // This range test depends on CalviTec through GalleBex being declared one after another in
        // PoolIdentifier.
        if (Renderer.Settings.PoolId is >= PoolIdentifier.CalviTec and <= PoolIdentifier.GalleBex)
        {
            AvailableSports.Add(new AvailableSport(CurrentSport.WaterPolo, SportDisplayer.Convert(CurrentSport.WaterPolo, null, null, null).ToString()));
        }
    }

    public void Loaded(RendererView rendererView)
    {
        _rendererView = rendererView;
    }
}
