/*
 * Holds one renderer's configuration as change-notifying properties and copies a whole
 * configuration from one instance to another. Every property setter goes through Prism's
 * SetProperty, so a PropertyChanged event is raised only when the stored value actually changes.
 * CopyFrom sets each property through its public setter, so listeners get one event per changed
 * value, then rebuilds the lane geometry list in place under a lock. The list is kept as the same
 * collection object, so anything bound to it stays attached while its contents are replaced.
 */
using LanviTia.CommonData.BaseClasses;
using LanviTia.CommonData.Enums;
using MelteNix.Enums;
using Prism.Mvvm;
using System.Drawing;
using MelteNix;
using MelteNix.Common;
using MelteNix.Models;
using MoreLinq;

namespace MelteNix.Settings;

/// <summary>
/// Bindable bag of renderer options: flags, lane offsets, naming and timing settings, translation
/// text, team and sport colors, polo positions and a list of lane geometries. It has no validation,
/// so any value a caller assigns is stored as given.
/// </summary>
internal sealed class RendererSettings : BindableBase
{
    #region Member variables

    #region Backing Properties

    #region Flags

    /// <summary>
    /// Flag backing fields start at their type defaults (0, false or the enum's zero value) until a
    /// setter or CopyFrom assigns them.
    /// </summary>
    private int _index;
    private int _laneCount;
    private bool _laneOneOnBottom;
    private ScoreboardType _scoreboardType;
    private int _timerNumber;
    private bool _useCustomName;
    private bool _useLowQuality;
    private bool _fromRightSide;
    private CurrentSport _currentSport;

    #endregion Flags

    #region Offsets

    /// <summary>
    /// Offset fields are plain ints with no range check, so negative values are stored as given.
    /// </summary>
    private int _lanesTopEdgeOffsetY;
    private int _lanesTopOffsetX;
    private int _lanesTopOffsetY;
    private int _lanesBottomEdgeOffsetY;
    private int _lanesBottomOffsetX;
    private int _lanesBottomOffsetY;

    #endregion Offsets

    #region Settings

    /// <summary>
    /// Like every backing field here, these are written only through the matching property setter,
    /// which keeps change notification in step with the stored value.
    /// </summary>
    private PoolIdentifier _poolId;

    private NameCasing _nameCasing;
    private NameFormat _nameFormat;
    private int _splitHoldTime;
    private int _startListHoldTime;
    /// <summary>
    /// Reference-type fields start as null, so readers of StreamName and the translation strings
    /// must allow null until something is assigned.
    /// </summary>
    private string _streamName;

    #endregion Settings

    #region Translation Strings

    private string _eventTranslation;
    private string _heatTranslation;

    #endregion Translation Strings

    #region Team Colors

    /// <summary>
    /// Null means no team color has been assigned; CopyFrom carries null across unchanged.
    /// </summary>
    private Color? _teamOneColor;
    private Color? _teamTwoColor;

    #endregion Team Colors

    #region SportColors

    #region Swimming Basic

    /// <summary>
    /// Nullable sport color fields default to null; each section is a background and text pair for
    /// one part of the layout.
    /// </summary>
    private Color? _swimmingBasicHeaderBackground;
    private Color? _swimmingBasicHeaderText;
    private Color? _swimmingBasicSubHeaderBackground;
    private Color? _swimmingBasicSubHeaderText;
    private Color? _swimmingBasicOddLaneBackground;
    private Color? _swimmingBasicOddLaneText;
    private Color? _swimmingBasicEvenLaneBackground;
    private Color? _swimmingBasicEvenLaneText;

    #endregion Swimming Basic

    #region Swimming High Def

    private Color? _swimmingHighDefLaneAndSplitBackground;
    private Color? _swimmingHighDefLaneAndSplitText;
    private Color? _swimmingHighDefTeamAndAthleteBackground;
    private Color? _swimmingHighDefTeamAndAthleteText;
    private Color? _swimmingHighDefEventHeatRunningTimeBackground;
    private Color? _swimmingHighDefEventHeatRunningTimeText;

    #endregion Swimming High Def

    #region Diving Awards

    private Color? _divingAwardsHeaderBackground;
    private Color? _divingAwardsHeaderText;
    private Color? _divingAwardsBodyBackground;
    private Color? _divingAwardsBodyText;

    #endregion Diving Awards

    #region Diving Leaderboard

