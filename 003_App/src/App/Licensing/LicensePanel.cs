/*
 * Builds the WPF licensing section, made of a status card with summary rows and feature tiles and
 * an activation card that shows the license key as a QR code beside key-entry and action buttons.
 * BuildLicensePanel creates every control, stores it in one LicensePanelState and wires that
 * object's handlers, so all later updates go through its shared fields. RefreshStatus reads the
 * current plan from LicenseGate and repaints the cards. Unless the plan is open, it obtains the
 * fingerprint if none is held yet and calls Relayout, which picks the QR module size and whether
 * the buttons sit beside or under the QR. Button actions run through RunButtonAsync, and each time
 * the section becomes visible it starts a timed license poll that is cancelled when the visibility
 * changes again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using CaltaRio.App;
using CaltaRio.Core;
using BRABENO.Licensing;
using Localization;
using Microsoft.Win32;
using Playback;
using QRCoder;
using Support;

namespace App.Licensing
{
    /// <summary>License functions section content.</summary>
    internal static class LicensePanel
    {
        internal const string LicenseFunctionsKey = "LicenseFunctions";

        /// <summary>Spacing between the blocks of the section.</summary>
        private const double Gutter = 14.0;

        /// <summary>Height of one summary or feature row.</summary>
        private const double RowHeight = 22.0;

        /// <summary>Minimum width of the column beside the activation QR.</summary>
        private const double ActionColumnWidth = 240.0;

        /// <summary>Pause between license checks while the section is shown.</summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5.0);

        /// <summary>How long the section keeps checking after it is shown.</summary>
        private static readonly TimeSpan PollDuration = TimeSpan.FromMinutes(10.0);

        /// <summary>
        /// Always null, so Relayout takes its scale from the monitor DPI. A non-null value here
        /// would replace that DPI scale in every QR size calculation.
        /// </summary>
        private static double? TestScale => null;

        /// <summary>Builds the content of the licensing section.</summary>
        internal static FrameworkElement BuildLicensePanel(Func<Window> ownerWindow, Action licenseChanged)
        {
            // One state object per built panel. Every handler below is an instance method on it,
            // so the controls and layout fields it holds are shared only among this panel's
            // handlers.
            LicensePanelState state = new LicensePanelState();
            state.LicenseChanged = licenseChanged;
            state.OwnerWindowProvider = ownerWindow;

            // Three columns: a star content column with a 300 minimum, a Gutter-wide spacer and an
            // auto-sized activation card. Relayout subtracts that same 300 and Gutter from the
            // available width to find what the card may use.
            state.RootGrid = new Grid() { Margin = new Thickness(0.0, Gutter, 0.0, 0.0), UseLayoutRounding = true };
            state.RootGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0D, GridUnitType.Star), MinWidth = 300.0 });
            state.RootGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(Gutter) });
            state.RootGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            state.ContentRow = new StackPanel();

            StackPanel statusPanel = new StackPanel();
            state.LicenseStatusText = CreateText(StringTable.StringAt2(), 15.0, true, false, 4.0);
            statusPanel.Children.Add(state.LicenseStatusText);
            state.LicenseStatusText.SetValue(StatusText.SuppressProperty, true);
            state.OldLicenseNotice = CreateText(StringTable.ResourceText2959(), 0.0, false, true, 4.0);
            statusPanel.Children.Add(state.OldLicenseNotice);
            state.SummaryGrid = new Grid();
            state.SummaryGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            state.SummaryGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0D, GridUnitType.Star) });
            statusPanel.Children.Add(state.SummaryGrid);
            // The business contact details and logo (LicenseGate.HeaderNameSource), editable while the
            // licence may brand; RefreshStatus shows the button only then.
            state.BrandButton = new Button() { Content = new BrandMark() { Part = BrandMark.Parts.Symbol, Height = 16.0 }, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };
            statusPanel.Children.Add(state.BrandButton);
            state.ContentRow.Children.Add(CreateCard(statusPanel));

            StackPanel featurePanel = new StackPanel();

            // The header pairs a bold title run with SummaryRun, which FillFeatureTiles rewrites
            // with the usable and total counts each time the tiles are rebuilt.
            TextBlock featureHeader = new TextBlock() { Margin = new Thickness(0.0, 0.0, 0.0, 8.0), TextTrimming = TextTrimming.CharacterEllipsis };
            featureHeader.Inlines.Add(new Run(StringTable.ResourceText2960()) { FontWeight = FontWeights.SemiBold, FontSize = 14.0 });
            state.SummaryRun = new Run();
            state.SummaryRun.SetResourceReference(TextElement.ForegroundProperty, StringTable.StringAt17());
            featureHeader.Inlines.Add(state.SummaryRun);
            featureHeader.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt443());
            featurePanel.Children.Add(featureHeader);

            // Starts at two columns. UpdateColumns switches to three once the grid is at least 560
            // wide.
            state.FeatureGrid = new UniformGrid() { Columns = 2, Name = StringTable.ResourceText2961() };
            state.FeatureGrid.SizeChanged += state.UpdateColumns;
            featurePanel.Children.Add(state.FeatureGrid);

            Border featureCard = CreateCard(featurePanel);
            // Removes the bottom margin CreateCard gives every card, leaving no gap under this
            // card.
            featureCard.Margin = new Thickness(0.0);
            state.ContentRow.Children.Add(featureCard);

            state.RootGrid.Children.Add(state.ContentRow);

            state.LeftColumn = new StackPanel();
            state.LeftColumn.Children.Add(CreateText(StringTable.StringAt1960(), 14.0, true, false, 8.0));

            // White backing behind the grayscale QR bitmap and its white logo border.
            Border qrFrame = new Border() { Background = Brushes.White };
            qrFrame.VerticalAlignment = VerticalAlignment.Top;
            // The border returned by SetCornerResource is kept as QrFrame. Relayout replaces its
            // child whenever the QR size changes.
            state.QrFrame = CornerRadiusThemes.SetCornerResource(qrFrame, StringTable.StringAt1134());

            // The panel starts at ActionColumnWidth. Relayout widens it when the copy and activate
            // buttons together need more room.
            state.ActionPanel = new StackPanel() { Margin = new Thickness(Gutter, 0.0, 0.0, 0.0), Width = ActionColumnWidth };
            state.PurchaseButton = new Button() { Content = StringTable.ResourceText2793(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0.0, 0.0, 0.0, 8.0) };
            state.ActionPanel.Children.Add(state.PurchaseButton);

            state.CopyKeyButton = new Button() { Content = StringTable.ResourceText2962(), Padding = new Thickness(8.0, 8.0, 8.0, 8.0) };
            state.ActivateButton = new Button() { Content = StringTable.ResourceText2963(), Padding = state.CopyKeyButton.Padding, Margin = new Thickness(5.0, 0.0, 0.0, 0.0) };
            StackPanel keyButtons = PanelLayout.TightenChildren(new StackPanel() { Orientation = Orientation.Horizontal, Children = { state.CopyKeyButton, state.ActivateButton } });
            keyButtons.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
            state.ActionPanel.Children.Add(keyButtons);

            // The hint shares one grid cell with the input label and is right-aligned, so the text
            // OnKeyTextChanged sets appears at the right end of the label line.
            state.InputHintText = CreateText(StringTable.StringAt2(), 0.0, false, true, 4.0);
            state.InputHintText.HorizontalAlignment = HorizontalAlignment.Right;
            state.ActionPanel.Children.Add(new Grid() { Children = { CreateText(StringTable.ResourceText2964(), 0.0, false, true, 4.0), state.InputHintText } });

            TextBox keyInput = new TextBox();
            keyInput.AcceptsReturn = true;
            keyInput.TextWrapping = TextWrapping.Wrap;
            keyInput.Height = 52.0;
            keyInput.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            keyInput.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
            state.KeyInput = keyInput;
            state.KeyInput.Resources[StringTable.StringAt228()] = double.PositiveInfinity;

            state.ActionPanel.Children.Add(state.KeyInput);

            state.SubmitKeyButton = new Button() { Content = StringTable.StringAt1895(), Style = (Style)Application.Current.FindResource(StringTable.StringAt309()) };
            state.LoadFileButton = new Button() { Content = StringTable.ResourceText2965(), Margin = new Thickness(8.0, 0.0, 0.0, 0.0) };
            state.ActionPanel.Children.Add(PanelLayout.TightenChildren(new StackPanel() { Orientation = Orientation.Horizontal, Children = { state.SubmitKeyButton, state.LoadFileButton } }));

            state.ActionStatusText = CreateText(StringTable.StringAt2(), 0.0, false, false, 0.0);
            state.ActionStatusText.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            state.ActionPanel.Children.Add(state.ActionStatusText);
            state.ActionStatusText.SetValue(StatusText.SuppressProperty, true);

            // Two auto columns and two auto rows. The QR sits at column 0, row 0. The action panel
            // starts at column 1, row 0, and Relayout moves it to column 0, row 1 when it stacks
            // the layout.
            Grid activationGrid = new Grid();
            activationGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            activationGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            activationGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            activationGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            Grid.SetColumn(state.ActionPanel, 1);
            activationGrid.Children.Add(state.QrFrame);
            activationGrid.Children.Add(state.ActionPanel);
            state.LeftColumn.Children.Add(activationGrid);

            state.HintText = CreateText(StringTable.ResourceText2966(), 0.0, false, true, 0.0);
            state.HintText.FontSize = 11.0;
            state.HintText.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            state.LeftColumn.Children.Add(state.HintText);

            state.ActivationCard = CreateCard(state.LeftColumn);
            state.ActivationCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(state.ActivationCard, 2);
            state.RootGrid.Children.Add(state.ActivationCard);
            // A starting limit only; Relayout replaces it once it chooses a layout.
            state.HintText.MaxWidth = 494.0;

            // An empty LicenseKey means no fingerprint is held yet. RefreshStatus then tries to
            // fetch one, and Relayout stops after its width step. A KeyModuleCount of 0 means the
            // QR size has not been measured. The default LastLayout matches no real layout, so the
            // first Relayout always draws the QR.
            state.LicenseKey = StringTable.StringAt2();
            state.KeyModuleCount = 0;
            state.LastLayout = default;
            // Matches the action panel's initial width, so Relayout resets LastLayout only when
            // the buttons need more than ActionColumnWidth.
            state.CurrentPanelWidth = ActionColumnWidth;

            state.ActivateButton.Click += state.OnActivateClicked;
            state.CopyKeyButton.Click += state.CopyKey;
            state.KeyInput.TextChanged += state.OnKeyTextChanged;
            state.SubmitKeyButton.Click += state.OnSubmitClicked;
            state.LoadFileButton.Click += state.OnLoadFileClicked;
            state.PurchaseButton.Click += state.OnPurchaseClicked;
            state.BrandButton.Click += state.OnBrandClicked;

            // No poll runs until the section is shown. OnIsVisibleChanged then creates the
            // cancellation source.
            state.PollCancellation = null;
            // Visibility drives polling. The first Loaded handler lays out the QR and follows DPI
            // changes, and the second follows width changes of the parent. AccessGuard.Changed
            // repaints everything through the dispatcher.
            state.RootGrid.IsVisibleChanged += state.OnIsVisibleChanged;
            state.RootGrid.Loaded += state.OnLoaded;
            state.RootGrid.Loaded += state.AttachSizeHandler;
            AccessGuard.Changed += state.QueueRelayout;

            // Runs before layout. The buttons' DesiredSize is then 0, so the panel width stays
            // 240. The root's layout slot also has no width yet, so available is 0, which takes
            // the 4-pixel, side-by-side branch until Loaded lays it out again.
            state.RefreshStatus();
            return state.RootGrid;
        }

        /// <summary>Fills the label/value rows of the license summary.</summary>
        private static void FillInfoRows(Grid grid, IReadOnlyList<InfoRow> rows)
        {
            // Rebuilds from scratch on each call. An empty list leaves the grid with no rows.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            for (int index = 0; index < rows.Count; index++)
            {
                // Auto height with a RowHeight minimum, so a wrapped value can make its row taller
                // than 22.
                grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto, MinHeight = RowHeight });

                // The label stays on one line in the auto column. The value wraps in the star
                // column.
                TextBlock label = CreateText(rows[index].Label, 0.0, false, true, 0.0);
                label.Margin = new Thickness(0.0, 3.0, Gutter, 3.0);
                label.TextWrapping = TextWrapping.NoWrap;

                TextBlock value = CreateText(rows[index].Value, 0.0, false, false, 0.0);
                value.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
                // Warning rows switch only the value's foreground to a different theme resource.
                if (rows[index].Warning)
                {
                    value.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
                }

                Grid.SetRow(label, index);
                Grid.SetRow(value, index);
                Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
            }
        }

        /// <summary>Fills the feature tiles and the usable/total count in the header.</summary>
        private static void FillFeatureTiles(UniformGrid grid, Run summary, IReadOnlyList<FeatureTile> tiles)
        {
            grid.Children.Clear();
            foreach (FeatureTile tile in tiles)
            {
                // The leading mark and its colour depend on Usable alone. Standing decides only
                // the suffix appended to the name.
                Run mark = new Run(tile.Usable ? StringTable.ResourceText2968() : StringTable.ResourceText2967());
                mark.SetResourceReference(TextElement.ForegroundProperty, tile.Usable ? StringTable.StringAt277() : StringTable.StringAt17());

                TextBlock text = new TextBlock()
                {
                    Height = RowHeight,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0),
                    ToolTip = tile.Name + StringTable.StringAt297() + tile.State,
                };
                text.Inlines.Add(mark);
                text.Inlines.Add(new Run(tile.Standing switch
                {
                    FeatureStanding.Overlay => tile.Name + StringTable.ResourceText2969(),
                    FeatureStanding.Session => tile.Name + StringTable.ResourceText2970(),
                    _ => tile.Name
                }));

                text.SetResourceReference(TextBlock.ForegroundProperty, tile.Usable ? StringTable.StringAt443() : StringTable.StringAt17());
                grid.Children.Add(text);
            }

            // Builds the summary from a prefix, the usable count, a separator and the total. The
            // dimmed part is appended only when at least one tile is dimmed. For example, five
            // tiles with three usable and one dimmed give the prefix, 3, the separator, 5, and
            // then the dimmed text around 1.
            int dimmed = tiles.Count(tile => tile.Dimmed);
            summary.Text = string.Concat(StringTable.ResourceText2971(), tiles.Count(tile => tile.Usable), StringTable.StringAt283(), tiles.Count) +
                (dimmed > 0 ? StringTable.StringAt11() + dimmed + StringTable.ResourceText2972() : StringTable.StringAt2());
        }

        /// <summary>Wraps content in a card-styled border.</summary>
        private static Border CreateCard(UIElement content)
        {
            // The properties set after ApplyFrameStyle are assigned later, so they replace any of
            // the same properties it set directly on the card.
            Border card = new Border();
            card.Child = content;
            SettingsPanel.ApplyFrameStyle(card);
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.MinWidth = 0.0;
            card.MaxWidth = double.PositiveInfinity;
            card.Padding = new Thickness(Gutter, 8.0, Gutter, 12.0);
            card.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
            return card;
        }

        /// <summary>Renders the text as a QR code with crisp modules at the given DPI scale and a logo in the middle.</summary>
        internal static FrameworkElement CreateQrCodeElement(string text, double scale, int moduleSize = 4)
        {
            // Uses error correction level H, the highest QR level, which lets the code still be
            // read with its centre hidden under the logo.
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.H))
            {
                List<BitArray> matrix = data.ModuleMatrix;
                int modules = matrix.Count;
                // Each module becomes a moduleSize-by-moduleSize block. For example, 33 modules at
                // size 4 give a 132-pixel square of 17,424 Gray8 bytes, one byte per pixel, so the
                // stride equals side.
                int side = modules * moduleSize;
                byte[] pixels = new byte[side * side];
                for (int row = 0; row < side; row++)
                {
                    for (int column = 0; column < side; column++)
                    {
                        // Integer division maps each pixel back to its module. Dark modules become
                        // 0 (black) and light ones 255 (white).
                        pixels[row * side + column] = matrix[row / moduleSize][column / moduleSize] ? (byte)0 : (byte)255;
                    }
                }

                // Tagging the bitmap with 96 × scale DPI makes its size side / scale in
                // device-independent units. With Stretch.None and nearest-neighbour scaling, each
                // pixel lands on one device pixel. For example, 132 pixels at scale 1.5 span 88
                // units.
                BitmapSource bitmap = BitmapSource.Create(side, side, 96.0 * scale, 96.0 * scale, PixelFormats.Gray8, null, pixels, side);
                bitmap.Freeze();
                Image code = new Image() { Source = bitmap, Stretch = Stretch.None, SnapsToDevicePixels = true };
                RenderOptions.SetBitmapScalingMode(code, BitmapScalingMode.NearestNeighbor);

                // moduleWidth is one module in device-independent units. For example, with 41
                // modules, (41 − 8) × 0.22 = 7.26 floors to 7 modules. At size 4 and scale 1 that
                // gives a 28-unit logo square padded by one module of white.
                double moduleWidth = moduleSize / scale;
                double logoSide = Math.Floor((modules - 8) * 0.22) * moduleWidth;
                Border logo = new Border()
                {
                    Background = Brushes.White,
                    Width = logoSide,
                    Height = logoSide,
                    Padding = new Thickness(moduleWidth),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image() { Source = new BitmapImage(new Uri(StringTable.ResourceText2973())) }
                };

                // The grid matches the bitmap's size, and the logo border is centred over the
                // code.
                return new Grid() { Width = side / scale, Height = side / scale, Children = { code, logo } };
            }
        }

        /// <summary>Natural side in modules, for choosing the QR size before anything is drawn.</summary>
        private static int GetModuleCount(string text)
        {
            // Builds the same code at the same correction level, so the count Relayout sizes
            // against is the one CreateQrCodeElement later draws.
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.H))
            {
                return data.ModuleMatrix.Count;
            }
        }

        /// <summary>Wrapping text block.</summary>
        private static TextBlock CreateText(string text, double fontSize = 0.0, bool semiBold = false, bool muted = false, double bottomMargin = 10.0)
        {
            // A fontSize of 0 leaves the inherited size. muted picks the dim foreground resource
            // over the normal one. Callers that omit bottomMargin get 10.
            TextBlock block = new TextBlock() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 0.0, 0.0, bottomMargin) };
            if (fontSize > 0.0)
            {
                block.FontSize = fontSize;
            }
            if (semiBold)
            {
                block.FontWeight = FontWeights.SemiBold;
            }
            block.SetResourceReference(TextBlock.ForegroundProperty, muted ? StringTable.StringAt17() : StringTable.StringAt443());
            return block;
        }

        /// <summary>
        /// Holds every control of one panel together with the mutable layout and polling state. All
        /// event handlers are instance methods here and run on the panel's UI thread.
        /// </summary>
        private sealed class LicensePanelState
        {
            public UniformGrid FeatureGrid;
            public Grid RootGrid;
            public Button CopyKeyButton;
            public Button ActivateButton;
            public double CurrentPanelWidth;
            public StackPanel ActionPanel;
            /// <summary>
            /// The (scale, moduleSize, stacked) of the QR last drawn. Since moduleSize is always at
            /// least 2, the default value never matches, so setting it to default forces the next
            /// Relayout to redraw.
            /// </summary>
            public (double, int, bool) LastLayout;
            /// <summary>
            /// The text encoded into the QR and copied by CopyKey. It stays empty until
            /// LicenseGate.GetFingerprint succeeds.
            /// </summary>
            public string LicenseKey;
            public Border ActivationCard;
            /// <summary>
            /// Cached module count of LicenseKey's QR. 0 means it has not been computed yet.
            /// </summary>
            public int KeyModuleCount;
            public Border QrFrame;
            public StackPanel ContentRow;
            public StackPanel LeftColumn;
            public TextBlock HintText;
            public TextBlock LicenseStatusText;
            public TextBlock OldLicenseNotice;
            public Grid SummaryGrid;
            public Run SummaryRun;
            public Button PurchaseButton;
            public Button BrandButton;
            public TextBlock ActionStatusText;
            public TextBox KeyInput;
            public Action LicenseChanged;
            public Button SubmitKeyButton;
            public Button LoadFileButton;
            public TextBlock InputHintText;
            public Func<Window> OwnerWindowProvider;
            /// <summary>
            /// The source for the poll currently running, or null when none is.
            /// </summary>
            public CancellationTokenSource PollCancellation;

            internal void UpdateColumns(object sender, SizeChangedEventArgs e)
            {
                // For example, a width of 600 gives 3 columns and 400 gives 2. The property is
                // assigned only on a change, so a resize within the same range causes no extra
                // layout.
                int columns = e.NewSize.Width >= 560.0 ? 3 : 2;
                if (FeatureGrid.Columns != columns)
                {
                    FeatureGrid.Columns = columns;
                }
            }

            /// <summary>
            /// Sizes the QR to the width the section gets, and stacks the buttons under the QR when
            /// even the smaller QR does not fit beside them.
            /// </summary>
            internal void Relayout()
            {
                // The horizontal DPI factor, for example 1.25 at 120 DPI.
                double scale = TestScale ?? VisualTreeHelper.GetDpi(RootGrid).DpiScaleX;

                // The panel is at least 240 wide, or else the ceiling of the two key buttons'
                // desired widths added together. A change resets LastLayout, so the QR layout is
                // chosen again against the new width.
                double panelWidth = Math.Max(ActionColumnWidth, Math.Ceiling(CopyKeyButton.DesiredSize.Width + ActivateButton.DesiredSize.Width));
                if (panelWidth != CurrentPanelWidth)
                {
                    CurrentPanelWidth = panelWidth;
                    ActionPanel.Width = panelWidth;
                    LastLayout = default;
                }
                // Without a fingerprint there is no QR to size, so only the width step above
                // applies.
                if (LicenseKey.Length == 0)
                {
                    return;
                }

                // available is the root's slot width less its horizontal margins. cardWidth then
                // removes the content column's 300 minimum and the gutter. inner further removes
                // the card's padding and borders, leaving room for the QR plus the action panel.
                double available = LayoutInformation.GetLayoutSlot(RootGrid).Width - RootGrid.Margin.Left - RootGrid.Margin.Right;
                double cardWidth = available - 300.0 - Gutter;
                double inner = cardWidth - ActivationCard.Padding.Left - ActivationCard.Padding.Right - ActivationCard.BorderThickness.Left - ActivationCard.BorderThickness.Right;
                if (KeyModuleCount == 0)
                {
                    KeyModuleCount = GetModuleCount(LicenseKey);
                }

                int moduleSize;
                bool stacked;
                // The size is tried in order: 4-pixel modules beside the buttons, then 3-pixel
                // beside, then stacked. For example, with 57 modules, scale 1 and a 240 panel,
                // size 4 needs 228 + 14 + 240 = 482 and size 3 needs 425. An inner width of 450
                // therefore picks 3 beside. At 400 it stacks with floor(180 / 57) = 3. With 100
                // modules, floor(1.8) = 1 is clamped up to 2. No layout slot (available ≤ 0) falls
                // into the first branch.
                if (available <= 0.0 || KeyModuleCount * 4 / scale + Gutter + CurrentPanelWidth <= inner)
                {
                    moduleSize = 4;
                    stacked = false;
                }
                else if (KeyModuleCount * 3 / scale + Gutter + CurrentPanelWidth <= inner)
                {
                    moduleSize = 3;
                    stacked = false;
                }
                else
                {
                    moduleSize = Math.Clamp((int)Math.Floor(180.0 * scale / KeyModuleCount), 2, 3);
                    stacked = true;
                }

                // An unchanged layout skips regenerating the bitmap, so repeated width and DPI
                // events cost only the arithmetic above.
                if (LastLayout == (scale, moduleSize, stacked))
                {
                    return;
                }
                LastLayout = (scale, moduleSize, stacked);
                FrameworkElement qrCode = CreateQrCodeElement(LicenseKey, scale, moduleSize);
                QrFrame.Child = qrCode;

                // When stacked, the action panel moves under the QR in column 0, row 1 and takes a
                // top margin instead of the left gutter.
                Grid.SetColumn(ActionPanel, !stacked ? 1 : 0);
                Grid.SetRow(ActionPanel, stacked ? 1 : 0);
                ActionPanel.Margin = stacked ? new Thickness(0.0, 12.0, 0.0, 0.0) : new Thickness(Gutter, 0.0, 0.0, 0.0);

                // When stacked, the hint moves to the end of ContentRow, below the status and
                // feature cards. Otherwise it sits under the activation grid. Both possible
                // parents are StackPanels, so the Panel cast holds.
                StackPanel target = stacked ? ContentRow : LeftColumn;
                if (HintText.Parent != target)
                {
                    ((Panel)HintText.Parent).Children.Remove(HintText);
                    target.Children.Add(HintText);
                }

                // Beside the buttons, the hint is capped at the QR width plus gutter plus panel
                // width, so it wraps rather than widening the card. Stacked, it has no cap.
                HintText.MaxWidth = stacked ? double.PositiveInfinity : qrCode.Width + Gutter + CurrentPanelWidth;
            }

            /// <summary>Repaints status, summary and feature blocks after the licensing state changes.</summary>
            internal void RefreshStatus()
            {
                // Every block is repainted from this one plan snapshot and the current time.
                LicensePlan plan = LicenseGate.GetCurrent();
                (string text, bool? ok) = LicenseFormatter.DescribeLicenseStatus(plan, DateTimeOffset.Now);

                // The three-state ok maps to a tone: true gives success, false gives failure and
                // null gives neutral.
                StatusText.SetStatus(
                    LicenseStatusText,
                    text,
                    ok switch
                    {
                        true => StatusTone.Success,
                        false => StatusTone.Failure,
                        _ => StatusTone.Neutral,
                    },
                    true);

                // The old-license notice shows only when LicenseGate reports one left over and the
                // plan is neither known nor open.
                OldLicenseNotice.Visibility = LicenseGate.OldLicenseLeft && !plan.Known && !plan.Open ? Visibility.Visible : Visibility.Collapsed;
                FillInfoRows(SummaryGrid, LicenseFormatter.BuildLicenseRows(plan, AccessCheck.GetUsage().Counted, DateTimeOffset.Now));
                FillFeatureTiles(FeatureGrid, SummaryRun, LicenseFormatter.BuildFeatureRows(plan, AccessGuard.Policy));

                // An open plan hides the whole activation card. The return below then also skips
                // fetching the fingerprint and laying out the QR.
                ActivationCard.Visibility = plan.Open ? Visibility.Collapsed : Visibility.Visible;

                // Purchase is offered only when the plan is not sold, not a trial, and no trial
                // has been taken.
                PurchaseButton.Visibility = plan.Sold || plan.Trial || LicenseGate.TrialTaken ? Visibility.Collapsed : Visibility.Visible;

                // The business details are offered only while the licence may brand.
                BrandButton.Visibility = LicenseGate.CanBrand ? Visibility.Visible : Visibility.Collapsed;

                if (plan.Open)
                {
                    return;
                }
                // The fingerprint is fetched once. On failure LicenseKey stays empty and the error
                // is shown. The next RefreshStatus tries again, and Relayout meanwhile stops after
                // its width step.
                if (LicenseKey.Length == 0)
                {
                    try
                    {
                        LicenseKey = LicenseGate.GetFingerprint();
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        StatusText.SetStatus(ActionStatusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                    }
                }
                Relayout();
            }

            /// <summary>Reports an activation result and, on success, clears the input and refreshes.</summary>
            internal void ShowResult(ActivationResult result, string ok = null)
            {
                // On success the caller's ok text is shown, or the title for the result code if
                // none was given. On failure the code's title is shown. Success clears the input
                // and calls LicenseChanged before the repaint.
                StatusText.SetStatus(ActionStatusText, result.Ok ? (ok ?? LicenseFormatter.GetFeatureTitle(result.Code)) : LicenseFormatter.GetFeatureTitle(result.Code), result.Ok ? StatusTone.Success : StatusTone.Failure, true);
                if (result.Ok)
                {
                    KeyInput.Clear();
                    LicenseChanged();
                }
                RefreshStatus();
            }

            /// <summary>Runs an action with the button shown busy and the other actions disabled.</summary>
            internal async Task RunButtonAsync(Button button, Func<Task> action)
            {
                // Disables the submit, load-file, purchase and activate buttons. The brand button
                // is only marked busy when it is the one running. The finally block re-enables all
                // four whatever their earlier state was.
                ButtonActivity.SetIsBusy(button, true);
                SubmitKeyButton.IsEnabled = LoadFileButton.IsEnabled = PurchaseButton.IsEnabled = ActivateButton.IsEnabled = false;
                try
                {
                    // Any failure except OutOfMemoryException ends up in ActionStatusText, so the
                    // async void click handlers that await this do not pass it on to the
                    // dispatcher.
                    await action();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    StatusText.SetStatus(ActionStatusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                }
                finally
                {
                    ButtonActivity.SetIsBusy(button, false);
                    SubmitKeyButton.IsEnabled = LoadFileButton.IsEnabled = PurchaseButton.IsEnabled = ActivateButton.IsEnabled = true;
                }
            }

            internal async void OnActivateClicked(object sender, RoutedEventArgs e)
            {
                await RunButtonAsync(ActivateButton, RefreshLicenseAsync);
            }

            internal async Task RefreshLicenseAsync()
            {
                // A known plan is refreshed, and an unknown one is fetched as the current license.
                // When a refresh succeeds but leaves a trial, the current license is fetched as
                // well.
                LicensePlan before = LicenseGate.GetCurrent();
                ActivationResult result = before.Known
                    ? await LicenseGate.RefreshLicenseAsync(true, default)
                    : await LicenseGate.FetchCurrentLicenseAsync(default);
                if (before.Known && result.Ok && LicenseGate.GetCurrent().Trial)
                {
                    await LicenseGate.FetchCurrentLicenseAsync(default);
                }

                LicensePlan after = LicenseGate.GetCurrent();
                // A switch means the plan is ok afterwards and its Lid differs from before. The
                // switch message depends on whether the new plan is a trial. Otherwise the message
                // depends on the result. The tone is success for a switch or an ok result, neutral
                // for one particular code, and failure for any other.
                bool switched = after.Ok && after.Lid != before.Lid;
                string text = switched
                    ? (after.Trial ? StringTable.ResourceText5933() : StringTable.ResourceText5932())
                    : result.Ok ? StringTable.ResourceText5931() : LicenseFormatter.GetFeatureTitle(result.Code);
                StatusTone tone = switched || result.Ok
                    ? StatusTone.Success
                    : result.Code == StringTable.ResourceText2986() ? StatusTone.Neutral : StatusTone.Failure;
                StatusText.SetStatus(ActionStatusText, text, tone, true);
                // LicenseChanged is raised only for a switch, not for a plain successful refresh.
                if (switched)
                {
                    LicenseChanged();
                }
                RefreshStatus();
            }

            internal void CopyKey(object sender, RoutedEventArgs e)
            {
                try
                {
                    // Clipboard.SetText throws an ExternalException when the clipboard cannot be
                    // opened. That case is reported as a failure instead of escaping the click
                    // handler.
                    Clipboard.SetText(LicenseKey);
                    StatusText.SetStatus(ActionStatusText, StringTable.ResourceText4999(), StatusTone.Success, true);
                }
                catch (ExternalException)
                {
                    StatusText.SetStatus(ActionStatusText, StringTable.ResourceText5000(), StatusTone.Failure, true);
                }
            }

            internal void OnKeyTextChanged(object sender, TextChangedEventArgs e)
            {
                // Parses on every keystroke and shows the hint for the detected kind. Any other
                // kind clears the hint.
                InputHintText.Text = LicenseInput.Parse(KeyInput.Text).Kind switch
                {
                    LicenseInputKind.LicensingUrl => StringTable.ResourceText3421(),
                    LicenseInputKind.LicenseKey => StringTable.ResourceText5001(),
                    LicenseInputKind.Invalid => StringTable.ResourceText5002(),
                    _ => StringTable.StringAt2(),
                };
            }

            internal async void OnSubmitClicked(object sender, RoutedEventArgs e)
            {
                await RunButtonAsync(SubmitKeyButton, SubmitKeyAsync);
            }

            internal async Task SubmitKeyAsync()
            {
                // A licensing URL is checked through the synchronous CheckLicense on the thread
                // pool, and a key is fetched asynchronously. Both report through ShowResult.
                // Invalid or unrecognised input shows an error and refocuses the box with its text
                // selected.
                LicenseInput parsed = LicenseInput.Parse(KeyInput.Text);
                switch (parsed.Kind)
                {
                    case LicenseInputKind.LicensingUrl:
                        ShowResult(await Task.Run(() => LicenseGate.CheckLicense(parsed.Value)));
                        break;
                    case LicenseInputKind.LicenseKey:
                        ShowResult(await LicenseGate.FetchLicenseAsync(parsed.Value, default));
                        break;
                    case LicenseInputKind.Invalid:
                        StatusText.SetStatus(ActionStatusText, StringTable.ResourceText5934(), StatusTone.Failure, true);
                        TextFieldFocus.FocusAndSelect(KeyInput);
                        break;
                    default:
                        StatusText.SetStatus(ActionStatusText, StringTable.ResourceText5935(), StatusTone.Failure, true);
                        TextFieldFocus.FocusAndSelect(KeyInput);
                        break;
                }
            }

            internal async void OnLoadFileClicked(object sender, RoutedEventArgs e)
            {
                // The dialog runs before RunButtonAsync, so cancelling it leaves every button
                // enabled and untouched.
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = StringTable.ResourceText5937();
                bool? chosen = dialog.ShowDialog(OwnerWindowProvider());
                if (!chosen.GetValueOrDefault())
                {
                    return;
                }

                await RunButtonAsync(LoadFileButton, async () =>
                {
                    // Files over 65,536 bytes are refused before any reading. Smaller ones are
                    // read as text and checked off the UI thread.
                    if (new FileInfo(dialog.FileName).Length > 65536L)
                    {
                        StatusText.SetStatus(ActionStatusText, StringTable.ResourceText5938(), StatusTone.Failure, true);
                        return;
                    }
                    string text = await File.ReadAllTextAsync(dialog.FileName);
                    ShowResult(await Task.Run(() => LicenseGate.CheckLicense(text)));
                });
            }

            internal async void OnPurchaseClicked(object sender, RoutedEventArgs e)
            {
                await RunButtonAsync(PurchaseButton, PurchaseAsync);
            }

            internal async Task PurchaseAsync()
            {
                // Reloads the license and reports success with its own purchase text instead of
                // the result code's title.
                ShowResult(await LicenseGate.ReloadLicenseAsync(default), StringTable.ResourceText5936());
            }

            internal async void OnBrandClicked(object sender, RoutedEventArgs e)
            {
                await RunButtonAsync(BrandButton, EditBrandAsync);
            }

            /// <summary>
            /// Edits the business contact details kept in the data root (FilePickerWindow on 001
            /// Core.ContactInfo); a save is told like a licence change, so the header shows the
            /// company name again (LicenseGate.HeaderCompanyName).
            /// </summary>
            internal async Task EditBrandAsync()
            {
                // The editor is owned by the current window. Only a true dialog result raises
                // LicenseChanged, so the header picks up the new details.
                Window owner = OwnerWindowProvider();
                FilePickerWindow editor = new FilePickerWindow(CaltaRio.App.App.DataRoot) { Owner = owner };
                if (await DialogHost.ShowOwnedDialogAsync(editor, owner) == true)
                {
                    LicenseChanged();
                }
            }

            /// <summary>
            /// Checks the license every few seconds for a while, so a purchase finished elsewhere shows
            /// up here; stops early on a sold license or on an error other than the waiting ones.
            /// </summary>
            internal async Task PollLicenseAsync(CancellationToken token)
            {
                // The starting Lid is recorded so that only a different sold plan ends the poll as
                // a new purchase. The deadline is ten minutes from now. Each pass waits five
                // seconds first, which gives about 120 checks at most.
                string startLid = LicenseGate.GetCurrent().Lid;
                DateTime until = DateTime.UtcNow + PollDuration;
                while (DateTime.UtcNow < until && !token.IsCancellationRequested)
                {
                    // Task.Delay throws OperationCanceledException on cancellation.
                    // OnIsVisibleChanged catches that silently.
                    await Task.Delay(PollInterval, token);
                    // A plan already sold locally ends the poll without showing anything.
                    if (LicenseGate.GetCurrent().Sold)
                    {
                        return;
                    }

                    ActivationResult result = await LicenseGate.FetchCurrentLicenseAsync(token);
                    if (result.Ok)
                    {
                        LicensePlan standing = result.Standing;
                        if (standing != null && standing.Sold && standing.Lid != startLid)
                        {
                            ShowResult(result);
                            return;
                        }
                    }

                    // Failures with one of three codes let the poll keep waiting. Any other
                    // failure ends it.
                    if (!result.Ok
                        && result.Code != StringTable.ResourceText2986()
                        && result.Code != StringTable.ResourceText2987()
                        && result.Code != StringTable.ResourceText2988())
                    {
                        return;
                    }
                }
            }

            internal async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                // Any visibility change first stops the running poll. A hide ends here, and a show
                // starts a fresh one.
                PollCancellation?.Cancel();
                PollCancellation = null;
                if (!(e.NewValue is bool visible && visible))
                {
                    return;
                }

                StatusText.SetStatus(ActionStatusText, StringTable.StringAt2(), StatusTone.Neutral, true);
                RefreshStatus();
                if (LicenseGate.DevelopmentBuild || LicenseGate.GetCurrent().Sold)
                {
                    return;
                }

                // The new source is held in a local so this loop keeps its own token after a later
                // visibility change replaces PollCancellation.
                CancellationTokenSource cancellation = PollCancellation = new CancellationTokenSource();
                try
                {
                    await PollLicenseAsync(cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Poll errors other than cancellation are written to the audit log with only
                    // the exception type name, and nothing is shown in the panel.
                    CaltaRio.App.App.Audit.Record(StringTable.ResourceText5010(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
                }
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                // At Loaded the layout slot and button sizes are known, so this is the first
                // Relayout with real widths. DPI changes of the hosting window then trigger it
                // again.
                Relayout();
                Window window = Window.GetWindow(RootGrid);
                if (window != null)
                {
                    window.DpiChanged += OnDpiChanged;
                }
            }

            internal void OnDpiChanged(object sender, DpiChangedEventArgs e)
            {
                Relayout();
            }

            internal void AttachSizeHandler(object sender, RoutedEventArgs e)
            {
                FrameworkElement parent = VisualTreeHelper.GetParent(RootGrid) as FrameworkElement;
                if (parent != null)
                {
                    // Removing before adding keeps a single subscription when Loaded fires again
                    // on the same parent.
                    parent.SizeChanged -= OnWidthChanged;
                    parent.SizeChanged += OnWidthChanged;
                }
            }

            internal void OnWidthChanged(object sender, SizeChangedEventArgs e)
            {
                if (e.WidthChanged)
                {
                    // Deferred to Loaded priority so it runs after the layout pass has updated the
                    // slot width Relayout reads.
                    RootGrid.Dispatcher.BeginInvoke(new Action(Relayout), DispatcherPriority.Loaded);
                }
            }

            internal void QueueRelayout()
            {
                // Posts RefreshStatus, which ends in Relayout, to the panel's dispatcher.
                // Whichever thread raises AccessGuard.Changed, the repaint therefore runs later on
                // the UI thread.
                RootGrid.Dispatcher.BeginInvoke(new Action(RefreshStatus));
            }
        }
    }
}
