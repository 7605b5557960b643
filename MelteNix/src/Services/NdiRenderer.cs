/*
 * Draws scoreboard overlays with GDI+ into NDI video frames and publishes them as a named NDI
 * stream, with swimming (floating panel or in-pool lanes), diving (standings panel or result bar)
 * and water polo (bug or bar) layouts chosen by Settings.ScoreboardType. StartRenderingAsync
 * starts Render on a background task. Render draws into a bitmap that wraps the frame buffer and
 * sends it while a receiver is connected, until StopRenderingAsync sets _stopping. Prism event
 * handlers on background threads set per-lane animation state in the shared data store, and
 * DrawLaneOntoPool advances that state one step per frame; LaneDataChanged and DrawLaneOntoPool
 * lock each lane object while they change it. While AdjustingLanes is on, all layouts except the
 * polo bar draw sample values, so geometry and colours can be previewed without live data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviTia.WpfHelpers.Converters;
using MelteNix.Common;
using MelteNix.Enums;
using MelteNix.Helpers;
using MelteNix.Interfaces;
using MelteNix.Models;
using MelteNix.PubSubEvents;
using MelteNix.Settings;
using Microsoft.Extensions.Logging;
using NewTek;
using NewTek.NDI;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Color = System.Drawing.Color;
using CompositingMode = System.Drawing.Drawing2D.CompositingMode;
using CompositingQuality = System.Drawing.Drawing2D.CompositingQuality;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using FontStyle = System.Drawing.FontStyle;
using InterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using Pen = System.Drawing.Pen;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;

namespace MelteNix.Services;

/// <summary>
/// Derives from Prism's BindableBase, so IsRendering, AdjustingLanes, Settings, DisplayStreamName
/// and the focus flags raise PropertyChanged; FullFrameWidth and FullFrameHeight are plain
/// auto-properties and raise nothing.
/// </summary>
internal class NdiRenderer : BindableBase
{
    #region Fields
    
    /// <summary>
    /// Default full-frame size. hiDefWidth is also the lane slide distance: lanes start 1920 px out
    /// (TransitionOffsetX = ±hiDefWidth) and a vanishing lane clears once it passes −1920. Half of
    /// it, 960, is the panel width used by the floating and leaderboard layouts.
    /// </summary>
    public const int hiDefHeight = 1080;
    public const int hiDefWidth = 1920;
    
    /// <summary>
    /// Fixed frame sizes for the smaller layouts. Floating and Leaderboard both get 960×540.
    /// Sidebar gets 480×1080, but Render draws nothing for it, so those frames go out transparent.
    /// </summary>
    private const int floatingFrameHeight = 540;
    private const int floatingFrameWidth = 960;
    private const int sidebarFrameHeight = 1080;
    private const int sidebarFrameWidth = 480;

    /// <summary>
    /// Static, so every renderer reads the same store. It is resolved once in the static
    /// constructor and looked up by a PoolAndTimer built from Settings.PoolId and
    /// Settings.TimerNumber; the render methods test ContainsKey first.
    /// </summary>
    private static readonly DataStoreService _dataStore;
    /// <summary>
    /// Turn enum values into display text for CreateStreamName; one is built for ScoreboardType and
    /// one for CurrentSport.
    /// </summary>
    private static readonly EnumDisplayer ScoreboardTypeDisplayer;
    private static readonly EnumDisplayer SportTypeDisplayer;

    private readonly IEventAggregator _eventAggregator;
    private readonly IClientLogger _logger;

    /// <summary>
    /// Per-instance fonts in pixel units from the Calibri family: 48 px bold for the floating title
    /// and 36 px for the event title, labels, values and lane rows. The in-lane, diving result and
    /// polo layouts build their own fonts each frame instead.
    /// </summary>
    private Font _eventTitleFontFloat;

    private bool _isRendering;

    /// <summary>
    /// Holds the task that runs Render, so StopRenderingAsync can wait for the loop to end after
    /// setting _stopping. It is null until the first start.
    /// </summary>
    private Task _renderingTask;

    private RendererSettings _settings;

    /// <summary>
    /// Read at the top of every Render loop pass. StopRenderingAsync sets it true, and
    /// StartRenderingAsync sets it false before starting a new loop.
    /// </summary>
    private bool _stopping;

    private string _streamName;

    private Font _titleFontFloat;

    private Font dataFont;
    private Font labelFont;
    private Font laneFont;

    /// <summary>
    /// Sample times, splits and places read by RenderFloating only in preview mode, at index lane −
    /// 1, so they cover lanes 1 to 12.
    /// </summary>
    private List<string> _dummyTimes;
    private List<string> _dummySplitTimes;
    private List<string> _dummyPlaces;

    /// <summary>
    /// Tolerance passed to every GraphicsPath.Warp call. Curves such as glyph outlines are turned
    /// into line segments within this tolerance before the perspective warp moves their points.
    /// </summary>
    private const float flatness = 0.5f;
    /// <summary>
    /// Column widths in DrawLaneOntoPool's unwarped lane space. Lane number 120 plus team 250 gives
    /// the 370 where the time and name boxes start on a left-side pool. 120 + 250 + 350 + 1200 =
    /// 1920, and the 2160-wide source rectangle equals 1920 plus the 240 shift given to lanes that
    /// show a time.
    /// </summary>
    private const int fullLaneWidth = 1920;
    private const int laneNumberWidth = 120;
    private const int nameWidth = 1200;
    private const int teamWidth = 250;
    private const int timeWidth = 350;

    /// <summary>
    /// Shared formats for path text and header text. Each centres text vertically and trims
    /// overlong text at a character. They are static and shared by every renderer, so only the
    /// per-call formats built inside the methods are changed between columns.
    /// </summary>
    private static readonly StringFormat CenteredStringFormat;
    /// <summary>
    /// Passed as Warp's matrix argument, so no transform beyond the perspective mapping is applied.
    /// </summary>
    private static readonly Matrix IdentityMatrix;
    private static readonly FontFamily LaneNumberFontFamily;
    private static readonly StringFormat LeftStringFormat;
    private static readonly FontFamily NameFontFamily;
    private static readonly StringFormat RightStringFormat;
    private static readonly FontFamily TimeFontFamily;

    /// <summary>
    /// Backing fields for the preview, focus and pool-setup properties. _animationPixelsPerFrame is
    /// the lane slide step and is set to 125 on every DrawLaneOntoPool call.
    /// </summary>
    private bool _adjustingLanes;
    private int _animationPixelsPerFrame;
    private bool _lanesBottomBlocksFocused;
    private bool _lanesBottomEdgeFocused;
    private bool _lanesTopBlocksFocused;
    private bool _lanesTopEdgeFocused;
    /// <summary>
    /// Running mean of frame draw time in milliseconds and the number of frames it covers. Render
    /// updates both and resets them every 100 frames.
    /// </summary>
    private double _renderAverage;
    private long _renderCount;
    private bool _settingUpPool;

    #endregion

    /// <summary>
    /// Builds fonts, preview data, default settings and the default frame size, then subscribes the
    /// four data handlers. After this the renderer can be started; nothing is drawn or sent until
    /// StartRenderingAsync.
    /// </summary>
    public NdiRenderer(IEventAggregator eventAggregator, string streamName = "Scoreboard")
    {
        _eventTitleFontFloat = new Font(LaneNumberFontFamily, 36, FontStyle.Bold, GraphicsUnit.Pixel);
        _titleFontFloat = new Font(LaneNumberFontFamily, 48, FontStyle.Bold, GraphicsUnit.Pixel);
        dataFont = new(LaneNumberFontFamily, 36, GraphicsUnit.Pixel);
        labelFont = new(LaneNumberFontFamily, 36, FontStyle.Bold, GraphicsUnit.Pixel);
        laneFont = new Font(LaneNumberFontFamily, 36, FontStyle.Bold, GraphicsUnit.Pixel);
        // Sample values for preview mode, indexed by lane, one for each of the twelve lanes.
        _dummyTimes = new()
        {
            "1:53.07",
            "1:50.99",
            "1:52.54",
            "1:53.18",
            "1:53.10",
            "1:50.67",
            "1:53.27",
            "1:50.93",
            "1:52.99",
            "1:51.15",
            "1:54.02",
            "1:53.61"
        };
        _dummySplitTimes = new()
        {
            "26.07",
            "25.59",
            "26.15",
            "27.01",
            "26.99",
            "25.73",
            "24.99",
            "25.67",
            "26.62",
            "25.87",
            "27.14",
            "26.80"
        };
        _dummyPlaces = new()
        {
            "7",
            "3",
            "5",
            "9",
            "8",
            "1",
            "10",
            "2",
            "6",
            "4",
            "12",
            "11"
        };
        
        _eventAggregator = eventAggregator;
        _streamName = streamName;
        
        // Resolved through the global container rather than passed in, so ContainerLocator must
        // already hold a container able to supply IClientLogger when a renderer is constructed.
        _logger = ContainerLocator.Container.Resolve<IClientLogger>();
        
        // Create initial settings object
        Settings = new RendererSettings
                   {
                       LanesBottomOffsetY = 20,
                       LanesTopOffsetY = 20,

                       LanesTopOffsetX = 150,
                       LanesBottomOffsetX = 50,
                       LanesTopEdgeOffsetY = 20,
                       LanesBottomEdgeOffsetY = 20
                   };

        // The full-frame layouts and all pool geometry use these two values. They start at
        // 1920×1080 and are public, and GetVideoFrame reads them only when a render session
        // begins.
        FullFrameWidth = hiDefWidth;
        FullFrameHeight = hiDefHeight;

        // ThreadOption.BackgroundThread makes Prism call each handler on a thread-pool thread.
        // Handlers can therefore run alongside the render loop and alongside each other.
        _eventAggregator.GetEvent<EventHeatChangedEvent>()
            .Subscribe(EventHeatChanged, ThreadOption.BackgroundThread);
        _eventAggregator.GetEvent<RunningStateChangedEvent>()
            .Subscribe(RunningStateChanged, ThreadOption.BackgroundThread);
        _eventAggregator.GetEvent<LaneDataChangedEvent>()
            .Subscribe(LaneDataChanged, ThreadOption.BackgroundThread);

        _eventAggregator.GetEvent<DivingDataChangedEvent>()
            .Subscribe(DivingDataChanged, ThreadOption.BackgroundThread);

        // Hooks only the settings object created above, so that changes to Index, Sport or
        // ScoreboardType refresh DisplayStreamName.
        Settings.PropertyChanged += SettingsOnPropertyChanged;
    }
    
    /// <summary>
    /// Runs once, before the first renderer is built. It creates the shared formats and font
    /// families and resolves the data store, so the container must supply DataStoreService by then.
    /// Any exception here surfaces as a TypeInitializationException on every later use of the type.
    /// </summary>
    static NdiRenderer()
    {
        CenteredStringFormat = new()
                      {
                          Alignment = StringAlignment.Center,
                          LineAlignment = StringAlignment.Center,
                          Trimming = StringTrimming.Character
                      };

        IdentityMatrix = new();

        // All three families name Calibri. The FontFamily constructor throws ArgumentException
        // when that font is not installed, and that happens inside this static constructor.
        LaneNumberFontFamily = new("Calibri");
        LeftStringFormat = new()
                   {
                       Alignment = StringAlignment.Near,
                       LineAlignment = StringAlignment.Center,
                       Trimming = StringTrimming.Character
                   };
        NameFontFamily = new("Calibri");
        RightStringFormat = new()
                    {
                        Alignment = StringAlignment.Far,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.Character
                    };
        TimeFontFamily = new("Calibri");
        ScoreboardTypeDisplayer = new(typeof(ScoreboardType));
        SportTypeDisplayer = new(typeof(CurrentSport));
        _dataStore = ContainerLocator.Container.Resolve<DataStoreService>();
    }

    
    /// <summary>
    /// Shows the generated name unless UseCustomName is set. The setter always writes
    /// Settings.StreamName, so a name typed while UseCustomName is off is stored but not shown
    /// until the flag is turned on.
    /// </summary>
    public string DisplayStreamName
    {
        get
        {
            if (!Settings.UseCustomName)
                return CreateStreamName();
            return Settings.StreamName;
        }

        set
        {
            Settings.StreamName = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Set true by StartRenderingAsync and false by StopRenderingAsync or by the fault
    /// continuation, so bound views follow the render task's life.
    /// </summary>
    public bool IsRendering
    {
        get => _isRendering;
        set => SetProperty(ref _isRendering, value);
    }

    /// <summary>
    ///     These are the settings for the renderer its self, as this class is a business object and not a viewmfodel, it
    ///     needs it's own settings.
    /// </summary>
    public RendererSettings Settings
    {
        get => _settings;
        set => SetProperty(ref _settings, value);
    }
    
    /// <summary>
    /// Builds the generated stream name from the settings index and the display text of the sport
    /// and the layout. Index 2, for example, gives "SCBD #2 - " followed by the two converted
    /// names. The converters get null for target type, parameter and culture.
    /// </summary>
    public string CreateStreamName()
    {
        return $"SCBD #{Settings.Index} - " +
               $"{SportTypeDisplayer.Convert(Settings.Sport, null, null, null)} " +
               $"{ScoreboardTypeDisplayer.Convert(Settings.ScoreboardType, null, null, null)}";
    }

    private static void DrawOutlinedLine(Graphics    graphics, PointF start, PointF end, Brush fill,
                                         Pen outline)
    {
        GraphicsPath graphicsPath = new();
        graphicsPath.AddLine(start, end);
        graphics.FillPath(fill, graphicsPath);
        graphics.DrawPath(outline, graphicsPath);
    }

    private static void DrawOutlinedText(Graphics       graphics, string text, FontFamily family, float size,
                                         PointF         origin,
                                         StringFormat format,
                                         Brush fill, Pen outline)
    {
        GraphicsPath graphicsPath = new();
        graphicsPath.AddString(text, family, 0, size, origin, format);
        graphics.FillPath(fill, graphicsPath);
        graphics.DrawPath(outline, graphicsPath);
    }

    /// <summary>
    /// Picks the frame size and frame-rate ratio for the layout. Sidebar (480×1080), Floating and
    /// Leaderboard (960×540) use 15000/1001. InLanes, the diving result bar and both polo layouts
    /// use FullFrameWidth×FullFrameHeight at 30000/1001. Any other value gets 1920×1080 at
    /// 30000/1001. The aspect ratio is width over height, e.g. 960/540 ≈ 1.78.
    /// </summary>
    private VideoFrame GetVideoFrame()
    {
        VideoFrame videoFrame;

        switch (Settings.ScoreboardType)
        {
            case ScoreboardType.Sidebar:
                videoFrame = new(sidebarFrameWidth, sidebarFrameHeight, (float) sidebarFrameWidth / sidebarFrameHeight,
                                 15000, 1001, NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            case ScoreboardType.Floating:
                videoFrame = new(floatingFrameWidth, floatingFrameHeight,
                                 (float) floatingFrameWidth / floatingFrameHeight, 15000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            // Unlike the fixed sizes, these read FullFrameWidth and FullFrameHeight, so the frame
            // has the same size the pool geometry and outline are computed in.
            case ScoreboardType.InLanes:
                videoFrame = new(FullFrameWidth, FullFrameHeight,
                                 (float) FullFrameWidth / FullFrameHeight, 30000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            case ScoreboardType.JudgesAwardsResult:
                videoFrame = new(FullFrameWidth, FullFrameHeight,
                                 (float) FullFrameWidth / FullFrameHeight, 30000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            case ScoreboardType.TimeAndScoresBug:
                videoFrame = new(FullFrameWidth, FullFrameHeight,
                                 (float) FullFrameWidth / FullFrameHeight, 30000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            case ScoreboardType.TimeAndScoresBar:
                videoFrame = new(FullFrameWidth, FullFrameHeight,
                                 (float) FullFrameWidth / FullFrameHeight, 30000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            case ScoreboardType.Leaderboard:
                videoFrame = new(floatingFrameWidth, floatingFrameHeight,
                                 (float) floatingFrameWidth / floatingFrameHeight, 15000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
            default:
                videoFrame = new(hiDefWidth, hiDefHeight,
                                 (float) hiDefWidth / hiDefHeight, 30000, 1001,
                                 NDIlib.frame_format_type_e.frame_format_type_progressive);
                break;
        }

        return videoFrame;
    }

    /// <summary>
    /// Runs on the render task until _stopping is set. The sender, frame, bitmap and Graphics are
    /// created once per call, so the stream name and frame size stay fixed until rendering is
    /// stopped and started again. The bitmap is built over videoFrame.BufferPtr, so every draw call
    /// writes straight into the buffer that Send transmits. The using blocks dispose in reverse
    /// order: Graphics first, then the bitmap, then the frame that owns its memory, then the
    /// sender. Any exception thrown in here ends the loop and faults _renderingTask, which logs it
    /// and clears IsRendering.
    /// </summary>
    private void Render()
    {
        // Uses the index without "#", unlike CreateStreamName. It is passed to the sender as its
        // failover source name.
        var failName = $"SCBD {Settings.Index} - Failsafe";
        using (Sender ndiSender = new(Settings.UseCustomName ? Settings.StreamName : CreateStreamName(), true, false, null,
                                      failName))
        using (VideoFrame videoFrame = GetVideoFrame())
        using (Bitmap bmp = new(videoFrame.Width, videoFrame.Height, videoFrame.Stride,
                                System.Drawing.Imaging.PixelFormat.Format32bppPArgb, videoFrame.BufferPtr))
        using (Graphics     graphics = Graphics.FromImage(bmp))
        {
            // These modes hold for the whole session. RenderPoloBug turns smoothing off for its
            // box fills and sets it back to HighQuality before drawing text.
            graphics.CompositingMode = CompositingMode.SourceOver;
            graphics.CompositingQuality = CompositingQuality.AssumeLinear;
            graphics.InterpolationMode = InterpolationMode.Default;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            while (!_stopping)
            {
                // GetConnections waits up to 1000 ms for a receiver. With none, nothing is drawn
                // or sent and the loop sleeps another 50 ms. _stopping is therefore still seen
                // within about 1.05 s, and a stop then ends the loop without drawing a frame.
                if (ndiSender.GetConnections(1000) < 1)
                {
                    Thread.Sleep(50);
                    continue;
                }

                // The same bitmap is reused every pass, so it is cleared to transparent first.
                // Anything a render method leaves undrawn is transparent in the sent frame.
                graphics.Clear(Color.Transparent);
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The layout is read again on every frame. Sidebar draws nothing. An unlisted
                // value throws ArgumentOutOfRangeException, which ends the loop and faults the
                // render task.
                switch (Settings.ScoreboardType)
                {
                    case ScoreboardType.Floating:
                        RenderFloating(graphics);
                        break;
                    case ScoreboardType.InLanes:
                        RenderInLanes(graphics);
                        break;
                    case ScoreboardType.JudgesAwardsResult:
                        RenderDivingAwardsAndResults(graphics);
                        break;
                    case ScoreboardType.Leaderboard:
                        RenderDivingLeaderboard(graphics);
                        break;
                    case ScoreboardType.TimeAndScoresBug:
                        RenderPoloBug(graphics);
                        break;
                    case ScoreboardType.TimeAndScoresBar:
                        RenderPoloBar(graphics);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                    case ScoreboardType.Sidebar:
                        break;
                }

                stopwatch.Stop();
                // Incremental mean: the post-increment multiplies by the old count and divides by
                // the new one. A first frame of 10 ms gives (10 + 0·0)/1 = 10, and a second of 20
                // ms gives (20 + 10·1)/2 = 15. When the count reaches 100 both values go back to
                // zero, so the mean never covers more than 99 frames between resets.
                _renderAverage = (stopwatch.ElapsedMilliseconds + _renderAverage * _renderCount++) / _renderCount;
                if (_renderCount % 100 == 0)
                {
                    _renderAverage = 0;
                    _renderCount = 0;
                }

                ndiSender.Send(videoFrame);
            }

            // Send a final empty frame so that we refresh the screen.
            graphics.Clear(Color.Transparent);
            // Reached only when the loop ends through _stopping. An exception skips this frame and
            // goes straight through the using blocks.
            ndiSender.Send(videoFrame);
        }
    }

    /// <summary>
    /// Draws the 960×540 floating panel at the frame's top-left. It has a title band with the meet
    /// title, a sub-header with the event title, event and heat numbers and running time, then one
    /// row per lane and a border. It draws nothing when the store has no entry for this pool and
    /// timer.
    /// </summary>
    private void RenderFloating(Graphics graphics)
    {
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        // The `!= true` test treats a null store, a null InputData and a missing key alike,
        // because a null from the `?.` chain is not true.
        if (_dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;
        StringFormat titleStringFormat = new()
                                         {
                                             Alignment = StringAlignment.Center,
                                             LineAlignment = StringAlignment.Near
                                         };

        // The band height comes from a fixed sample string, not the real title, so it does not
        // change with the title. Math.Ceiling rounds it up to whole pixels.
        SizeF customMeasure = graphics.MeasureString("CHAMPIONSHIP MEET", _titleFontFloat);

        RectangleF titleRectangle = new(0, 0, hiDefWidth / 2.0f, (float)Math.Ceiling(customMeasure.Height));
        graphics.FillRectangle(new SolidBrush(Settings.SwimmingBasicHeaderBackground ?? Color.White), titleRectangle);
        string meetTitle = AdjustingLanes ? "CHAMPIONSHIP MEET" 
                                          : (_dataStore.InputData[poolAndTimer].SwimmingData.MeetTitle?.ToUpperInvariant() ?? string.Empty);
        graphics.DrawString(meetTitle, _titleFontFloat,
                            new SolidBrush(Settings.SwimmingBasicHeaderText ?? Color.FromArgb(10, 112, 236)),
                            titleRectangle, titleStringFormat);

        // Fills from the bottom of the title band down to y = 130, so the whole header ends at 130
        // whatever height the title font measured.
        graphics.FillRectangle(new SolidBrush(Settings.SwimmingBasicSubHeaderBackground ?? Color.FromArgb(10, 112, 236)),
                               new RectangleF(0,
                                   titleRectangle.Height, hiDefWidth / 2.0f, 130 - titleRectangle.Height));
        string eventTitle = AdjustingLanes ? "200 METER FREESTYLE" 
                                           : (_dataStore.InputData[poolAndTimer].SwimmingData.EventTitle?.ToUpperInvariant() ?? string.Empty);
        // Drawn in a 36-px strip starting at 95% of the measured title height, so it begins just
        // above the title band's bottom edge.
        graphics.DrawString(eventTitle, _eventTitleFontFloat,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White),
                            new RectangleF(0, customMeasure.Height * 0.95f, hiDefWidth / 2.0f, 36), titleStringFormat);

        // titleStringFormat is reused from here on. Its Alignment switches between Near and Far
        // column by column, so each DrawString uses whatever was set last before it.
        titleStringFormat.Alignment = StringAlignment.Near;
        
        // A translation gets a colon appended, so "X" shows as "X:". A blank or null translation
        // falls back to the English label.
        string eventForDisplay = string.IsNullOrWhiteSpace(Settings.EventTranslation) ? "Event:" : Settings.EventTranslation + ":";
        string heatForDisplay = string.IsNullOrWhiteSpace(Settings.HeatTranslation) ? "Heat:" : Settings.HeatTranslation + ":";
        
        var eventLabelSize = graphics.MeasureString(eventForDisplay, labelFont);
        var heatLabelSize = graphics.MeasureString(heatForDisplay, labelFont);
        graphics.DrawString(eventForDisplay, labelFont,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White), new RectangleF(0, 90, 200, 36),
                            titleStringFormat);
        // Each number goes 4 px after its own measured label, in a 200-px cell. The event label
        // starts at x = 0 and the heat label at x = 200, so a heat label 70 px wide puts the heat
        // number at x = 274.
        graphics.DrawString(_dataStore.InputData[poolAndTimer].SwimmingData.EventNumber.ToString(CultureInfo.InvariantCulture),
                            dataFont,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White),
                            new RectangleF(eventLabelSize.Width + 4, 90, 200, 36), titleStringFormat);
        graphics.DrawString(heatForDisplay, labelFont,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White), new RectangleF(200, 90, 200, 36),
                            titleStringFormat);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].SwimmingData.HeatNumber.ToString(CultureInfo.InvariantCulture),
                            dataFont,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White),
                            new RectangleF(200 + heatLabelSize.Width + 4, 90, 200, 36), titleStringFormat);

        titleStringFormat.Alignment = StringAlignment.Far;
        // Right-aligned in the panel's last 200 px, from 760 to 960. Preview shows a fixed sample
        // time.
        var time = AdjustingLanes ? "1:56.4" :_dataStore.InputData[poolAndTimer].SwimmingData.RunningTime;
        graphics.DrawString(time, labelFont,
                            new SolidBrush(Settings.SwimmingBasicSubHeaderText ?? Color.White),
                            new RectangleF(760, 90, 200, 36), titleStringFormat);
        graphics.DrawLine(new Pen(Settings.SwimmingBasicHeaderBackground ?? Color.White, 3), new PointF(0, 130),
                          new PointF(hiDefWidth / 2.0f, 130));

        var totalHeight = floatingFrameHeight - 130;
        titleStringFormat.Trimming = StringTrimming.Character;
        titleStringFormat.LineAlignment = StringAlignment.Center;
        // Rows share the 410 px below the header, using integer division. With 8 lanes: 410 / 8 =
        // 51, rows start at 130, 181, … 487, and the last 2 px get no row. Each fill is one pixel
        // taller than the step, so neighbouring rows overlap by a pixel. A LaneCount of 0 throws
        // DivideByZeroException here, which ends the render loop.
        var laneHeight = totalHeight / Settings.LaneCount;
        for (var i = 1; i <= Settings.LaneCount; i++)
        {
            var position = (i - 1) * laneHeight + 130;
            SolidBrush textBrush;
            // Even and odd rows take separate background and text colours from the settings, each
            // with a default when unset.
            if (i % 2 == 0)
            {
                graphics.FillRectangle(new SolidBrush(Settings.SwimmingBasicEvenLaneBackground ?? Color.FromArgb(10, 100, 210)), 0, position,
                                       hiDefWidth / 2.0f, laneHeight + 1);
                textBrush = new(Settings.SwimmingBasicEvenLaneText ?? Color.White);
            }
            else
            {
                graphics.FillRectangle(new SolidBrush(Settings.SwimmingBasicOddLaneBackground ?? Color.FromArgb(10, 112, 236)), 0,
                                       position,
                                       hiDefWidth / 2.0f, laneHeight + 1);
                textBrush = new(Settings.SwimmingBasicOddLaneText ?? Color.White);
            }
            
            // Lanes is indexed directly by row, so it must hold at least LaneCount entries. The
            // lane is read in preview too, but the values drawn from it are then replaced by
            // samples.
            LaneDataForOverlay laneData = _dataStore.InputData[poolAndTimer].SwimmingData.Lanes[i - 1];
            var athleteName = AdjustingLanes ? StringHelpers.GetDisplayName("Lastname", "Firstname", Settings.NameFormat, Settings.NameCasing) : StringHelpers.GetDisplayName(laneData.LastName, laneData.FirstName, Settings.NameFormat, Settings.NameCasing);
            // A lane without a display lane number gets only its row background. Preview draws
            // text on every row.
            if (!string.IsNullOrWhiteSpace(laneData.DisplayLaneNumber) || AdjustingLanes)
            {
                titleStringFormat.Alignment = StringAlignment.Near;
                // Letters A, B and C in either case stand for lanes 10, 11 and 12. Any other
                // value, numbers included, is shown as given.
                var displayLane = laneData.DisplayLaneNumber switch
                                  {
                                      "A" => "10",
                                      "B" => "11",
                                      "C" => "12",
                                      "a" => "10",
                                      "b" => "11",
                                      "c" => "12",
                                      _ => laneData.DisplayLaneNumber
                                  };
                // Columns across the 960-px row: lane 3–53 and name 50–500, team 500–600, then
                // right-aligned split 600–745, time 765–910 and place 910–960.
                graphics.DrawString(AdjustingLanes ? $"{i}" :  displayLane, laneFont, textBrush,
                                    new RectangleF(3, position, 50, laneHeight), titleStringFormat);
                graphics.DrawString(athleteName, laneFont, textBrush,
                                    new RectangleF(50, position, 450, laneHeight), titleStringFormat);
                graphics.DrawString(AdjustingLanes ? $"TM{i}" : laneData.Team, laneFont, textBrush,
                                    new RectangleF(500, position, 100, laneHeight), titleStringFormat);
                titleStringFormat.Alignment = StringAlignment.Far;
                graphics.DrawString(AdjustingLanes ? _dummySplitTimes[i-1] : laneData.SplitTime, laneFont, textBrush, new RectangleF(600, position, 145, laneHeight),
                                    titleStringFormat);
                graphics.DrawString(AdjustingLanes ? _dummyTimes[i-1] : laneData.Time, laneFont, textBrush, new RectangleF(765, position, 145, laneHeight),
                                    titleStringFormat);
                graphics.DrawString(AdjustingLanes ? _dummyPlaces[i-1] : laneData.Place, laneFont, textBrush, new RectangleF(910, position, 50, laneHeight),
                                    titleStringFormat);
            }
        }

        // PenAlignment.Inset keeps the 5-px border inside the 960×540 rectangle, which is the
        // whole frame, so no part of it is cut off at the edges.
        Pen outerPen = new(Settings.SwimmingBasicHeaderBackground ?? Color.White, 5) { Alignment = PenAlignment.Inset };
        graphics.DrawRectangle(outerPen, 0, 0, floatingFrameWidth, floatingFrameHeight);
    }

    /// <summary>
    /// Only these three properties feed CreateStreamName, so only they re-raise DisplayStreamName.
    /// Changes to StreamName or UseCustomName are not relayed here.
    /// </summary>
    private void SettingsOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Settings.Index) ||
            e.PropertyName == nameof(Settings.Sport) ||
            e.PropertyName == nameof(Settings.ScoreboardType))
            RaisePropertyChanged(nameof(DisplayStreamName));
    }

    /// <summary>
    /// Returns once the render task has been started, not when rendering ends. _stopping is cleared
    /// before Render starts, so a flag left over from an earlier stop does not end the new loop at
    /// once. The continuation runs only on a fault; a normal end through _stopping leaves
    /// IsRendering to StopRenderingAsync.
    /// </summary>
    public Task StartRenderingAsync()
    {
        return Task.Run((Action)(() =>
       {
           _logger.LogInformation(nameof(StartRenderingAsync));
           _stopping      = false;
           IsRendering    = true;
           _renderingTask = Task.Run((Action)Render);
           _renderingTask.ContinueWith(t =>
           {
               _logger.LogError(t.Exception, "Rendering stopped");
               IsRendering = false;
           }, TaskContinuationOptions.OnlyOnFaulted);
       }));
    }

    /// <summary>
    /// Sets the flag and waits for Render to leave its loop. That takes at most one frame, or about
    /// a second while no receiver is connected. If the render task faulted, the await rethrows and
    /// the returned task faults too; in that case the fault continuation clears IsRendering. With
    /// no render task yet, only the flag is set and IsRendering goes false.
    /// </summary>
    public Task StopRenderingAsync()
    {
        return Task.Run(async () =>
                  {
                      _logger.LogInformation(nameof(StopRenderingAsync));
                      _stopping = true;
                      if (_renderingTask != null) await _renderingTask.ConfigureAwait(true);
                      IsRendering = false;
                  }
        );
    }

    #region DIVING RENDERING

    private void DivingDataChanged(DivingDataChangedEventArgs obj)
    {
        PoolAndTimer poolAndTimer = new(obj.PoolId, obj.TimerNumber);
        if (!_dataStore.InputData.ContainsKey(poolAndTimer)) return;
        if (!_dataStore.DataSettled) return;
        
        _ = _dataStore.InputData[poolAndTimer].DivingData.IsScoreData;
    }

    /// <summary>
    /// Draws the diving standings panel in the 960×540 frame. It has a title band with the event
    /// title, a "Current Standings" sub-header, ten rows for the first ten leaderboard entries, and
    /// a border. Nothing is drawn when the store has no entry for this pool and timer.
    /// </summary>
    private void RenderDivingLeaderboard(Graphics graphics)
    {
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        if (_dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;
        StringFormat titleStringFormat = new()
                                         {
                                             Alignment = StringAlignment.Center,
                                             LineAlignment = StringAlignment.Center
                                         };

        var headerHeight = 0f;
        // Header heights are measured, not fixed. A single space in the title font gives the title
        // band's height, the sub-header text gives its own, and both are added into headerHeight.
        SizeF   customMeasure  = graphics.MeasureString(" ", _titleFontFloat);
        RectangleF titleRectangle = new(0, 0, hiDefWidth / 2f, (float) Math.Ceiling(customMeasure.Height));
        headerHeight += customMeasure.Height;
        graphics.FillRectangle(new SolidBrush(Settings.DivingLeaderboardHeaderBackground ?? Color.FromArgb(10, 112, 236)),
                               titleRectangle);
        graphics.DrawString(AdjustingLanes ? "WOMEN'S PLATFORM FINALS" : _dataStore.InputData[poolAndTimer].DivingData.EventTitle?.ToUpperInvariant() ?? string.Empty, _titleFontFloat,
                            new SolidBrush(Settings.DivingLeaderboardHeaderText ?? Color.White), titleRectangle, titleStringFormat);
        customMeasure = graphics.MeasureString("Current Standings", _eventTitleFontFloat);
        graphics.FillRectangle(new SolidBrush(Settings.DivingLeaderboardSubHeaderBackground ?? Color.White),
                               new RectangleF(
                                              0,
                                              titleRectangle.Height, hiDefWidth / 2f, customMeasure.Height));
        graphics.DrawString("Current Standings", _eventTitleFontFloat,
                            new SolidBrush(Settings.DivingLeaderboardSubHeaderText ?? Color.FromArgb(10, 112, 236)),
                            new RectangleF(
                                           0,
                                           titleRectangle.Height, hiDefWidth / 2f, customMeasure.Height),
                            titleStringFormat);
        headerHeight += customMeasure.Height;

        var totalHeight = floatingFrameHeight - headerHeight;

        // Always ten rows, sized by float division of the space under the header. A 130-px header
        // leaves 410 px, which gives rows of 41 px. Rows past the end of the leaderboard still get
        // their background.
        var laneHeight = totalHeight / 10;
        for (var i = 1; i <= 10; i++)
        {
            var position = (i - 1) * laneHeight + headerHeight;
            SolidBrush textBrush;
            if (i % 2 == 0)
            {
                graphics.FillRectangle(new SolidBrush(Settings.DivingLeaderboardEvenLaneBackground ?? Color.FromArgb(10, 100, 210)), 0, position,
                                       hiDefWidth / 2f, laneHeight + 1);
                textBrush = new(Settings.DivingLeaderboardEvenLaneText ?? Color.White);
            }
            else
            {
                graphics.FillRectangle(new SolidBrush(Settings.DivingLeaderboardOddLaneBackground ?? Color.FromArgb(10, 112, 236)), 0, position,
                                       hiDefWidth / 2f, laneHeight + 1);
                textBrush = new(Settings.DivingLeaderboardOddLaneText ?? Color.White);
            }

            // A row gets text only when the leaderboard has an entry for it, or in preview.
            // Preview uses a new empty entry, and every value drawn from it is replaced by a
            // sample.
            if ((i - 1 >= 0 &&
                 i - 1 < _dataStore.InputData[poolAndTimer].DivingData.Leaderboard.Count) || AdjustingLanes)
            {
                LeaderboardDataForDisplay leaderboardData = AdjustingLanes ? new() : _dataStore.InputData[poolAndTimer].DivingData.Leaderboard[i - 1];
                // An entry with a blank rank is skipped, leaving only the row background.
                if (!string.IsNullOrWhiteSpace(leaderboardData.Rank) || AdjustingLanes)
                {
                    titleStringFormat.Alignment = StringAlignment.Near;
                    var displayName = AdjustingLanes ? StringHelpers.GetDisplayName("Lastname", "Firstname", Settings.NameFormat, Settings.NameCasing) : StringHelpers.GetDisplayName(leaderboardData.LastName, leaderboardData.FirstName, Settings.NameFormat, Settings.NameCasing);
                    graphics.DrawString(AdjustingLanes ? $"{i}" :  leaderboardData.Rank, laneFont, textBrush,
                                        new RectangleF(3, position, 50, laneHeight), titleStringFormat);
                    graphics.DrawString(displayName, laneFont, textBrush,
                                        new RectangleF(75, position, 450, laneHeight), titleStringFormat);
                    graphics.DrawString(AdjustingLanes ? $"TEAM{i}" : leaderboardData.Team, laneFont, textBrush,
                                        new RectangleF(550, position, 190, laneHeight), titleStringFormat);
                    titleStringFormat.Alignment = StringAlignment.Far;
                    // The score or time is right-aligned from 757 to 957, 3 px short of the
                    // panel's right edge.
                    graphics.DrawString(AdjustingLanes ? "000.00" : leaderboardData.TimeOrScore, laneFont, textBrush, new RectangleF(757, position, 200, laneHeight),
                                        titleStringFormat);
                }
            }
        }

        // The border takes the sub-header background colour and is inset, so its 5 px stay inside
        // the frame.
        Pen outerPen = new(Settings.DivingLeaderboardSubHeaderBackground ?? Color.White, 5) { Alignment = PenAlignment.Inset };
        graphics.DrawRectangle(outerPen, 0, 0, floatingFrameWidth, floatingFrameHeight);
    }

    /// <summary>
    /// Draws the diving result bar in the lower part of the full frame: a 1730×200 body at (95,
    /// 826) with a 66-px header band. Row 1 (top = 828) holds diver number, name, team and total.
    /// Row 2 holds round, dive number and difficulty. Row 3 holds either the dive description with
    /// the previous round rank, or the judges' awards with the dive's award.
    /// </summary>
    private void RenderDivingAwardsAndResults(Graphics graphics)
    {
        // A 54-px bold font built each frame and disposed when the method returns.
        using var diverNameFont = new Font(NameFontFamily, 54, FontStyle.Bold, GraphicsUnit.Pixel);
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        if (_dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;
       graphics.FillRectangle(new SolidBrush(Settings.DivingAwardsBodyBackground ?? Color.FromArgb(6, 67, 140)), 95, 826, 1730,200);
        graphics.FillRectangle(new SolidBrush(Settings.DivingAwardsHeaderBackground ?? Color.FromArgb(10, 112, 236)), 95, 826, 1730,66);
        SolidBrush textBrush     = new(Settings.DivingAwardsHeaderText ?? Color.White);
        StringFormat textFormat = new()
                                  {
                                      Alignment = StringAlignment.Near,
                                      LineAlignment = StringAlignment.Near
                                  };
        var top = 828;
        var diverNumberValue = AdjustingLanes ? "#7" : "#" + _dataStore.InputData[poolAndTimer].DivingData.CurrentDiverNumber;
        graphics.DrawString(diverNumberValue, diverNameFont, textBrush,
                            new RectangleF(105, top, 110, 66), textFormat);
        string diverName;
        if (AdjustingLanes)
        {
            diverName = StringHelpers.GetDisplayName("Lastname", "Firstname", Settings.NameFormat,
                                         Settings.NameCasing);
        }
        else
        {
            // The store keeps a single name field, so it is passed as the last name with an empty
            // first name before the format and casing rules apply.
            diverName = StringHelpers.GetDisplayName(_dataStore.InputData[poolAndTimer].DivingData.CurrentDiverName, string.Empty, Settings.NameFormat,
                                         Settings.NameCasing);
        }
        graphics.DrawString(diverName, diverNameFont, textBrush,
                            new PointF(215, top));
        
        // The name and team are drawn from points with no bounding box, so long text is not cut to
        // the space before the next item.
        graphics.DrawString(AdjustingLanes ? "TEAM" : _dataStore.InputData[poolAndTimer].DivingData.CurrentDiverTeam, diverNameFont, textBrush,
                            new PointF(1095, top));

        textFormat.Alignment = StringAlignment.Far;
        textBrush            = new(Settings.DivingAwardsBodyText ?? Color.White);
        // The total is drawn only once the store has one, right-aligned in the 500-px box that
        // ends at x = 1825.
        if (!string.IsNullOrWhiteSpace(_dataStore.InputData[poolAndTimer].DivingData.CurrentDiverTotal) || AdjustingLanes)
        {
            var totalValue = "TOTAL: " + (AdjustingLanes ? "147.95" : _dataStore.InputData[poolAndTimer].DivingData.CurrentDiverTotal);
            graphics.DrawString(totalValue, diverNameFont,
                                textBrush, new RectangleF(1325, top, 500, 66.666666666666671f), textFormat);
        }

        var roundValue = AdjustingLanes ? "ROUND: 5 of 6" : "ROUND: " + _dataStore.InputData[poolAndTimer].DivingData.CurrentRound + " of " +
                         _dataStore.InputData[poolAndTimer].DivingData.TotalRounds;
        graphics.DrawString(roundValue, diverNameFont, textBrush,
                            new PointF(105, top + 66));

        var diveValue = AdjustingLanes ? "DIVE: 5337D" : "DIVE: " + _dataStore.InputData[poolAndTimer].DivingData.DiveNumber;
        graphics.DrawString(diveValue, diverNameFont, textBrush,
                            new PointF(945, top + 66));

        var diffValue = AdjustingLanes ? "DIFF: 3.5" : "DIFF: " + _dataStore.InputData[poolAndTimer].DivingData.DegreeOfDifficulty;
        graphics.DrawString(diffValue, diverNameFont, textBrush,
                            new RectangleF(1325, top + 66, 500, 66.666666666666671f), textFormat);

        // Row 3 shows the description in preview, for presentation data, or while no total exists
        // yet. Otherwise, when a total exists and the data is not presentation data, it shows the
        // judges' awards and the award.
        if (AdjustingLanes || _dataStore.InputData[poolAndTimer].DivingData.IsPresentationData ||
            string.IsNullOrWhiteSpace(_dataStore.InputData[poolAndTimer].DivingData.CurrentDiverTotal))
        {
            graphics.DrawString(AdjustingLanes ? "REVERSE 1½ SOMERSAULTS 3½ TWISTS FREE" : _dataStore.InputData[poolAndTimer].DivingData.DiveDescription, diverNameFont, textBrush,
                                new PointF(105, top + 132));
            if (!string.IsNullOrWhiteSpace(_dataStore.InputData[poolAndTimer].DivingData.PreviousRoundRank))
            {
                var prevRoundValue = "PREV. ROUND RANK: " + _dataStore.InputData[poolAndTimer].DivingData.PreviousRoundRank;
                graphics.DrawString(prevRoundValue, diverNameFont,
                                    textBrush, new RectangleF(1125, top + 132, 700, 66.666666666666671f), textFormat);
            }
        }
        else
        {
            // Up to eleven awards, each in a column 120 px wide starting at x = 105, with
            // laneNumberWidth reused as the column pitch; index 3 sits at x = 465. An index is
            // drawn only when both the awards list and the cast-out list reach it and the award is
            // not blank.
            for (var index = 0;
                 index < 11;
                 index++)
                if (index >= 0 &&
                    index < _dataStore.InputData[poolAndTimer].DivingData.JudgesAwards.Count &&
                    index < _dataStore.InputData[poolAndTimer].DivingData.JudgesCastOut.Count)
                {
                    var judgesAward   = _dataStore.InputData[poolAndTimer].DivingData.JudgesAwards[index];
                    var isCastOutData = _dataStore.InputData[poolAndTimer].DivingData.JudgesCastOut[index];
                    if (!string.IsNullOrWhiteSpace(judgesAward))
                    {
                        var customSize = graphics.MeasureString(judgesAward, diverNameFont,
                                                                new PointF(105 + index * laneNumberWidth, top + 132),
                                                                StringFormat.GenericDefault);
                        graphics.DrawString(judgesAward, diverNameFont, textBrush,
                                            new PointF(105 + index * laneNumberWidth, top + 132));
                        if (isCastOutData)
                            graphics.DrawLine(new(textBrush, 3), 105 + index * laneNumberWidth, top + 132 + 33,
                                              105         + index * laneNumberWidth + customSize.Width, top + 132 + 33);
                    }
                }

            // The award is right-aligned in the box from 1125 to 1825.
            var scoreValue = "AWARD: " + _dataStore.InputData[poolAndTimer].DivingData.CurrentDiverScore;
            graphics.DrawString(scoreValue, diverNameFont, textBrush,
                                new RectangleF(1125, top + 132, 700, 66.666666666666671f), textFormat);
        }
    }

    #endregion

    #region Lane Stuff

    /// <summary>
    /// Preview switch. While it is true, the layouts draw sample text, and the lane layout shows
    /// every lane regardless of its state.
    /// </summary>
    public bool AdjustingLanes
    {
        get => _adjustingLanes;
        set => SetProperty(ref _adjustingLanes, value);
    }

    /// <summary>
    /// Size of the full-frame layouts and of the pool geometry. These raise no change notification,
    /// and the frame size is taken from them when rendering starts.
    /// </summary>
    public int FullFrameHeight { get; set; }

    public int FullFrameWidth { get; set; }

    /// <summary>
    /// Marks which pool corner is being edited. MoveFocusedCorner acts on the first set flag in the
    /// order top blocks, top edge, bottom blocks, bottom edge; the outline drawing marks every set
    /// flag.
    /// </summary>
    public bool LanesBottomBlocksFocused
    {
        get => _lanesBottomBlocksFocused;
        set => SetProperty(ref _lanesBottomBlocksFocused, value);
    }

    public bool LanesBottomEdgeFocused
    {
        get => _lanesBottomEdgeFocused;
        set => SetProperty(ref _lanesBottomEdgeFocused, value);
    }

    public bool LanesTopBlocksFocused
    {
        get => _lanesTopBlocksFocused;
        set => SetProperty(ref _lanesTopBlocksFocused, value);
    }

    public bool LanesTopEdgeFocused
    {
        get => _lanesTopEdgeFocused;
        set => SetProperty(ref _lanesTopEdgeFocused, value);
    }

    /// <summary>
    /// While true, RenderInLanes draws only the pool outline and the corner markers, with no lanes
    /// or header boxes.
    /// </summary>
    public bool SettingUpPool
    {
        get => _settingUpPool;
        set => SetProperty(ref _settingUpPool, value);
    }

    /// <summary>
    /// Moves the focused pool corner, right and down being positive on screen. X offsets count
    /// from the side the pool starts from, and the bottom offsets from the bottom of the frame,
    /// so those move the other way.
    /// </summary>
    public void MoveFocusedCorner(int horizontal, int vertical)
    {
        // Example: on a right-side pool, a move right of +10 subtracts 10 from LanesTopOffsetX.
        // Because the drawn x is FullFrameWidth minus that offset, the corner still moves 10 px to
        // the right.
        if (Settings.FromRightSide)
            horizontal = -horizontal;

        if (LanesTopBlocksFocused)
        {
            Settings.LanesTopOffsetX += horizontal;
            Settings.LanesTopOffsetY += vertical;
        }
        else if (LanesTopEdgeFocused)
        {
            Settings.LanesTopEdgeOffsetY += vertical;
        }
        else if (LanesBottomBlocksFocused)
        {
            Settings.LanesBottomOffsetX += horizontal;
            // Bottom Y counts up from the frame's bottom, so vertical +5 lowers the offset by 5
            // and the corner at FullFrameHeight − offset moves 5 px down. The edge corners take
            // only vertical moves, since their x is the frame side.
            Settings.LanesBottomOffsetY -= vertical;
        }
        else if (LanesBottomEdgeFocused)
        {
            Settings.LanesBottomEdgeOffsetY -= vertical;
        }
    }

    /// <summary>
    /// Draws one lane as a row of boxes: lane number or place, team, an optional time, and the
    /// athlete name. Each box and its text is built in an unwarped 2160-wide space where lanes are
    /// stacked by their geometry, then mapped onto the pool quadrilateral with a perspective warp.
    /// It also advances the lane's slide animation by one step, so it is called once per lane per
    /// frame.
    /// </summary>
    private void DrawLaneOntoPool(Graphics graphics, int laneNumber)
    {
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        // Rows outside 1..LaneCount are skipped, as are rows whose lane lies beyond the lane data.
        if (laneNumber < 1 || laneNumber > Settings.LaneCount) return;
        // Maps the drawn row to a lane index. With LaneOneOnBottom and 8 lanes, row 1 reads index
        // 7 and row 8 reads index 0; otherwise row n reads index n − 1.
        var laneIndex = Settings.LaneOneOnBottom ? Settings.LaneCount - laneNumber : laneNumber - 1;
        if (laneIndex >= _dataStore.InputData[poolAndTimer].SwimmingData.Lanes.Count) return;
        LaneDataForOverlay laneData = _dataStore.InputData[poolAndTimer].SwimmingData.Lanes[laneIndex];

        // Outside preview mode, lanes that are Clear or None draw nothing. This includes
        // lanes that finished a vanish animation on an earlier frame.
        if (!AdjustingLanes && 
            (laneData.LaneRenderingState == LaneRenderingState.Clear || laneData.LaneRenderingState == LaneRenderingState.None))
            return;

        var displayLane = laneData.DisplayLaneNumber;
        var displayName = AdjustingLanes ? StringHelpers.GetDisplayName("Lastname", "Firstname", Settings.NameFormat, Settings.NameCasing) : 
            StringHelpers.GetDisplayName(laneData.LastName, laneData.FirstName, Settings.NameFormat, Settings.NameCasing);
        // Outside preview, a lane with no display number or no name draws nothing.
        if (!AdjustingLanes && (string.IsNullOrWhiteSpace(displayLane) || string.IsNullOrWhiteSpace(displayName))) return;

        int laneHeight;
        int topMargin;
        int fromTop;
        // Holding the list's lock while reading keeps the height, margin and sums from one state
        // for any code that locks the same list. The geometry is read at laneIndex, so entry k is
        // taken to describe lane k + 1.
        lock (Settings.LaneGeometries)
        {
            laneHeight = Settings.LaneGeometries[laneIndex].Height;
            topMargin  = Settings.LaneGeometries[laneIndex].TopMargin;
            // fromTop sums the height and top margin of every lane above this row, then adds this
            // lane's own margin. Top-down, index 2 sums lanes 1 and 2. With LaneOneOnBottom and 8
            // lanes, index 7 sums lanes numbered above 8, which is none, so that lane sits at the
            // top.
            if (Settings.LaneOneOnBottom)
                fromTop = Settings.LaneGeometries
                                  .Where(x => x.LaneNumber <= Settings.LaneCount  &&
                                                      x.LaneNumber > laneIndex + 1).Sum(x => x.Height + x.TopMargin) +
                                  topMargin;
            else
                fromTop = Settings.LaneGeometries.Where(x => x.LaneNumber < laneIndex + 1).Sum(x => x.Height + x.TopMargin) +
                          topMargin;
        }

        var left = 0;
        // Slide speed in source-space pixels per frame.
        _animationPixelsPerFrame = 125;
        // Advances this lane's slide by one frame. The state lives on the lane data, so each lane
        // animates on its own. The offset drawn this frame is the one from before the step. Once
        // the direction is None, left stays 0. The lane is locked so that a lane update on another
        // thread does not interleave with the step.
        lock (laneData)
        switch (laneData.TransitionDirection)
        {
            // From 1920, set by EventHeatChanged, frames draw left = 1920, 1795, … 170. That last
            // step leaves the offset at 45, which is at or below 125 and ends the slide, so the
            // next frame draws at 0.
            case TransitionDirection.TowardBlocksStop:
                left = laneData.TransitionOffsetX;
                laneData.TransitionOffsetX -= _animationPixelsPerFrame;
                if (laneData.TransitionOffsetX <= _animationPixelsPerFrame) laneData.TransitionDirection = TransitionDirection.None;
                break;
            // From −1920, set by LaneDataChanged, frames draw −1920, −1795, … −45 over 16 frames.
            // The offset then reaches 80 and the slide ends, so the next frame draws at 0.
            case TransitionDirection.AwayFromBlocksStop:
                left = laneData.TransitionOffsetX;
                laneData.TransitionOffsetX += _animationPixelsPerFrame;
                if (laneData.TransitionOffsetX >= 0) laneData.TransitionDirection = TransitionDirection.None;
                break;
            // From 0, set by RunningStateChanged, the offset passes −1920 on the 16th frame at
            // −2000. The lane becomes Clear and is not drawn from the next frame on.
            case TransitionDirection.TowardBlocksVanish:
                left = laneData.TransitionOffsetX;
                laneData.TransitionOffsetX -= _animationPixelsPerFrame;
                if (laneData.TransitionOffsetX <= -hiDefWidth)
                {
                    laneData.TransitionDirection = TransitionDirection.None;
                    laneData.LaneRenderingState = LaneRenderingState.Clear;
                }

                break;
            // From 0, set after a split's hold time, this runs until the offset reaches
            // FullFrameWidth, which takes 16 frames at the default 1920, then clears the lane.
            case TransitionDirection.AwayFromBlocksVanish:
                left = laneData.TransitionOffsetX;
                laneData.TransitionOffsetX += _animationPixelsPerFrame;
                if (laneData.TransitionOffsetX >= FullFrameWidth)
                {
                    laneData.TransitionDirection = TransitionDirection.None;
                    laneData.LaneRenderingState = LaneRenderingState.Clear;
                }

                break;
        }

        if (!AdjustingLanes)
        {
            // Lanes showing a split or finish sit 240 source pixels further along, on top of any
            // slide offset. The right-side formulas subtract left, so on a right-side pool the
            // shift goes the other way.
            if (laneData.LaneRenderingState == LaneRenderingState.Finish ||  laneData.LaneRenderingState == LaneRenderingState.Split || laneData.LaneRenderingState == LaneRenderingState.ClearingSplit)
            {
                left += 240;
            }
        }

        // Source rectangle for every warp: 2160 wide and as tall as all lanes up to LaneCount
        // stacked with their margins. Warp maps it onto the pool polygon, so a box's place in this
        // rectangle decides where it lands in the pool. Boxes outside the rectangle are mapped by
        // the same perspective, and whatever falls outside the pool is cut by the clip
        // RenderInLanes sets.
        RectangleF fullLaneRectF = new(0, 0, 2160f,
                                       Settings.LaneGeometries.Where(x => x.LaneNumber <= Settings.LaneCount).Sum(x => x.Height + x.TopMargin));

        // Warp takes its target points in the order top-left, top-right, bottom-left, bottom-right
        // of the source rectangle, which is the order both GetWarpGeometry methods return.
        PointF[] currentWarpPolygon = Settings.FromRightSide ? GetWarpGeometryRight() : GetWarpGeometryLeft();

        using GraphicsPath path = new();

        path.Reset();
        // Right-side pools mirror the row. The number box sits at 2160 − 120 − left, which is 2040
        // when left is 0, and moves toward lower x as left grows.
        var laneNumberAdjustedForFlip = Settings.FromRightSide
                                            ? fullLaneRectF.Width - laneNumberWidth - left
                                            : left;
        RectangleF laneNumberRect = new(laneNumberAdjustedForFlip, fromTop, laneNumberWidth, laneHeight);


        path.AddRectangle(laneNumberRect);
        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        // The box colour follows the lane state: the lane/split colour for preview, start-list and
        // split states, dark red for a finish. Any other state leaves the box unfilled.
        if (AdjustingLanes || laneData.LaneRenderingState == LaneRenderingState.StartList || laneData.LaneRenderingState == LaneRenderingState.ClearingStartList)
            graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefLaneAndSplitBackground ?? Color.DarkBlue).WithOpacity(90),path);
        else if (laneData.LaneRenderingState == LaneRenderingState.Split ||
            laneData.LaneRenderingState == LaneRenderingState.ClearingSplit)
            graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefLaneAndSplitBackground ?? Color.DarkBlue).WithOpacity(90), path);
        else if (laneData.LaneRenderingState == LaneRenderingState.Finish)
            graphics.FillPath(Brushes.DarkRed.WithOpacity(90), path);

        path.Reset();
        // Preview shows the lane position, and start-list states show the display lane number.
        // Other states show the place, with the code "d" shown as DQ. A null value becomes empty.
        var drawNumberOrLanes = AdjustingLanes ? (laneIndex + 1).ToString() : 
            laneData.LaneRenderingState == LaneRenderingState.StartList || laneData.LaneRenderingState == LaneRenderingState.ClearingStartList? displayLane : 
            laneData.Place == "d" ? "DQ" : laneData.Place;
        if (drawNumberOrLanes == null)
            drawNumberOrLanes = string.Empty;

        // The font at 90% of the lane height is only measured, to get the ratio of box width to
        // text width, clamped to 0.5–1.5. Below 0.8 the text size becomes laneHeight × ratio: a
        // 60-px lane with text measuring 200 px gives 120 / 200 = 0.6 and size 36. Otherwise the
        // size stays at 90% of the lane height. Empty text measures 0 wide, so the ratio goes to
        // infinity and clamps to 1.5.
        using var numberFont = new Font(LaneNumberFontFamily, laneHeight * .9f, FontStyle.Bold);
        var numberSize = graphics.MeasureString(drawNumberOrLanes, numberFont);
        var numberMultiplier = laneNumberRect.Width / numberSize.Width;
        numberMultiplier = Math.Clamp(numberMultiplier, 0.5f, 1.5f);
        if (numberMultiplier < .8)
        {
            path.AddString(drawNumberOrLanes, LaneNumberFontFamily,
                           (int)FontStyle.Bold,
                           laneHeight * numberMultiplier * 1f,
                           laneNumberRect, CenteredStringFormat);
        }
        else
        {
            path.AddString(drawNumberOrLanes, LaneNumberFontFamily,
                           (int)FontStyle.Bold,
                           laneHeight * .9f,
                           laneNumberRect, CenteredStringFormat);
        }
        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefLaneAndSplitText ?? Color.White), path);

        path.Reset();
        // The team box follows the number box: x = 120 + left on a left-side pool, and 2160 − 370
        // − left on a right-side one.
        var teamLaneAdjustedForFlip = Settings
                                          .FromRightSide
                                          ? fullLaneRectF.Width - laneNumberWidth - teamWidth -
                                            left
                                          : laneNumberWidth + left;
        RectangleF teamLaneRect = new(teamLaneAdjustedForFlip,
                                      fromTop, teamWidth, laneHeight);

        path.AddRectangle(teamLaneRect);
        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefTeamAndAthleteBackground ?? Color.DodgerBlue).WithOpacity(85),
                          path);

        path.Reset();
        string teamLaneNumberToDisplay = AdjustingLanes ? $"TM{laneIndex+1}" : laneData.Team;
        if (teamLaneNumberToDisplay == null)
            teamLaneNumberToDisplay = string.Empty;

        // Fitted the same way as the number, with a base size of laneHeight / 1.5 and, when the
        // text is too wide, laneHeight / 1.2 × ratio. A 60-px lane with team text measuring 312.5
        // px gives 250 / 312.5 = 0.8 and size 40.
        using var teamFont = new Font(LaneNumberFontFamily, laneHeight / 1.5f);
        var    teamSize =
            graphics.MeasureString(teamLaneNumberToDisplay, teamFont);
        float multiplier = teamLaneRect.Width / teamSize.Width;
        multiplier = Math.Clamp(multiplier, 0.5f, 1.5f);
        if (multiplier < 1)
        {
            path.AddString(teamLaneNumberToDisplay, LaneNumberFontFamily, (int)FontStyle.Regular,
                           (laneHeight / 1.2f) * multiplier,
                           teamLaneRect, CenteredStringFormat);
        }
        else
        {
            path.AddString(teamLaneNumberToDisplay, LaneNumberFontFamily, (int)FontStyle.Regular,
                           laneHeight / 1.5f,
                           teamLaneRect, CenteredStringFormat);
        }

        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefTeamAndAthleteText ?? Color.White), path);

        // A time box appears in preview and in the split, clearing-split and finish states.
        // nameSpacing then moves the name box 350 further along to make room for it.
        var nameSpacing = 0;
        if (AdjustingLanes || laneData.LaneRenderingState == LaneRenderingState.Split ||
            laneData.LaneRenderingState == LaneRenderingState.ClearingSplit ||
            laneData.LaneRenderingState == LaneRenderingState.Finish)
        {
            nameSpacing = timeWidth;
            path.Reset();
            // On a left-side pool the time box starts at 370 + left, right after number and team.
            // On a right-side pool it starts at 2160 − 720 − left, which is 1440 at rest.
            var timeLaneAdjustedForFlip = Settings.FromRightSide
                                              ? fullLaneRectF.Width - laneNumberWidth - teamWidth -
                                                timeWidth - left
                                              : 370 + left;
            RectangleF timeLaneRect = new(timeLaneAdjustedForFlip, fromTop, timeWidth,
                                          laneHeight);
            path.AddRectangle(timeLaneRect);
            path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
            graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefLaneAndSplitBackground ?? Color.DarkBlue).WithOpacity(90), path);

            path.Reset();
            // Preview shows a zero sample. A null time becomes empty, and the time is trimmed
            // before it is measured.
            var timeToDisplay = AdjustingLanes ? "00:00.00" : laneData.Time?.Trim() ?? string.Empty;
            using var timeFont = new Font(LaneNumberFontFamily, laneHeight / 1.5f, FontStyle.Bold);
            var size = graphics.MeasureString(timeToDisplay, timeFont);
            multiplier = timeLaneRect.Width / size.Width;
            multiplier = Math.Clamp(multiplier, 0.5f, 1.5f);
            if (multiplier < 1)
            {
                path.AddString(timeToDisplay,
                               LaneNumberFontFamily, (int)FontStyle.Regular,
                               (laneHeight / 1.2f) * multiplier, timeLaneRect,
                               RightStringFormat);
            }
            else
            {
                path.AddString(timeToDisplay,
                               LaneNumberFontFamily, (int)FontStyle.Regular, laneHeight / 1.5f, timeLaneRect,
                               RightStringFormat);
            }

            path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
            graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefLaneAndSplitText ?? Color.White), path);
        }

        path.Reset();
        // On a left-side pool the name box starts at 370 + nameSpacing + left, which is 720 when a
        // time is shown and the lane is at rest. On a right-side pool it starts at 590 −
        // nameSpacing − left, which is 240 with a time.
        var nameLaneAdjustedForFlip = Settings.FromRightSide
                                          ? fullLaneRectF.Width - laneNumberWidth - teamWidth -
                                            nameWidth - nameSpacing - left
                                          : 370 + nameSpacing + left;
        RectangleF nameLaneRect = new(nameLaneAdjustedForFlip, fromTop, nameWidth,
                                      laneHeight);
 
        path.AddRectangle(nameLaneRect);
        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        // UseLowQuality swaps the gradient for a flat fill at opacity 80. The gradient brush is
        // built from the already warped path and disposed after the fill.
        if (Settings.UseLowQuality)
        {
            graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefTeamAndAthleteBackground ?? Color.DodgerBlue).WithOpacity(80),path);
        }
        else
        {
            using var brush = Settings.FromRightSide
                            ? GetLaneNameBackgroundBrushRight(path,
                                                              Settings.SwimmingHighDefTeamAndAthleteBackground ?? Color.DodgerBlue, laneNumber)
                            : GetLaneNameBackgroundBrushLeft(path,
                                                             Settings.SwimmingHighDefTeamAndAthleteBackground ?? Color.DodgerBlue, laneNumber);

            graphics.FillPath(brush, path);        
        }



        path.Reset();
        using var nameFont = new Font(NameFontFamily, laneHeight / 1.5f, FontStyle.Bold);
        var    nameSize =
            graphics.MeasureString(displayName, nameFont);
        // The name is fitted to 1200 px with laneHeight / 1.5 as the base, shrinking by the ratio
        // when too wide. On a right-side pool it is right-aligned, so it ends next to the team
        // box.
        multiplier = nameLaneRect.Width / nameSize.Width;
        multiplier = Math.Clamp(multiplier, 0.5f, 1.5f);
        if (multiplier < 1)
        {
            path.AddString(displayName, NameFontFamily, (int)FontStyle.Bold,
                           (laneHeight / 1.5f) * multiplier, nameLaneRect,
                           Settings.FromRightSide ? RightStringFormat : LeftStringFormat);
        }
        else
        {
            path.AddString(displayName, NameFontFamily, (int)FontStyle.Bold,
                           laneHeight / 1.5f, nameLaneRect,
                           Settings.FromRightSide ? RightStringFormat : LeftStringFormat);
        }

        path.Warp(currentWarpPolygon, fullLaneRectF, IdentityMatrix, WarpMode.Perspective, flatness);
        graphics.FillPath(new SolidBrush(Settings.SwimmingHighDefTeamAndAthleteText ?? Color.White), path);
    }

    /// <summary>
    /// Draws the editable pool quadrilateral for a pool that starts on the left, with a marker on
    /// each focused corner. With the default offsets on 1920×1080 the corners are (50, 1060), (150,
    /// 20), (1920, 20) and (1920, 1060).
    /// </summary>
    private void DrawPoolOutlineLeft(Graphics graphics)
    {
        PointF[] refPts =
        {
            new(Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY),
            new(Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(FullFrameWidth, Settings.LanesTopEdgeOffsetY),
            new(FullFrameWidth, FullFrameHeight - Settings.LanesBottomEdgeOffsetY)
        };

        graphics.FillPolygon(Brushes.RoyalBlue.WithOpacity(80), refPts);
        graphics.DrawPolygon(new Pen(Color.Black, 5).WithOpacity(80), refPts);

        // Markers are 12-px circles centred on their corner. The far-edge markers start at
        // FullFrameWidth − 12, so the whole circle stays inside the frame.
        if (LanesTopBlocksFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(Settings.LanesTopOffsetX - 6, Settings.LanesTopOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(Settings.LanesTopOffsetX - 6, Settings.LanesTopOffsetY - 6, 12, 12));
        }

        if (LanesTopEdgeFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - 12, Settings.LanesTopEdgeOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - 12, Settings.LanesTopEdgeOffsetY - 6, 12, 12));
        }

        if (LanesBottomBlocksFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(Settings.LanesBottomOffsetX - 6,
                                               FullFrameHeight - Settings.LanesBottomOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(Settings.LanesBottomOffsetX - 6,
                                               FullFrameHeight - Settings.LanesBottomOffsetY - 6, 12, 12));
        }

        if (LanesBottomEdgeFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - 12,
                                               FullFrameHeight - Settings.LanesBottomEdgeOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - 12,
                                               FullFrameHeight - Settings.LanesBottomEdgeOffsetY - 6, 12, 12));
        }
    }

    /// <summary>
    /// Mirror of the left outline. Block-side x values count from the right edge and the far edge
    /// lies at x = 0, so the defaults give (1870, 1060), (1770, 20), (0, 20) and (0, 1060).
    /// </summary>
    private void DrawPoolOutlineRight(Graphics graphics)
    {
        PointF[] refPts =
        {
            new(FullFrameWidth - Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY),
            new(FullFrameWidth - Settings.LanesTopOffsetX,    Settings.LanesTopOffsetY),
            new(0,                                            Settings.LanesTopEdgeOffsetY),
            new(0,                                            FullFrameHeight - Settings.LanesBottomEdgeOffsetY)
        };

        graphics.FillPolygon(Brushes.RoyalBlue.WithOpacity(80), refPts);
        graphics.DrawPolygon(new Pen(Color.Black, 5).WithOpacity(80), refPts);

        if (LanesTopBlocksFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - Settings.LanesTopOffsetX - 6,
                                               Settings.LanesTopOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - Settings.LanesTopOffsetX - 6,
                                               Settings.LanesTopOffsetY - 6, 12, 12));
        }

        if (LanesTopEdgeFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(0, Settings.LanesTopEdgeOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(0, Settings.LanesTopEdgeOffsetY - 6, 12, 12));
        }

        if (LanesBottomBlocksFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - Settings.LanesBottomOffsetX - 6,
                                               FullFrameHeight - Settings.LanesBottomOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(FullFrameWidth - Settings.LanesBottomOffsetX - 6,
                                               FullFrameHeight - Settings.LanesBottomOffsetY - 6, 12, 12));
        }

        if (LanesBottomEdgeFocused)
        {
            graphics.FillEllipse(new SolidBrush(Color.FromArgb(255, 10, 10)).WithOpacity(80),
                                 new Rectangle(0, FullFrameHeight - Settings.LanesBottomEdgeOffsetY - 6, 12, 12));
            graphics.DrawEllipse(new Pen(Color.DarkRed, 3).WithOpacity(80),
                                 new Rectangle(0, FullFrameHeight - Settings.LanesBottomEdgeOffsetY - 6, 12, 12));
        }
    }

    /// <summary>
    /// A new event or heat puts the lanes back on the start list unless a race is running, in which
    /// case nothing changes. Every lane starts 1920 px out and slides back in with
    /// TowardBlocksStop.
    /// </summary>
    private void EventHeatChanged(EventHeatChangedEventArgs obj)
    {
        PoolAndTimer poolAndTimer = new(obj.PoolId, obj.TimerNumber);
        if (!_dataStore.InputData.ContainsKey(poolAndTimer)) return;
        switch (_dataStore.InputData[poolAndTimer].SwimmingData.CurrentRaceRenderingState)
        {
            case RaceRenderingState.RaceRunning:
                break;
            case RaceRenderingState.StartList:
            case RaceRenderingState.RaceReset:
            default:
                _logger.LogInformation("Showing Start List");
                _dataStore.InputData[poolAndTimer].SwimmingData.CurrentRaceRenderingState = RaceRenderingState.StartList;
                _dataStore.InputData[poolAndTimer].SwimmingData.Lanes.ForEach(l =>
                                                                                              {
                                                                                                  l.LaneRenderingState           = LaneRenderingState.StartList;
                                                                                                  l.TransitionDirection = TransitionDirection.TowardBlocksStop;
                                                                                                  l.TransitionOffsetX   = hiDefWidth;
                                                                                              });
                break;
        }
    }

    /// <summary>
    /// The same four corners as the outline, in perimeter order. RenderInLanes clips to this
    /// polygon, so lanes sliding in or out are cut at the pool's edges.
    /// </summary>
    private PointF[] GetClipGeometryLeft()
    {
        PointF[] clipPoly =
        {
            new(Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(FullFrameWidth, Settings.LanesTopEdgeOffsetY),
            new(FullFrameWidth, FullFrameHeight - Settings.LanesBottomEdgeOffsetY),
            new(Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY)
        };
        return clipPoly;
    }

    private PointF[] GetClipGeometryRight()
    {
        PointF[] clipPoly =
        {
            new(FullFrameWidth - Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(0,                                         Settings.LanesTopEdgeOffsetY),
            new(0, FullFrameHeight                         - Settings.LanesBottomEdgeOffsetY),
            new(FullFrameWidth    - Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY)
        };
        return clipPoly;
    }

    /// <summary>
    /// Gradient for the name box. Alpha 200 at the focus fades to alpha 0 at the path edge. The
    /// focus is centred at x = 0 and halfway down the path's bounds.
    /// </summary>
    private PathGradientBrush GetLaneNameBackgroundBrushLeft(GraphicsPath path, Color color, int laneNumber)
    {
        PathGradientBrush gradientBrush = new(path);

        gradientBrush.CenterPoint = new(0, path.GetBounds().Top + path.GetBounds().Height / 2);

        // Lower row numbers get a wider focus. With 8 lanes, row 1 gets 7 × 0.009 + 0.9 = 0.963
        // and row 8 gets 0.9; the height scale stays 1.
        gradientBrush.FocusScales = new((Settings.LaneCount - laneNumber) * 0.009f + .9f, 1);
        gradientBrush.CenterColor = Color.FromArgb(200, color.R, color.G, color.B);
        Color[] colors = { Color.FromArgb(0, color.R, color.G, color.B) };
        gradientBrush.SurroundColors = colors;
        gradientBrush.WrapMode = WrapMode.Clamp;

        return gradientBrush;
    }

    private PathGradientBrush GetLaneNameBackgroundBrushRight(GraphicsPath path, Color color, int laneNumber)
    {
        PathGradientBrush gradientBrush = new(path);

        // A right-side pool puts the centre at the path's right edge and uses a fixed 0.5 width
        // scale, so the colour fades from the right side of the name box.
        gradientBrush.CenterPoint = new(path.GetBounds().Right, path.GetBounds().Top + path.GetBounds().Height / 2);

        gradientBrush.FocusScales = new(.5f, 1);
        gradientBrush.CenterColor = Color.FromArgb(200, color.R, color.G, color.B);
        Color[] colors = { Color.FromArgb(0, color.R, color.G, color.B) };
        gradientBrush.SurroundColors = colors;
        gradientBrush.WrapMode = WrapMode.Clamp;

        return gradientBrush;
    }

    /// <summary>
    /// Perspective target for a left-side pool. The top far corner is pulled in by 1.2 times the
    /// difference between the top and bottom block offsets. With the defaults 150 and 50 it lands
    /// at x = 1920 − 120 = 1800, while the bottom far corner stays at 1920.
    /// </summary>
    private PointF[] GetWarpGeometryLeft()
    {
        PointF[] warpGeo =
        {
            new(Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(FullFrameWidth - 1.2f * (Settings.LanesTopOffsetX - Settings.LanesBottomOffsetX),
                Settings.LanesTopEdgeOffsetY),
            new(Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY),
            new(FullFrameWidth, FullFrameHeight - Settings.LanesBottomEdgeOffsetY)
        };
        return warpGeo;
    }

    /// <summary>
    /// Mirror for a right-side pool. With the defaults, the top far corner lies at x = 120 and the
    /// top block corner at 1920 − 150 = 1770.
    /// </summary>
    private PointF[] GetWarpGeometryRight()
    {
        PointF[] warpGeo =
        {
            new(1.2f                                       * (Settings.LanesTopOffsetX - Settings.LanesBottomOffsetX),
                Settings.LanesTopEdgeOffsetY),
            new(FullFrameWidth - Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(0, FullFrameHeight - Settings.LanesBottomEdgeOffsetY),
            new(FullFrameWidth - Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY)
        };
        return warpGeo;
    }

    private PointF[] GetWarpPolygonLeft()
    {
        PointF[] warpGeo =
        {
            new(Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(FullFrameWidth - 1.2f * (Settings.LanesTopOffsetX - Settings.LanesBottomOffsetX),
                Settings.LanesTopEdgeOffsetY),
            new(FullFrameWidth, FullFrameHeight - Settings.LanesBottomEdgeOffsetY),
            new(Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY)
        };
        return warpGeo;
    }

    private PointF[] GetWarpPolygonRight()
    {
        PointF[] warpGeo =
        {
            new(FullFrameWidth              - Settings.LanesTopOffsetX, Settings.LanesTopOffsetY),
            new(1.2f * (Settings.LanesTopOffsetX - Settings.LanesBottomOffsetX), Settings.LanesTopEdgeOffsetY),
            new(0, FullFrameHeight - Settings.LanesBottomEdgeOffsetY),
            new(FullFrameWidth - Settings.LanesBottomOffsetX, FullFrameHeight - Settings.LanesBottomOffsetY)
        };
        return warpGeo;
    }

    /// <summary>
    /// Turns a newly arrived lane time into a split or finish display. It ignores events before the
    /// data is settled, events that carry neither the All flag nor the Time flag, blank times, and
    /// a time equal to the last one shown, so a repeated event does not restart the animation.
    /// </summary>
    private async void LaneDataChanged(LaneDataChangedEventArgs obj)
    {
        PoolAndTimer poolAndTimer = new(obj.PoolId, obj.TimerNumber);
        if (!_dataStore.InputData.ContainsKey(poolAndTimer)) return;
        if (!_dataStore.DataSettled) return;
        if (!obj.WhatChanged.HasFlag(LaneDataChangedFlags.All) &&
            !obj.WhatChanged.HasFlag(LaneDataChangedFlags.Time))
            return;

        // obj.LaneNumber is 1-based and indexes the lane list directly.
        LaneDataForOverlay laneData = _dataStore.InputData[poolAndTimer].SwimmingData.Lanes[obj.LaneNumber - 1];
        if (string.IsNullOrWhiteSpace(laneData.Time) || laneData.Time == laneData.LastTimeShown)
        {
            return;
        }
        
        // Stored before the state changes, so a later event with the same time returns early at
        // the check above.
        laneData.LastTimeShown = laneData.Time;
        // When the finish is armed, a time after 1 length or after an even number of lengths
        // counts as the finish. Example: 1, 2 and 4 lengths give Finish, while 3 gives a split.
        // The lane is locked while its state changes, as the render thread locks it for each
        // animation step.
        if(laneData.IsFinishArmed && (laneData.LengthsCompletedNumber == 1 || laneData.LengthsCompletedNumber % 2 == 0))
        {
            lock (laneData)
            {
                // Finish and split both slide the lane in from −1920 with AwayFromBlocksStop. The
                // state decides the box colours and the extra 240-px shift in DrawLaneOntoPool.
                laneData.LaneRenderingState = LaneRenderingState.Finish;
                laneData.TransitionDirection = TransitionDirection.AwayFromBlocksStop;
                laneData.TransitionOffsetX = -hiDefWidth;
            }
        }
        else 
        {
            // Kept so the check after the delay can tell whether a newer time has replaced this
            // split.
            var splitTime = laneData.LastTimeShown;
            lock (laneData)
            {
                laneData.LaneRenderingState   = LaneRenderingState.Split;
                laneData.TransitionDirection = TransitionDirection.AwayFromBlocksStop;
                laneData.TransitionOffsetX   = -hiDefWidth;
            }

            // The split stays in place for SplitHoldTime. After that the lane slides out to the
            // right and is cleared when the slide completes, unless a finish, a later split or a
            // new start list has taken its place in the meantime. A reset only empties
            // LastTimeShown.
            await Task.Delay(Settings.SplitHoldTime);
            lock (laneData)
            {
                if (laneData.LaneRenderingState != LaneRenderingState.Split ||
                    (laneData.LastTimeShown != splitTime && laneData.LastTimeShown != string.Empty)) return;
                _logger.LogTrace("{0} Clearing", laneData.RealLaneNumber);
                // Slides out from 0 until the offset reaches FullFrameWidth; DrawLaneOntoPool then
                // marks the lane Clear.
                laneData.LaneRenderingState   = LaneRenderingState.ClearingSplit;
                laneData.TransitionDirection = TransitionDirection.AwayFromBlocksVanish;
                laneData.TransitionOffsetX   = 0;
            }
        }
    }

    /// <summary>
    /// Draws the in-pool layout. During pool setup it draws only the outline; otherwise it draws
    /// every lane warped onto the pool under a clip, then the event/heat box at top left and the
    /// title and running-time box at top right. The setup branch returns before the store is read,
    /// so the outline can be adjusted before any data arrives.
    /// </summary>
    private void RenderInLanes(Graphics graphics)
    {
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        if (SettingUpPool)
        {
            if (Settings.FromRightSide)
                DrawPoolOutlineRight(graphics);
            else
                DrawPoolOutlineLeft(graphics);
            return;
        }

        if (_dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;

        // The saved state has no clip. Restoring it after the lanes removes the pool clip, so the
        // header boxes can be drawn anywhere.
        var graphicsState = graphics.Save();
        using GraphicsPath path = new();
        if (Settings.FromRightSide)
        {
            path.AddPolygon(GetClipGeometryRight());
            graphics.SetClip(path);
            for (var i = 1; i <= Settings.LaneCount; i++) DrawLaneOntoPool(graphics, i);

            graphics.Restore(graphicsState);
        }
        else
        {
            path.AddPolygon(GetClipGeometryLeft());
            graphics.SetClip(path);
            for (var i = 1; i <= Settings.LaneCount; i++) DrawLaneOntoPool(graphics, i);

            graphics.Restore(graphicsState);
        }

        // Low quality draws the header boxes at half scale, so the event box at (20, 20) sized 250
        // × 95 lands at (10, 10) sized 125 × 47.5. The state is restored at the end of the method.
        if (Settings.UseLowQuality)
        {
            graphicsState = graphics.Save();
            graphics.ScaleTransform(0.5f, 0.5f);
        }

        
        // Top-left box from x = 20 to 270: labels left-aligned, numbers right-aligned in the cells
        // from x = 120 to 270.
        graphics.FillRectangle(new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeBackground ?? Color.DodgerBlue).WithOpacity(90), 20, 20, teamWidth, 95);
        Pen innerPen = new(new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), 3) { Alignment = PenAlignment.Inset };
        graphics.DrawRectangle(innerPen.WithOpacity(90), 20, 20, teamWidth, 95);

        using Font labelFontToRender = new(LaneNumberFontFamily, 35, FontStyle.Bold);
        var eventForDisplay = string.IsNullOrWhiteSpace(Settings.EventTranslation) ? "Event:" : Settings.EventTranslation + ":";
        var heatForDisplay = string.IsNullOrWhiteSpace(Settings.HeatTranslation) ? "Heat:" : Settings.HeatTranslation + ":";
        graphics.DrawString(eventForDisplay, labelFontToRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), new RectangleF(20, 20, 200, 50),
                            LeftStringFormat);
        graphics.DrawString(heatForDisplay, labelFontToRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), new RectangleF(20, 70, 200, 50),
                            LeftStringFormat);

        using var valueFontToRender = new Font(LaneNumberFontFamily, 35);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].SwimmingData.EventNumber.ToString(), valueFontToRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), new RectangleF(120, 20, 150, 50),
                            RightStringFormat);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].SwimmingData.HeatNumber.ToString(), valueFontToRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), new RectangleF(120, 70, 150, 50),
                            RightStringFormat);

        // Top-right box from 1600 to 1900: a 35-px band in the text colour for the event title
        // above a 60-px band for the running time.
        graphics.FillRectangle(new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White).WithOpacity(90), 1600, 20, 300, 35);
        graphics.FillRectangle(new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeBackground ?? Color.DodgerBlue).WithOpacity(90), 1600, 55, 300, 60);
        graphics.DrawRectangle(innerPen.WithOpacity(90), 1600, 20, 300, 95);

        var eventTitle = AdjustingLanes ? "200 METER FREESTYLE" : _dataStore.InputData[poolAndTimer].SwimmingData.EventTitle;
        using Font eventTitleFont = new(LaneNumberFontFamily, 20, FontStyle.Bold);
        // Fits the event title into 300 px. A title measuring 400 px gives 300 / 400 = 0.75 and a
        // 15-point font; a ratio of 1 or more keeps 20 points.
        SizeF customSize = graphics.MeasureString(eventTitle, eventTitleFont);
        float titleWidthMultiplier = 300 / customSize.Width;
        titleWidthMultiplier = Math.Clamp(titleWidthMultiplier, 0.5f, 1.5f);
        Font eventTitleFontRender;
        if (titleWidthMultiplier < 1)
        {
            eventTitleFontRender = new(LaneNumberFontFamily, 20 * titleWidthMultiplier, FontStyle.Bold);
            graphics.DrawString(eventTitle, eventTitleFontRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeBackground ?? Color.DodgerBlue), new RectangleF(1600, 20, 300, 39),
                            CenteredStringFormat);
        }
        else
        {
            eventTitleFontRender = new(LaneNumberFontFamily, 20, FontStyle.Bold);
            graphics.DrawString(eventTitle, eventTitleFontRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeBackground ?? Color.DodgerBlue), new RectangleF(1600, 20, 300, 39),
                            CenteredStringFormat);
        }
        // The running time is right-aligned in the lower band. Preview shows a sample time.
        var runningTime = AdjustingLanes ? "1:56.4" : _dataStore.InputData[poolAndTimer].SwimmingData.RunningTime;
        graphics.DrawString(runningTime, labelFontToRender,
                            new SolidBrush(Settings.SwimmingHighDefEventHeatRunningTimeText ?? Color.White), new RectangleF(1600, 60, 300, 60),
                            RightStringFormat);
        if (Settings.UseLowQuality)
        {
            graphics.Restore(graphicsState);
        }
    }

    /// <summary>
    /// Runs on a background thread. On Running it waits StartListHoldTime, then sends every lane
    /// off toward the blocks, and the lanes become Clear once they pass -1920. The race state
    /// changes to RaceRunning only after the wait, and not at all when a reset or a new event or
    /// heat came during it. Reset only records the state and leaves the lanes as they are.
    /// </summary>
    private async void RunningStateChanged(RunningStateChangedEventArgs obj)
    {
        PoolAndTimer poolAndTimer = new(obj.PoolId, obj.TimerNumber);
        if (!_dataStore.InputData.ContainsKey(poolAndTimer)) return;
        switch (obj.RaceRunningState)
        {
            case RaceRunningState.Running:
                var swimming = _dataStore.InputData[poolAndTimer].SwimmingData;
                // Event and heat are captured before the wait. If they differ afterwards, a new
                // heat has arrived and its start list stays on screen.
                var eventAndHeat = (swimming.EventNumber, swimming.HeatNumber);
                await Task.Delay(Settings.StartListHoldTime);
                if (swimming.RunningState != RaceRunningState.Running || (swimming.EventNumber, swimming.HeatNumber) != eventAndHeat) break;
                _logger.LogInformation("Clearing Start List");
                _dataStore.InputData[poolAndTimer].SwimmingData.CurrentRaceRenderingState = RaceRenderingState.RaceRunning;
                _dataStore.InputData[poolAndTimer].SwimmingData.Lanes.ForEach(l =>
                 {
                     l.LaneRenderingState = LaneRenderingState.ClearingStartList;
                     l.TransitionDirection = TransitionDirection.TowardBlocksVanish;
                     l.TransitionOffsetX = 0;
                 });
                break;
            case RaceRunningState.Reset:
                _dataStore.InputData[poolAndTimer].SwimmingData.CurrentRaceRenderingState = RaceRenderingState.RaceReset;
                break;
        }
    }

    #endregion


    #region Polo

    /// <summary>
    /// Draws the compact water-polo bug near the top-left: home and guest rows with colour strips,
    /// scores and up to three exclusion boxes each, then a row with game time, period label and
    /// shot time. With a debugger attached everything moves 5 px right and down. Timer number 0
    /// reads timer 1's data.
    /// </summary>
    private void RenderPoloBug(Graphics graphics)
    {
        var xOffset = 310 + (Debugger.IsAttached ? 5 : 0);
        var yOffset = 54 + (Debugger.IsAttached ? 5 : 0);
        
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber == 0 ? 1 : Settings.TimerNumber);
        // Outside preview, nothing is drawn when this pool and timer has no data.
        if (!AdjustingLanes && _dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;
        StringFormat centerCenterStringFormat = new()
                                       {
                                           Alignment = StringAlignment.Center,
                                           LineAlignment = StringAlignment.Center
                                       };
        StringFormat leftCenterStringFormat = new()
                                         {
                                             Alignment = StringAlignment.Near,
                                             LineAlignment = StringAlignment.Center
                                         };
        StringFormat rightCenterStringFormat = new()
                                         {
                                             Alignment = StringAlignment.Far,
                                             LineAlignment = StringAlignment.Center
                                         };

        using Font valueFont = new(new FontFamily("Calibri"), 42, FontStyle.Bold, GraphicsUnit.Pixel);
        using Font shortValueFont = new(new FontFamily("Calibri"), 35, GraphicsUnit.Pixel);
        // Preview sample. Only guest exclusion A is filled, so that is the only exclusion box
        // shown.
        var dataToRender = AdjustingLanes ? new()
        {
            GameTime = "6:47",
            ShotTime = "21",
            Period = "2",
            HomeTeamName = "HOME",
            GuestTeamName = "GUEST",
            HomeScore = "3",
            GuestScore = "1",
        GuestExclusionTimeA = "13",
        GuestExclusionPlayerA = "8",
        } : _dataStore.InputData[poolAndTimer].PoloData;

        // Box fills are drawn with smoothing off so their edges are not anti-aliased. HighQuality,
        // the mode Render set for the session, is restored before any text is drawn.
        graphics.SmoothingMode = SmoothingMode.None;
        
        // Layout from (310, 54). Rows are 54 px high with 4-px gaps, so the guest row starts at y
        // = 112 and the time row at y = 170. Exclusion boxes are 70 px wide at x = 506, 580 and
        // 654.
        Rectangle homeName = new(xOffset, yOffset, 192, 54);
        Rectangle guestName = new(xOffset, yOffset + 54 + 4, 192, 54);

        Rectangle homeExclusionA = new(xOffset + 192 + 4, yOffset, 70, 54);
        Rectangle homeExclusionB = new(xOffset + 192 + 8 + 70, yOffset, 70, 54);
        Rectangle homeExclusionC = new(xOffset + 192 + 12 + 140, yOffset, 70, 54);
        
        Rectangle guestExclusionA = new(xOffset + 192 + 4, yOffset + 54 + 4, 70, 54);
        Rectangle guestExclusionB = new(xOffset + 192 + 8 + 70, yOffset + 54 + 4, 70, 54);
        Rectangle guestExclusionC = new(xOffset + 192 + 12 + 140, yOffset + 54 + 4, 70, 54);

        Rectangle timeName = new(xOffset, yOffset + 108 + 8, 110, 54);
        Rectangle periodWithText = new(xOffset + 110 + 4, yOffset + 108 + 8, 78, 54);
        Rectangle periodValue = new(xOffset + 110 + 78 + 8, yOffset + 108 + 8, 70, 54);
        
        

        graphics.FillRectangle(Brushes.LightGray, homeName);
        graphics.FillRectangle(Brushes.LightGray, guestName);
        
        // 10-px team colour strips sit just left of each name row.
        graphics.FillRectangle(new SolidBrush(Settings.TeamOneColor ?? Color.White), new Rectangle(xOffset - 10, yOffset, 10, 54));
        graphics.FillRectangle(new SolidBrush(Settings.TeamTwoColor ?? Color.DodgerBlue), new Rectangle(xOffset - 10, yOffset + 54 + 4, 10, 54));

        graphics.FillRectangle(Brushes.LightGray, timeName);
        graphics.FillRectangle(Brushes.DimGray, periodWithText);
        // Only a numeric period gets the value box and the shot time drawn in it. Codes such as H
        // or B show the period label alone.
        var isNumericPeriod = int.TryParse(dataToRender.Period, out var periodInt);
        if(isNumericPeriod)
            graphics.FillRectangle(Brushes.LightGray, periodValue);

        // An exclusion box and its text appear only when that exclusion time is not blank.
        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeA))
            graphics.FillRectangle(Brushes.LightGray, homeExclusionA);
        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeB))
            graphics.FillRectangle(Brushes.LightGray, homeExclusionB);
        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeC))
            graphics.FillRectangle(Brushes.LightGray, homeExclusionC);

        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeA))
            graphics.FillRectangle(Brushes.LightGray, guestExclusionA);
        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeB))
            graphics.FillRectangle(Brushes.LightGray, guestExclusionB);
        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeC))
            graphics.FillRectangle(Brushes.LightGray, guestExclusionC);

        graphics.SmoothingMode = SmoothingMode.HighQuality;
        
        // Names get a box 45 px narrower than the row, leaving the right end of the row to the
        // score, which is right-aligned across the full row.
        Rectangle centeredHomeName = new(homeName.Location, new(homeName.Width - 45, homeName.Height));
        Rectangle centeredGuestName = new(guestName.Location, new(guestName.Width - 45, guestName.Height));

        GraphicsHelper.DrawScaledString(graphics, dataToRender.HomeTeamName, valueFont, Brushes.Black, centeredHomeName, leftCenterStringFormat);
        GraphicsHelper.DrawScaledString(graphics, dataToRender.GuestTeamName, valueFont, Brushes.Black, centeredGuestName, leftCenterStringFormat);

        graphics.DrawString(dataToRender.HomeScore, valueFont, Brushes.Black, homeName, rightCenterStringFormat);
        graphics.DrawString(dataToRender.GuestScore, valueFont, Brushes.Black, guestName, rightCenterStringFormat);

        graphics.DrawString(dataToRender.GameTime, valueFont, Brushes.Black, timeName, centerCenterStringFormat);

        if(isNumericPeriod)
            graphics.DrawString(dataToRender.ShotTime, valueFont, Brushes.Black, periodValue, centerCenterStringFormat);

        // Period codes become labels such as 2nd or BREAK; an unknown code gives an empty label.
        var periodToDisplayString = ConvertPeriodText(dataToRender.Period);
        GraphicsHelper.DrawScaledString(graphics, periodToDisplayString, shortValueFont, Brushes.White, periodWithText, centerCenterStringFormat);

        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeA))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.HomeExclusionTimeA, valueFont, Brushes.Black, homeExclusionA, centerCenterStringFormat);
        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeB))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.HomeExclusionTimeB, valueFont, Brushes.Black, homeExclusionB, centerCenterStringFormat);
        if(!string.IsNullOrWhiteSpace(dataToRender.HomeExclusionTimeC))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.HomeExclusionTimeC, valueFont, Brushes.Black, homeExclusionC, centerCenterStringFormat);

        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeA))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.GuestExclusionTimeA, valueFont, Brushes.Black, guestExclusionA, centerCenterStringFormat);
        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeB))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.GuestExclusionTimeB, valueFont, Brushes.Black, guestExclusionB, centerCenterStringFormat);
        if(!string.IsNullOrWhiteSpace(dataToRender.GuestExclusionTimeC))
            GraphicsHelper.DrawScaledString(graphics, dataToRender.GuestExclusionTimeC, valueFont, Brushes.Black, guestExclusionC, centerCenterStringFormat);

    }

    /// <summary>
    /// Draws the full-width water-polo bar, 67 px tall, at y = 60 or y = 953 depending on
    /// PoloBarPosition. The home segment runs from 310 to 743 and the guest segment from 743 to
    /// 1176; each has a white score cell at its right end and an 8.375-px stripe along its bottom.
    /// White game-time, grey shot-time and white period cells follow up to about x = 1605. Nothing
    /// is drawn without data for this pool and timer.
    /// </summary>
    private void RenderPoloBar(Graphics graphics)
    {
        PoolAndTimer poolAndTimer = new(Settings.PoolId, Settings.TimerNumber);
        if (_dataStore?.InputData?.ContainsKey(poolAndTimer) != true) return;
        using Font valueFont = new(new FontFamily("Calibri"), 54, FontStyle.Bold, GraphicsUnit.Pixel);
        using Font smallerValueFont = new(new FontFamily("Calibri"), 45, FontStyle.Bold, GraphicsUnit.Pixel);
        int barTop;
        if (Settings.PoloBarPosition == PoloBarPosition.Top)
        {
            barTop = 60;
        }
        else
        {
            barTop = 953;
        }
        graphics.FillRectangle(new SolidBrush(Color.Green), 310,barTop,433,67);
        graphics.FillRectangle(new SolidBrush(Color.White), 634.75f,barTop,108.25f,67);
        graphics.FillRectangle(new SolidBrush(Color.FromArgb(6, 67, 140)), 743,barTop,433,67);
        graphics.FillRectangle(new SolidBrush(Color.White), 1067.75f,barTop,109.25f,67);
        graphics.FillRectangle(new SolidBrush(Color.White), 1176,barTop,144,67);
        graphics.FillRectangle(new SolidBrush(Color.LightGray), 1317.3334f,barTop,144.33333f,67);
        graphics.FillRectangle(new SolidBrush(Color.White), 1460.6666f,barTop,144.33333f,67);

        graphics.FillRectangle(new SolidBrush(Color.DodgerBlue), 310,barTop + 67 - 8.375f,433 - 5,8.375f);
        graphics.FillRectangle(new SolidBrush(Color.White), 743,barTop + 67 - 8.375f,433 - 5,8.375f);
        
        StringFormat stringFormat = new()
                                    {
                                        Alignment = StringAlignment.Center,
                                        LineAlignment = StringAlignment.Center
                                    };
        // Team names are centred in the 324.75-px part of each segment to the left of its score
        // cell.
        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.HomeTeamName, valueFont, Brushes.Black, new RectangleF(310,barTop,324.75f,67), stringFormat);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.HomeScore, valueFont, Brushes.Black, new RectangleF(634.75f,barTop,108.25f,67), stringFormat);
        
        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.GuestTeamName, valueFont, Brushes.Black, new RectangleF(743,barTop,324.75f,67), stringFormat);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.GuestScore, valueFont, Brushes.Black, new RectangleF(1067.75f,barTop,108.25f,67), stringFormat);

        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.GameTime, valueFont, Brushes.Black, new RectangleF(1176,barTop,144.33333f,67), stringFormat);
        graphics.DrawString(_dataStore.InputData[poolAndTimer].PoloData.ShotTime, valueFont, Brushes.Black, new RectangleF(1320.3334f,barTop,144.33333f,67), stringFormat);
        stringFormat = new()
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        };
        var periodText = ConvertPeriodText(_dataStore.InputData[poolAndTimer].PoloData.Period);
        // BREAK is longer than the other labels, so it uses the 45-px font instead of the 54-px
        // one.
        if (periodText == "BREAK")
        {
            graphics.DrawString(periodText, smallerValueFont, Brushes.Black, new RectangleF(1464.6667f,barTop,144.33333f,67), stringFormat);
        }
        else
        {
            graphics.DrawString(periodText, valueFont, Brushes.Black,
                                new RectangleF(1464.6667f, barTop, 144.33333f, 67), stringFormat);
        }
    }

    /// <summary>
    /// Maps the period code: 1 to 4 become ordinals, H becomes HALF and B becomes BREAK. Anything
    /// else, null included, yields an empty string.
    /// </summary>
    private string ConvertPeriodText(string periodChar)
    {
        return periodChar switch
               {
                   "1" => "1st",
                   "2" => "2nd",
                   "3" => "3rd",
                   "4" => "4th",
                   "H" => "HALF",
                   "B" => "BREAK",
                   _ => string.Empty
               };
    }

    #endregion
}