    private Color? _divingLeaderboardHeaderBackground;
    private Color? _divingLeaderboardHeaderText;
    private Color? _divingLeaderboardSubHeaderBackground;
    private Color? _divingLeaderboardSubHeaderText;
    private Color? _divingLeaderboardOddLaneBackground;
    private Color? _divingLeaderboardOddLaneText;
    private Color? _divingLeaderboardEvenLaneBackground;
    private Color? _divingLeaderboardEvenLaneText;

    #endregion Diving Leaderboard

    #endregion SportColors

    #region Polo Settings

    private PoloBarPosition _poloBarPosition;
    private PoloBugPosition _poloBugPosition;

    #endregion Polo Settings

    /// <summary>
    /// Starts as an empty collection, so LaneGeometries is not null unless a caller assigns null
    /// through the setter.
    /// </summary>
    private NotifyingObservableCollection<LaneGeometry> _laneGeometries = new();

    #endregion Backing Properties

    #endregion Member variables

    #region Publics

    #region Properties

    #region Flags

    /// <summary>
    /// SetProperty compares the old and new value with the default equality comparer; assigning the
    /// same value leaves the field as it is and raises no event.
    /// </summary>
    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value);
    }

    /// <summary>
    /// Any int is accepted, including zero or a negative count; nothing here ties it to the number
    /// of entries in LaneGeometries.
    /// </summary>
    public int LaneCount
    {
        get => _laneCount;
        set => SetProperty(ref _laneCount, value);
    }

    public bool LaneOneOnBottom
    {
        get => _laneOneOnBottom;
        set => SetProperty(ref _laneOneOnBottom, value);
    }

    public ScoreboardType ScoreboardType
    {
        get => _scoreboardType;
        set => SetProperty(ref _scoreboardType, value);
    }

    /// <summary>
    /// The setter stores 0 like any other number; only CopyFrom turns a source value of 0 into 1.
    /// </summary>
    public int TimerNumber
    {
        get => _timerNumber;
        set => SetProperty(ref _timerNumber, value);
    }

    public bool UseCustomName
    {
        get => _useCustomName;
        set => SetProperty(ref _useCustomName, value);
    }

    public bool UseLowQuality
    {
        get => _useLowQuality;
        set => SetProperty(ref _useLowQuality, value);
    }

    public bool FromRightSide
    {
        get => _fromRightSide;
        set => SetProperty(ref _fromRightSide, value);
    }

    #endregion Flags

    #region Offsets

    public int LanesTopEdgeOffsetY
    {
        get => _lanesTopEdgeOffsetY;
        set => SetProperty(ref _lanesTopEdgeOffsetY, value);
    }

    public int LanesTopOffsetX
    {
        get => _lanesTopOffsetX;
        set => SetProperty(ref _lanesTopOffsetX, value);
    }

    public int LanesTopOffsetY
    {
        get => _lanesTopOffsetY;
        set => SetProperty(ref _lanesTopOffsetY, value);
    }

    public int LanesBottomEdgeOffsetY
    {
        get => _lanesBottomEdgeOffsetY;
        set => SetProperty(ref _lanesBottomEdgeOffsetY, value);
    }

    public int LanesBottomOffsetX
    {
        get => _lanesBottomOffsetX;
        set => SetProperty(ref _lanesBottomOffsetX, value);
    }

    public int LanesBottomOffsetY
    {
        get => _lanesBottomOffsetY;
        set => SetProperty(ref _lanesBottomOffsetY, value);
    }

    /// <summary>
    /// Replacing the collection raises PropertyChanged for LaneGeometries, while CopyFrom edits the
    /// existing collection instead, so its listeners see only the collection's own change events.
    /// </summary>
    public NotifyingObservableCollection<LaneGeometry> LaneGeometries
    {
        get => _laneGeometries;
        set => SetProperty(ref _laneGeometries, value);
    }

    #endregion Offsets

    #region Settings

    public PoolIdentifier PoolId
    {
        get => _poolId;
        set => SetProperty(ref _poolId, value);
    }

    public NameCasing NameCasing
    {
        get => _nameCasing;
        set => SetProperty(ref _nameCasing, value);
    }

    public NameFormat NameFormat
    {
        get => _nameFormat;
        set => SetProperty(ref _nameFormat, value);
    }

    public int SplitHoldTime
    {
        get => _splitHoldTime;
        set => SetProperty(ref _splitHoldTime, value);
    }

    /// <summary>
    /// The public name Sport differs from its backing field _currentSport; SetProperty takes the
    /// event name from the calling property, so listeners see "Sport".
    /// </summary>
    public CurrentSport Sport
    {
        get => _currentSport;
        set => SetProperty(ref _currentSport, value);
    }

    public int StartListHoldTime
    {
        get => _startListHoldTime;
        set => SetProperty(ref _startListHoldTime, value);
    }

    /// <summary>
    /// String comparison in SetProperty is ordinal and case-sensitive, so changing only the letter
    /// case still raises an event, and switching between null and an empty string does too.
    /// </summary>
    public string StreamName
    {
        get => _streamName;
        set => SetProperty(ref _streamName, value);
    }

    #endregion Settings

    #region Translation Strings

    public string EventTranslation
    {
        get => _eventTranslation;
        set => SetProperty(ref _eventTranslation, value);
    }

    public string HeatTranslation
    {
        get => _heatTranslation;
        set => SetProperty(ref _heatTranslation, value);
    }

    #endregion Translation Strings

    #region Team Colors

    /// <summary>
    /// System.Drawing.Color equality also checks whether a color was created by name, so a named
    /// color and the same ARGB value built another way count as different and still raise an event.
    /// </summary>
    public Color? TeamOneColor
    {
        get => _teamOneColor;
        set => SetProperty(ref _teamOneColor, value);
    }

    public Color? TeamTwoColor
    {
        get => _teamTwoColor;
        set => SetProperty(ref _teamTwoColor, value);
    }

    #endregion Team Colors

    #region SportColors

    #region Swimming Basic

    /// <summary>
    /// The eight Swimming Basic colors come in header, sub-header, odd-lane and even-lane groups,
    /// each a background and text pair.
    /// </summary>
    public Color? SwimmingBasicHeaderBackground
    {
        get => _swimmingBasicHeaderBackground;
        set => SetProperty(ref _swimmingBasicHeaderBackground, value);
    }

    public Color? SwimmingBasicHeaderText
    {
        get => _swimmingBasicHeaderText;
        set => SetProperty(ref _swimmingBasicHeaderText, value);
    }

    public Color? SwimmingBasicSubHeaderBackground
    {
        get => _swimmingBasicSubHeaderBackground;
        set => SetProperty(ref _swimmingBasicSubHeaderBackground, value);
    }

    public Color? SwimmingBasicSubHeaderText
    {
        get => _swimmingBasicSubHeaderText;
        set => SetProperty(ref _swimmingBasicSubHeaderText, value);
    }

    public Color? SwimmingBasicOddLaneBackground
    {
        get => _swimmingBasicOddLaneBackground;
        set => SetProperty(ref _swimmingBasicOddLaneBackground, value);
    }

    public Color? SwimmingBasicOddLaneText
    {
        get => _swimmingBasicOddLaneText;
        set => SetProperty(ref _swimmingBasicOddLaneText, value);
    }

    public Color? SwimmingBasicEvenLaneBackground
    {
        get => _swimmingBasicEvenLaneBackground;
        set => SetProperty(ref _swimmingBasicEvenLaneBackground, value);
    }

    public Color? SwimmingBasicEvenLaneText
    {
        get => _swimmingBasicEvenLaneText;
        set => SetProperty(ref _swimmingBasicEvenLaneText, value);
    }

    #endregion Swimming Basic

    #region Swimming High Def

    /// <summary>
    /// The six high-definition swimming colors pair a background with a text color for three
    /// regions: lane and split, team and athlete, and event, heat and running time.
    /// </summary>
    public Color? SwimmingHighDefLaneAndSplitBackground
    {
        get => _swimmingHighDefLaneAndSplitBackground;
        set => SetProperty(ref _swimmingHighDefLaneAndSplitBackground, value);
    }

    public Color? SwimmingHighDefLaneAndSplitText
    {
        get => _swimmingHighDefLaneAndSplitText;
        set => SetProperty(ref _swimmingHighDefLaneAndSplitText, value);
    }

    public Color? SwimmingHighDefTeamAndAthleteBackground
    {
        get => _swimmingHighDefTeamAndAthleteBackground;
        set => SetProperty(ref _swimmingHighDefTeamAndAthleteBackground, value);
    }

    public Color? SwimmingHighDefTeamAndAthleteText
    {
        get => _swimmingHighDefTeamAndAthleteText;
        set => SetProperty(ref _swimmingHighDefTeamAndAthleteText, value);
    }

    public Color? SwimmingHighDefEventHeatRunningTimeBackground
    {
        get => _swimmingHighDefEventHeatRunningTimeBackground;
        set => SetProperty(ref _swimmingHighDefEventHeatRunningTimeBackground, value);
    }

    public Color? SwimmingHighDefEventHeatRunningTimeText
    {
        get => _swimmingHighDefEventHeatRunningTimeText;
        set => SetProperty(ref _swimmingHighDefEventHeatRunningTimeText, value);
    }

    #endregion Swimming High Def

    #region Diving Awards

    /// <summary>
    /// Diving award colors split into header and body, each a background and text pair.
    /// </summary>
    public Color? DivingAwardsHeaderBackground
    {
        get => _divingAwardsHeaderBackground;
        set => SetProperty(ref _divingAwardsHeaderBackground, value);
    }

    public Color? DivingAwardsHeaderText
    {
        get => _divingAwardsHeaderText;
        set => SetProperty(ref _divingAwardsHeaderText, value);
    }

    public Color? DivingAwardsBodyBackground
    {
        get => _divingAwardsBodyBackground;
        set => SetProperty(ref _divingAwardsBodyBackground, value);
    }

    public Color? DivingAwardsBodyText
    {
        get => _divingAwardsBodyText;
        set => SetProperty(ref _divingAwardsBodyText, value);
    }

    #endregion Diving Awards

    #region Diving Leaderboard

    /// <summary>
    /// Diving leaderboard colors follow the same header, sub-header, odd-lane and even-lane layout
    /// as Swimming Basic.
    /// </summary>
    public Color? DivingLeaderboardHeaderBackground
    {
        get => _divingLeaderboardHeaderBackground;
        set => SetProperty(ref _divingLeaderboardHeaderBackground, value);
    }

    public Color? DivingLeaderboardHeaderText
    {
        get => _divingLeaderboardHeaderText;
        set => SetProperty(ref _divingLeaderboardHeaderText, value);
    }

    public Color? DivingLeaderboardSubHeaderBackground
    {
        get => _divingLeaderboardSubHeaderBackground;
        set => SetProperty(ref _divingLeaderboardSubHeaderBackground, value);
    }

    public Color? DivingLeaderboardSubHeaderText
    {
        get => _divingLeaderboardSubHeaderText;
        set => SetProperty(ref _divingLeaderboardSubHeaderText, value);
    }

    public Color? DivingLeaderboardOddLaneBackground
    {
        get => _divingLeaderboardOddLaneBackground;
        set => SetProperty(ref _divingLeaderboardOddLaneBackground, value);
    }

    public Color? DivingLeaderboardOddLaneText
    {
        get => _divingLeaderboardOddLaneText;
        set => SetProperty(ref _divingLeaderboardOddLaneText, value);
    }

    public Color? DivingLeaderboardEvenLaneBackground
    {
        get => _divingLeaderboardEvenLaneBackground;
        set => SetProperty(ref _divingLeaderboardEvenLaneBackground, value);
    }

    public Color? DivingLeaderboardEvenLaneText
    {
        get => _divingLeaderboardEvenLaneText;
        set => SetProperty(ref _divingLeaderboardEvenLaneText, value);
    }

    #endregion Diving Leaderboard

    #endregion SportColors

    #region Polo Settings

    /// <summary>
    /// Polo positions are stored as given; nothing here checks them against the current Sport.
    /// </summary>
    public PoloBarPosition PoloBarPosition
    {
        get => _poloBarPosition;
        set => SetProperty(ref _poloBarPosition, value);
    }

    public PoloBugPosition PoloBugPosition
    {
        get => _poloBugPosition;
        set => SetProperty(ref _poloBugPosition, value);
    }

    #endregion Polo Settings

    #endregion Properties

    /// <summary>
    /// Copies another RendererSettings object's properties to this one
    /// </summary>
    /// <param name="settings">Settings to copy from</param>
    public void CopyFrom(RendererSettings settings)
    {
        // The source is read property by property, so a null argument throws
        // NullReferenceException here before anything is changed. Each assignment goes through a
        // setter, so listeners can see a partly copied state between events.
        PoolId = settings.PoolId;
        // A source timer number of 0 is stored as 1; any other value is copied unchanged, for
        // example 3 stays 3 and -2 stays -2.
        TimerNumber = settings.TimerNumber == 0 ? 1 : settings.TimerNumber;
        Sport = settings.Sport;
        Index = settings.Index;
        FromRightSide = settings.FromRightSide;
        LaneOneOnBottom = settings.LaneOneOnBottom;
        ScoreboardType = settings.ScoreboardType;
        LaneCount = settings.LaneCount;
        Index = settings.Index;
        // StreamName is copied by reference; with strings this shares the same immutable value.
        StreamName = settings.StreamName;
        UseCustomName = settings.UseCustomName;
        LanesTopOffsetX = settings.LanesTopOffsetX;
        LanesTopOffsetY = settings.LanesTopOffsetY;
        LanesTopEdgeOffsetY = settings.LanesTopEdgeOffsetY;
        LanesBottomOffsetX = settings.LanesBottomOffsetX;
        LanesBottomOffsetY = settings.LanesBottomOffsetY;
        LanesBottomEdgeOffsetY = settings.LanesBottomEdgeOffsetY;
        NameFormat = settings.NameFormat;
        NameCasing = settings.NameCasing;
        StartListHoldTime = settings.StartListHoldTime;
        SplitHoldTime = settings.SplitHoldTime;
        UseLowQuality = settings.UseLowQuality;
        EventTranslation = settings.EventTranslation;
        HeatTranslation = settings.HeatTranslation;
        PoloBarPosition = settings.PoloBarPosition;
        PoloBugPosition = settings.PoloBugPosition;
        // Nullable colors are copied as they are, so a null in the source clears a color that this
        // instance had set.
        TeamOneColor = settings.TeamOneColor;
        TeamTwoColor = settings.TeamTwoColor;
        SwimmingBasicHeaderBackground = settings.SwimmingBasicHeaderBackground;
        SwimmingBasicHeaderText = settings.SwimmingBasicHeaderText;
        SwimmingBasicSubHeaderBackground = settings.SwimmingBasicSubHeaderBackground;
        SwimmingBasicSubHeaderText = settings.SwimmingBasicSubHeaderText;
        SwimmingBasicOddLaneBackground = settings.SwimmingBasicOddLaneBackground;
        SwimmingBasicOddLaneText = settings.SwimmingBasicOddLaneText;
        SwimmingBasicEvenLaneBackground = settings.SwimmingBasicEvenLaneBackground;
        SwimmingBasicEvenLaneText = settings.SwimmingBasicEvenLaneText;
        SwimmingHighDefLaneAndSplitBackground = settings.SwimmingHighDefLaneAndSplitBackground;
        SwimmingHighDefLaneAndSplitText = settings.SwimmingHighDefLaneAndSplitText;
        SwimmingHighDefTeamAndAthleteBackground = settings.SwimmingHighDefTeamAndAthleteBackground;
        SwimmingHighDefTeamAndAthleteText = settings.SwimmingHighDefTeamAndAthleteText;
        SwimmingHighDefEventHeatRunningTimeBackground = settings.SwimmingHighDefEventHeatRunningTimeBackground;
        SwimmingHighDefEventHeatRunningTimeText = settings.SwimmingHighDefEventHeatRunningTimeText;
        DivingAwardsHeaderBackground = settings.DivingAwardsHeaderBackground;
        DivingAwardsHeaderText = settings.DivingAwardsHeaderText;
        DivingAwardsBodyBackground = settings.DivingAwardsBodyBackground;
        DivingAwardsBodyText = settings.DivingAwardsBodyText;
        DivingLeaderboardHeaderBackground = settings.DivingLeaderboardHeaderBackground;
        DivingLeaderboardHeaderText = settings.DivingLeaderboardHeaderText;
        DivingLeaderboardSubHeaderBackground = settings.DivingLeaderboardSubHeaderBackground;
        DivingLeaderboardSubHeaderText = settings.DivingLeaderboardSubHeaderText;
        DivingLeaderboardOddLaneBackground = settings.DivingLeaderboardOddLaneBackground;
        DivingLeaderboardOddLaneText = settings.DivingLeaderboardOddLaneText;
        DivingLeaderboardEvenLaneBackground = settings.DivingLeaderboardEvenLaneBackground;
        DivingLeaderboardEvenLaneText = settings.DivingLeaderboardEvenLaneText;

        // The lock is taken on this instance's current collection object, so other code that locks
        // the same object cannot run alongside the clear and refill.
        lock (LaneGeometries)
        {
            // Clearing before refilling makes the result match the source's list exactly; with no
            // clear, repeated copies would add the entries again each time.
            LaneGeometries.Clear();

            // Each source element is cloned, and the copy is added in the source's order; the
            // source element itself is never added. If settings is this same instance, the clear
            // above has already emptied the list, so nothing is added and the list ends up empty.
            settings.LaneGeometries.ForEach(l => LaneGeometries.Add(l.Clone()));
        }
    }

    #endregion Publics
}
