using System.Windows;
using JoystickControl;
using LanviTia.CommonData.Enums;
using MelteNix.BaseClasses;
using MelteNix.Enums;
using MelteNix.PubSubEvents;
using MelteNix.Services;
using Prism.Commands;
using Prism.Events;

namespace MelteNix.ViewModels;

/// <summary>
/// The renderer options dialog. It edits the renderer's settings live while the renderer
/// previews with sample data; the caller keeps the snapshot that Cancel restores.
/// </summary>
internal class RendererOptionsViewModel : DialogViewModelBase
{
    private readonly IEventAggregator _eventAggregator;
    private bool _anyChanges;
    private NdiRenderer _renderer;
    private object? _selectedTab;
    private bool _showDivingOptions;
    private bool _showLanes;
    private bool _showPool;
    private bool _showPoloOptions;
    private bool _showSwimmingOptions;

    public RendererOptionsViewModel(Window view, IEventAggregator eventAggregator) : base(view)
    {
        _eventAggregator = eventAggregator;
        Title = "Renderer Options";
        FocusCornerCommand = new DelegateCommand<string>(FocusCorner);
    }

    public NameFormat[] NameFormats { get; } = Enum.GetValues<NameFormat>();

    public NameCasing[] NameCasings { get; } = Enum.GetValues<NameCasing>();

    public PoloBarPosition[] PoloBarPositions { get; } = { PoloBarPosition.Top, PoloBarPosition.Bottom };

    public PoloBugPosition[] PoloBugPositions { get; } = { PoloBugPosition.TopLeft, PoloBugPosition.TopRight, PoloBugPosition.BottomLeft, PoloBugPosition.BottomRight };

    public DelegateCommand<string> FocusCornerCommand { get; }

    /// <summary>
    /// Setting the renderer starts its preview; from then on any edit of its settings counts as a
    /// change.
    /// </summary>
    public NdiRenderer Renderer
    {
        get => _renderer;
        set
        {
            if (!SetProperty(ref _renderer, value))
                return;

            _renderer.AdjustingLanes = true;
            _renderer.Settings.PropertyChanged += (_, _) => AnyChanges = true;
            _renderer.Settings.LaneGeometries.ItemPropertyChanged += (_, _) => AnyChanges = true;
        }
    }

    public bool AnyChanges
    {
        get => _anyChanges;
        private set => SetProperty(ref _anyChanges, value);
    }

    /// <summary>
    /// The renderer draws the pool outline while the pool setup tab is shown.
    /// </summary>
    public object? SelectedTab
    {
        get => _selectedTab;
        set
        {
            SetProperty(ref _selectedTab, value);
            Renderer.SettingUpPool = (value as FrameworkElement)?.Name == "PoolSetup";
        }
    }

    public bool ShowLanes
    {
        get => _showLanes;
        set => SetProperty(ref _showLanes, value);
    }

    public bool ShowPool
    {
        get => _showPool;
        set => SetProperty(ref _showPool, value);
    }

    public bool ShowSwimmingOptions
    {
        get => _showSwimmingOptions;
        set => SetProperty(ref _showSwimmingOptions, value);
    }

    public bool ShowDivingOptions
    {
        get => _showDivingOptions;
        set => SetProperty(ref _showDivingOptions, value);
    }

    public bool ShowPoloOptions
    {
        get => _showPoloOptions;
        set => SetProperty(ref _showPoloOptions, value);
    }

    /// <summary>
    /// Focuses one pool corner (TopBlocks, TopEdge, BottomBlocks or BottomEdge) and hands the
    /// keyboard to the joystick.
    /// </summary>
    private void FocusCorner(string corner)
    {
        Renderer.LanesTopBlocksFocused = corner == "TopBlocks";
        Renderer.LanesTopEdgeFocused = corner == "TopEdge";
        Renderer.LanesBottomBlocksFocused = corner == "BottomBlocks";
        Renderer.LanesBottomEdgeFocused = corner == "BottomEdge";
        _eventAggregator.GetEvent<PoolSetupCornerFocusedEvent>().Publish();
    }

    public void OnScreenJoystick_OnMoved(OnScreenJoystick sender, VirtualJoystickEventArgs args)
    {
        Renderer.MoveFocusedCorner(args.Horizontal, args.Vertical);
    }
}
