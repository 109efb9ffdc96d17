/*
 * Builds the whole motion search window in code. A 640×360 preview sits under an AnnotationCanvas
 * holding one search polygon, alongside drawing buttons, a sensitivity combo, the start button and
 * a results DataGrid bound to _results with play, picture and text columns. The constructor stores
 * the camera, channel, name and time range used by search and playback, and wires handlers defined
 * in the other parts of this class. It also registers CancelSearch with WindowRegistry. On load, a
 * preview picture is fetched through the supplied delegate with a 10-second timeout, and failures
 * there are only audited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Annotation;
using App.Cameras;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using D;
using d;
using Localization;
using Support;

namespace App.Licensing;

sealed partial class MotionSearchWindow : Window
{
    /// <summary>
    /// Camera, channel, name and time range are fixed at construction; SearchAsync and PlayFromPeak
    /// read them.
    /// </summary>
    readonly CameraConfig _camera;
    readonly int _channel;
    readonly string _name;
    readonly DateTimeOffset _from;
    readonly DateTimeOffset _to;
    /// <summary>
    /// The canvas shares a grid cell with _poster and is added after it, so the polygon is drawn
    /// over the preview.
    /// </summary>
    readonly AnnotationCanvas _renderer = new ();
    readonly Image _poster = new ()
    {
        Width = 640,
        Height = 360,
        Stretch = Stretch.Uniform
    };
    /// <summary>
    /// This is the only part loaded into _renderer, and SearchAsync reads its Points, Closed and
    /// Shape.
    /// </summary>
    readonly AnnotationCanvas.AnnotationPart _polygon =
        new (StringTable.SearchRegionName(), false, 3, 16, 0);
    readonly ComboBox ThresholdCombo = new () { MinWidth = 120 };
    readonly Button StartButton = new ()
    {
        Content = StringTable.SearchButtonText(),
        MinWidth = 120
    };
    /// <summary>
    /// It starts hidden, and the drawing handlers show or hide it.
    /// </summary>
    readonly Button FinishButton = new ()
    {
        Content = StringTable.FinishDrawingText(),
        MinWidth = 70,
        Visibility = Visibility.Collapsed
    };
    readonly Button DrawButton = new ()
    {
        Content = StringTable.DrawRegionText(),
        MinWidth = 90
    };
    readonly Button ResetButton = new ()
    {
        Content = StringTable.ResetRegionText(),
        MinWidth = 90
    };
    /// <summary>
    /// During a search this shows the latest frame time, and the stopped message quotes it.
    /// </summary>
    readonly TextBlock CountText = new ()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0)
    };
    readonly TextBlock _status = new ()
    {
        Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// This is the grid's ItemsSource; SearchAsync clears it and appends to it.
    /// </summary>
    readonly ObservableCollection<MotionHit> _results = new ();

    public MotionSearchWindow(CameraConfig camera, int channel, string name,
        DateTimeOffset from, DateTimeOffset to,
        Func<CancellationToken, Task<byte[]>> firstPicture)
    {
        _camera = camera;
        _channel = channel;
        _name = name;
        _from = from;
        _to = to;

        // An implicit style keyed on Window is not applied to derived window types, so it is
        // fetched and set explicitly.
        Style = (Style) FindResource(typeof(Window));
        Title = StringTable.MotionSearchTitle() + name;
        Width = 1240;
        Height = 720;
        MinWidth = 900;
        MinHeight = 520;

        TextBlock title = new ()
        {
            Text = StringTable.MotionSearchTitle() + name,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold
        };
        TextBlock caption = new ()
        {
            Text = from.ToLocalTime().ToString(StringTable.DateTimeFormat()) +
                StringTable.RangeSeparator() +
                to.ToLocalTime().ToString(StringTable.DateTimeFormat()),
            Margin = new Thickness(0, 3, 0, 12)
        };
        // A resource reference keeps the foreground following later resource changes.
        caption.SetResourceReference(TextBlock.ForegroundProperty,
            StringTable.StringAt17());

        _polygon.Closed = false;
        // The canvas starts with _polygon open as its single part; OnReset repeats this same call.
        _renderer.Load(
            new SingleItemList<AnnotationCanvas.AnnotationPart>(_polygon), 0,
            Array.Empty<(bool, IReadOnlyList<NormalizedPoint>)>(), true);
        _renderer.Finished += OnFinished;
        _renderer.Drawing += OnDrawingChanged;
        DrawButton.Click += OnStartDrawing;
        FinishButton.Click += OnStopDrawing;
        ResetButton.Click += OnReset;

        DataGrid grid = new ()
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserAddRows = false,
            ItemsSource = _results
        };
        DataGridHelper.ApplyDataGridStyles(grid, null, true, true);

        // Each row gets a play button built from a factory. Its click reaches OnPictureClick,
        // which finds the row through the button's DataContext.
        FrameworkElementFactory playFactory = new (typeof (Button));
        playFactory.SetValue(ContentControl.ContentProperty, StringTable.PlayGlyph());
        playFactory.SetResourceReference(FrameworkElement.StyleProperty,
            StringTable.PlayButtonStyleKey());
        // Being unfocusable, the button does not take keyboard focus from the grid when clicked.
        playFactory.SetValue(UIElement.FocusableProperty, false);
        playFactory.SetResourceReference(Control.ForegroundProperty,
            StringTable.PlayForegroundKey());
        playFactory.SetValue(FrameworkElement.ToolTipProperty,
            StringTable.PlayTooltip());
        playFactory.AddHandler(ButtonBase.ClickEvent,
            new RoutedEventHandler(OnPictureClick));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = playFactory },
            Width = 30,
            CanUserResize = false,
            CanUserSort = false
        });

        FrameworkElementFactory captureFactory = new (typeof (Image));
        // The image binds to MotionHit.Picture; a row without a picture shows an empty cell.
        captureFactory.SetBinding(Image.SourceProperty,
            new Binding(nameof (MotionHit.Picture)));
        captureFactory.SetValue(FrameworkElement.WidthProperty, 80d);
        captureFactory.SetValue(FrameworkElement.HeightProperty, 45d);
        captureFactory.SetValue(Image.StretchProperty, Stretch.UniformToFill);
        captureFactory.SetValue(FrameworkElement.MarginProperty,
            new Thickness(0, 2, 0, 2));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = StringTable.PictureHeader(),
            CellTemplate = new DataTemplate { VisualTree = captureFactory },
            Width = 90,
            CanUserSort = false
        });

        AddColumn(grid, StringTable.StartHeader(), nameof (MotionHit.Start), new DataGridLength(150));
        AddColumn(grid, StringTable.LengthHeader(), nameof (MotionHit.Length), new DataGridLength(100));
        // Star sizing lets the amount column take the remaining width.
        AddColumn(grid, StringTable.AmountHeader(), nameof (MotionHit.Amount), new DataGridLength(1, DataGridLengthUnitType.Star));

        // Both handlers given here end in PlayFromPeak.
        DataGridHelper.AttachRowActions<MotionHit>(grid, StringTable.ResultsContext(),
            OpenHitAsync, null, null, null, OpenHitFromGridAsync);
        Grid resultsPanel = DataGridHelper.CreateEmptyStateGrid(grid, StringTable.NoHitsText());
        // The wrapper, not the grid itself, is what goes into the layout.
        resultsPanel.Margin = new Thickness(18, 0, 0, 0);

        ThresholdCombo.Items.Add(new ComboBoxItem
        {
            Content = StringTable.LowSensitivityText(),
            Tag = MotionLevel.Low
        });
        ThresholdCombo.Items.Add(new ComboBoxItem
        {
            Content = StringTable.MediumSensitivityText(),
            Tag = MotionLevel.Medium
        });
        ThresholdCombo.Items.Add(new ComboBoxItem
        {
            Content = StringTable.HighSensitivityText(),
            Tag = MotionLevel.High
        });
        // Index 1 is Medium, the same level SearchAsync falls back to.
        ThresholdCombo.SelectedIndex = 1;

        StackPanel left = PanelLayout.TightenChildren(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = StringTable.SensitivityLabel(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                },
                ThresholdCombo,
                Spacer(16),
                StartButton,
                CountText
            }
        });

        StackPanel host = new StackPanel
        {
            Children =
            {
                new Viewbox
                {
                    // The fixed 640×360 border inside a Viewbox scales the preview and the drawing
                    // together, capped at 560 wide.
                    Child = new Border
                    {
                        Width = 640,
                        Height = 360,
                        Background = Brushes.Black,
                        Child = new Grid
                        {
                            Children = { _poster, _renderer }
                        }
                    },
                    MaxWidth = 560,
                    HorizontalAlignment = HorizontalAlignment.Left
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        DrawButton,
                        Spacer(),
                        FinishButton,
                        Spacer(),
                        ResetButton
                    }
                },
                left
            }
        };

        // The auto-sized left column holds the preview and controls, and the star column holds the
        // results.
        Grid shell = new Grid ();
        shell.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(resultsPanel, 1);
        shell.Children.Add(host);
        shell.Children.Add(resultsPanel);

        // Head docks top and _status bottom; shell, added last, fills the remaining space.
        DockPanel dock = new () { Margin = Typography.DialogPadding };
        StackPanel head = new () { Children = { title, caption } };

        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);

        dock.Children.Add(head);
        dock.Children.Add(_status);
        dock.Children.Add(shell);

        Content = dock;
        StartButton.Click += OnSearchClickAsync;
        // CancelSearch is registered with the window registry; calling it cancels any search that is
        // running.
        WindowRegistry.Register(this, CancelSearch, null);
        Closed += OnClosed;
        // As a local function, the handler captures firstPicture and camera from the constructor.
        Loaded += OnLoadedAsync;

        async void OnLoadedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                using CancellationTokenSource timeout =
                    new (TimeSpan.FromSeconds(10));
                byte[] picture = await firstPicture(timeout.Token);

                // A null or empty picture leaves _poster without a source.
                if (picture != null && picture.Length > 0)
                    _poster.Source = ThumbnailFromBytes(picture, 640);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any exception except out-of-memory, including cancellation after the timeout, is
                // only audited, and the window stays usable without a preview.
                CaltaRio.App.App.Audit.Write(StringTable.MotionSearchAuditCategory(),
                    StringTable.PreviewFailedAction(), camera.Id,
                    ErrorFormatter.Describe(ex), null, null);
            }
        }
    }
}
