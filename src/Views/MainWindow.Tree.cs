using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using DralaFen.App.Models;
using DralaFen.App.ViewModels;
using Button = System.Windows.Controls.Button;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace DralaFen.App.Views;

/// <summary>
/// The tile of the tile strip, and the small helpers the code-built tree in MainWindow.Build uses to
/// lay out, label and bind its elements.
/// </summary>
public partial class MainWindow
{
    private static readonly SolidColorBrush WindowBackground = AppBrushes.Frozen(0x1A, 0x1A, 0x1A);
    private static readonly SolidColorBrush TitleBackground = AppBrushes.Frozen(0x20, 0x20, 0x20);
    private static readonly SolidColorBrush PanelBackground = AppBrushes.Frozen(0x25, 0x25, 0x25);
    private static readonly SolidColorBrush DividerBrush = AppBrushes.Frozen(0x3A, 0x3A, 0x3C);
    private static readonly SolidColorBrush MutedText = AppBrushes.Frozen(0xA0, 0xA0, 0xA5);
    // Preview is green and program orange, the two halves of the switch pill.
    private static readonly SolidColorBrush PreviewGreen = AppBrushes.Frozen(0x27, 0xAE, 0x60);
    private static readonly SolidColorBrush LiveOrange = AppBrushes.Frozen(0xE0, 0x90, 0x3A);
    private static readonly SolidColorBrush FailedRed = AppBrushes.Frozen(0xE7, 0x4C, 0x3C);
    private static readonly Brush Dim = (Brush)new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)).GetAsFrozen();

    private static readonly IValueConverter Match = new MatchConverter();

    // The tile's frame follows the slot's state: orange while live, green while in preview.
    private static readonly Style TileStyle = BuildTileStyle();

    // The slot types whose panels show a slide or image counter and auto-advance.
    private const string SlideTypes = "PowerPoint,Pdf,Presentation";
    private const string FolderTypes = "ImageFolder,FolderVideo";
    private const string SteppedTypes = SlideTypes + "," + FolderTypes;
    private const string MediaTypes = "Video,Audio,YouTube";
    private const string AudioTypes = MediaTypes + ",WebView,Camera,ImageFolder,FolderVideo";
    private const string LoopTypes = MediaTypes + "," + SteppedTypes;

    /// <summary>
    /// Builds one tile of the strip. TileRack makes one per slot, and the slot becomes the tile's
    /// DataContext, so every binding here reads the slot. The tile's handlers are joined through
    /// the generated connector (connections 25–29) once, as the tile is made.
    /// </summary>
    private Border BuildTile()
    {
        var connector = (IStyleConnector)this;

        var settingsBtn = TileButton("⚙", "Input settings");
        connector.Connect(28, settingsBtn);
        var penBtn = TileButton("✎", "Rename");
        connector.Connect(26, penBtn);
        DockPanel.SetDock(settingsBtn, Dock.Right);
        DockPanel.SetDock(penBtn, Dock.Right);
        var swatch = Bind(new Rectangle { Width = 4, Margin = new Thickness(0, 4, 5, 4) }, Shape.FillProperty, "Color");
        var name = Bind(Caption("", 12), TextBlock.TextProperty, "DisplayName");
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var header = Bind(WithChildren(new DockPanel { LastChildFill = true }, settingsBtn, penBtn, swatch, name),
            HeightProperty, "HeaderH", source: Tile);

        var thumb = Bind(new Image { Stretch = Stretch.Uniform }, Image.SourceProperty, "CurrentThumbnailSource");
        var loadingText = Caption("", 11);
        loadingText.SetBinding(TextBlock.TextProperty, new Binding("LoadingProgress") { TargetNullValue = "Loading…" });
        var loadingMark = ShowWhen(Mark(loadingText, Dim), "IsLoading", "True");
        var failedMark = ShowWhen(Mark(Caption("Failed to load", 11), FailedRed), "HasLoadFailed", "True");
        Bind(failedMark, ToolTipProperty, "LoadFailureMessage");
        var failedSlides = ShowWhen(Bind(Caption("", 10, FailedRed), TextBlock.TextProperty, "FailedSlidesLabel"),
            "IsShowingFailedIndicator", "True");
        failedSlides.VerticalAlignment = VerticalAlignment.Bottom;
        failedSlides.TextWrapping = TextWrapping.Wrap;
        var cameraNote = ShowWhen(Mark(WithChildren(new StackPanel { VerticalAlignment = VerticalAlignment.Center },
                Bind(Caption("", 11), TextBlock.TextProperty, "CameraNoteLine1"),
                Bind(Caption("", 10, MutedText), TextBlock.TextProperty, "CameraNoteLine2")), Dim),
            "HasCameraNote", "True");
        var locate = ShowWhen(new Button { Content = "Locate file…", Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, "IsMissingFile", "True");
        locate.Click += TileLocate_Click;
        // The slot's audio level along the foot of the thumbnail. A web page shows the snake, and so
        // does file playback while real levels are off or Eco is on; a camera's own audio is always
        // measured.
        var meter = ShowWhen(new AudioMeter { Height = 4, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false },
            "Type", AudioTypes);
        Bind(meter, AudioMeter.LevelProperty, "LiveAudioLevel");
        Bind(meter, AudioMeter.SnakeActiveProperty, "MeterSnakeActive");
        Bind(meter, AudioMeter.IsWebViewProperty, "Type", match: "WebView");
        meter.Style = new Style(typeof(AudioMeter))
        {
            Setters = { new Setter(AudioMeter.ForceSnakeProperty, new Binding("DataContext.MeterUseSnakeForVideo") { Source = this }) },
            Triggers = { new DataTrigger { Binding = new Binding("Type"), Value = InputType.Camera,
                Setters = { new Setter(AudioMeter.ForceSnakeProperty, false) } } },
        };
        var thumbArea = Bind(WithChildren(new Grid { Background = Brushes.Black, ClipToBounds = true },
                thumb, loadingMark, failedMark, failedSlides, cameraNote, locate, meter),
            HeightProperty, "ThumbH", source: Tile);

        var liveMark = ShowWhen(Caption("LIVE", 10, LiveOrange), "IsLive", "True");
        var previewMark = ShowWhen(Caption("PREVIEW", 10, PreviewGreen), "IsPreview", "True");
        var typeLabel = Bind(Caption("", 10, MutedText), TextBlock.TextProperty, "TypeLabel");
        typeLabel.Margin = new Thickness(5, 0, 0, 0);
        var audioWarning = ShowWhen(TileButton("🔊", "Playing sound while off air — click to mute"), "IsUnassignedWithAudio", "True");
        audioWarning.Foreground = LiveOrange;
        connector.Connect(27, audioWarning);
        var timerBox = ShowWhen(new TextBox { Width = 34, Margin = new Thickness(2, 2, 0, 2), ToolTip = "Seconds per slide when auto-advancing" },
            "Type", SteppedTypes);
        timerBox.SetBinding(TextBox.TextProperty, new Binding("AutoAdvanceSeconds"));
        connector.Connect(29, timerBox);
        DockPanel.SetDock(timerBox, Dock.Right);
        DockPanel.SetDock(audioWarning, Dock.Right);
        var controls = Bind(WithChildren(new DockPanel { LastChildFill = false },
                timerBox, audioWarning, liveMark, previewMark, typeLabel),
            HeightProperty, "ControlsH", source: Tile);

        var slide = Bind(Caption("", 10, MutedText), TextBlock.TextProperty, "SlideCounterText");
        Bind(slide, HeightProperty, "SlideH", source: Tile);
        Bind(slide, MarginProperty, "SlideGap", source: Tile);

        var clear = new MenuItem { Header = "Clear Slot" };
        clear.Click += TileClear_Click;

        var tile = new Border
        {
            Width = 132,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(4, 0, 4, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2),
            Background = PanelBackground,
            Style = TileStyle,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            ContextMenu = new ContextMenu { Items = { clear } },
            Child = WithChildren(new StackPanel(), header, thumbArea, controls, slide),
        };
        // Only occupied slots show a tile.
        ShowWhen(tile, "IsOccupied", "True");
        connector.Connect(25, tile);
        return tile;
    }

    private void TileLocate_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is InputSlot slot)
            ((MainViewModel)DataContext).LocateMissingFileCommand.Execute(slot.SlotIndex);
        e.Handled = true;
    }

    private void TileClear_Click(object sender, RoutedEventArgs e)
    {
        // The menu takes the tile's DataContext when it opens, so the sender carries the slot.
        if ((sender as FrameworkElement)?.DataContext is InputSlot slot)
            ((MainViewModel)DataContext).CloseSlotCommand.Execute(slot.SlotIndex);
    }

    private static Style BuildTileStyle()
    {
        var style = new Style(typeof(Border));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, DividerBrush));
        // The live trigger comes last, so a slot that is both shows as live.
        style.Triggers.Add(new DataTrigger
        {
            Binding = new Binding("IsPreview"), Value = true,
            Setters = { new Setter(Border.BorderBrushProperty, PreviewGreen) },
        });
        style.Triggers.Add(new DataTrigger
        {
            Binding = new Binding("IsLive"), Value = true,
            Setters = { new Setter(Border.BorderBrushProperty, LiveOrange) },
        });
        return style;
    }

    private static Button TileButton(string glyph, string tip) => new()
    {
        Content = glyph,
        ToolTip = tip,
        Padding = new Thickness(3, 0, 3, 0),
        Background = Brushes.Transparent,
        Foreground = Brushes.White,
        BorderThickness = new Thickness(0),
        Focusable = false,
    };

    // A centred label over a dimmed band of the thumbnail.
    private static Border Mark(UIElement content, Brush background) => new()
    {
        Background = background,
        Child = content,
        Padding = new Thickness(4),
    };

    // A Border with a background, so the whole row takes the click and not only its text.
    private static Border DropdownItem(string text) => new()
    {
        Background = PanelBackground,
        Padding = new Thickness(14, 6, 14, 6),
        Cursor = Cursors.Hand,
        Child = Caption(text),
    };

    // The panel header: the slot's name and its rename button.
    private Grid PanelHeader(string name, string slotPath, Button renameButton)
    {
        var slotName = Bind(Caption("", 12), TextBlock.TextProperty, slotPath + ".DisplayName");
        slotName.Margin = new Thickness(8, 0, 0, 0);
        slotName.TextTrimming = TextTrimming.CharacterEllipsis;
        renameButton.HorizontalAlignment = HorizontalAlignment.Right;
        renameButton.ToolTip = "Rename";
        return WithChildren(new Grid { Name = name, Height = _headerRowH }, slotName, renameButton);
    }

    // The black body a panel's content is shown in. It is focusable, so keyboard focus can rest on
    // it while a web page inside takes the keys.
    private static Grid PanelBody(string name) => new()
    {
        Name = name,
        Background = Brushes.Black,
        ClipToBounds = true,
        Focusable = true,
        FocusVisualStyle = null,
    };

    private static TextBlock TimerOverlay(string name, string slotPath)
    {
        var overlay = new TextBlock
        {
            Name = name,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Bind(overlay, TextBlock.TextProperty, slotPath + ".TimerDisplayText");
        Bind(overlay, TextBlock.ForegroundProperty, slotPath + ".TimerTextColor");
        Bind(overlay, TextBlock.FontFamilyProperty, slotPath + ".TimerFontFamily");
        return ShowWhen(overlay, slotPath + ".TimerEnabled", "True");
    }

    private static TextBlock SpeakerNotesOverlay(string name, string slotPath)
    {
        var overlay = new TextBlock
        {
            Name = name,
            Foreground = Brushes.White,
            Background = Dim,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(8, 4, 8, 4),
            IsHitTestVisible = false,
        };
        Bind(overlay, TextBlock.TextProperty, slotPath + ".SpeakerNotesText");
        Bind(overlay, TextBlock.FontFamilyProperty, slotPath + ".SpeakerNotesFontFamily");
        return ShowWhen(overlay, slotPath + ".HasSpeakerNotes", "True");
    }

    // The expand button over a web page. Built without CreateButton: it is driven by raw mouse
    // handlers, and ApplyPanelSizes places it by Canvas.Left/Top.
    private static Button ExpandButton(string name, string slotPath) => ShowWhen(new Button
    {
        Name = name,
        Content = "⤢",
        ToolTip = "Expand the web page — drag to move",
        Width = HeaderFull,
        Height = HeaderFull,
    }, slotPath + ".Type", "WebView");

    private static Slider Scrubber(string name, string slotPath)
    {
        var scrubber = new Slider { Name = name, Minimum = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        Bind(scrubber, RangeBase.MaximumProperty, slotPath + ".ScrubberMaximum");
        // The seek on release reads the position the scrubber wrote.
        Bind(scrubber, RangeBase.ValueProperty, slotPath + ".VideoPosition", BindingMode.TwoWay);
        return scrubber;
    }

    private static TextBlock Link(string name, string text) => new()
    {
        Name = name,
        Text = text,
        FontSize = 11,
        Foreground = MutedText,
        TextDecorations = TextDecorations.Underline,
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // A headline with the toast's close button at its right.
    private static DockPanel ToastHeader(UIElement headline, Button close)
    {
        close.Padding = new Thickness(6, 0, 6, 0);
        close.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(close, Dock.Right);
        return WithChildren(new DockPanel(), close, headline);
    }

    // A glyph in its own column left of the toast's text.
    private static Grid WithGlyph(FrameworkElement glyph, UIElement text)
    {
        glyph.Width = 20;
        glyph.Height = 20;
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ToastGlyphCol) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        return WithChildren(grid, glyph, At(text, 0, 1));
    }

    private static Path ToastGlyphPath(string name) => new()
    {
        Name = name,
        StrokeThickness = 1.5,
        Width = 24,
        Height = 24,
    };

    private static TextBlock ToastText(string text) => new()
    {
        Text = text,
        FontSize = 13,
        LineHeight = 18,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.White,
    };

    private static TextBlock ToastSubtext(string text)
    {
        var subtext = ToastText(text);
        subtext.FontSize = 12;
        subtext.Foreground = MutedText;
        return subtext;
    }

    private static TextBlock Caption(string text, double size = 12, Brush? foreground = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = foreground ?? Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Binds one property of an element to a path of its DataContext, or of <paramref name="source"/>
    /// when given. A <paramref name="match"/> list sends the value through <see cref="MatchConverter"/>.
    /// </summary>
    private static T Bind<T>(T element, DependencyProperty property, string path,
        BindingMode mode = BindingMode.Default, object? source = null, string? match = null)
        where T : FrameworkElement
    {
        var binding = new Binding(path) { Mode = mode };
        if (source is not null) binding.Source = source;
        if (match is not null)
        {
            binding.Converter = Match;
            binding.ConverterParameter = match;
            // A path through an empty slot ("LiveSlot.Type" with nothing live) never reaches the
            // converter, so it falls back to the no-match answer: hidden, unchecked, dimmed.
            binding.FallbackValue = Match.Convert(null, property.PropertyType, match, CultureInfo.InvariantCulture);
        }
        element.SetBinding(property, binding);
        return element;
    }

    // Shown only while the value at the path is one of the comma-separated values.
    private static T ShowWhen<T>(T element, string path, string values) where T : FrameworkElement
        => Bind(element, VisibilityProperty, path, match: values);

    // Runs a view-model command, with the value at parameterPath as its argument when given.
    private static T Cmd<T>(T button, string commandPath, string? parameterPath = null)
        where T : ButtonBase
    {
        button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath));
        if (parameterPath is not null)
            button.SetBinding(ButtonBase.CommandParameterProperty, new Binding(parameterPath));
        return button;
    }

    // Places an element in a grid cell.
    private static T At<T>(T element, int row, int column, int columnSpan = 1) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        if (columnSpan > 1) Grid.SetColumnSpan(element, columnSpan);
        return element;
    }

    /// <summary>
    /// Gives a grid its rows and columns from space-separated sizes as XAML writes them, e.g.
    /// "Auto * 110". An empty string leaves that side with its single default row or column.
    /// </summary>
    private static Grid Layout(Grid grid, string rows, string columns)
    {
        var sizes = new GridLengthConverter();
        foreach (var size in rows.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            grid.RowDefinitions.Add(new RowDefinition { Height = (GridLength)sizes.ConvertFromInvariantString(size)! });
        foreach (var size in columns.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)sizes.ConvertFromInvariantString(size)! });
        return grid;
    }

    /// <summary>
    /// The tile strip's ItemsControl. Each slot's container is a tile built by the given factory,
    /// so a tile's handlers are joined once, when the tile is made, and never again when it is
    /// laid out anew.
    /// </summary>
    private sealed class TileRack : ItemsControl
    {
        private readonly Func<Border> _buildTile;

        public TileRack(Func<Border> buildTile)
        {
            _buildTile = buildTile;
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }

        protected override DependencyObject GetContainerForItemOverride() => _buildTile();
    }

    /// <summary>
    /// Compares the bound value's text with the comma-separated values of the parameter ("True",
    /// "Video,Audio") and answers in the form the target wants: a Visibility, an opacity or a bool.
    /// A null value matches nothing.
    /// </summary>
    private sealed class MatchConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var text = value?.ToString();
            bool match = text is not null && ((string)parameter!).Split(',').Contains(text);
            if (targetType == typeof(Visibility)) return match ? Visibility.Visible : Visibility.Collapsed;
            if (targetType == typeof(double)) return match ? 1.0 : 0.45;
            return match;
        }

        // Only the transition chips bind back: checking one writes the style it stands for, and
        // unchecking writes nothing.
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Enum.Parse(targetType, (string)parameter!) : Binding.DoNothing;
    }
}
