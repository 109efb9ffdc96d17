using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Localization;

namespace Support;

/// <summary>
/// The rule editor: a still picture of the current shot with the rule's
/// zones drawn over it, one radio button per zone. Clicking places a point.
/// A double click, a right click or a click on the first point closes the
/// polygon; a line rule is complete after its second point. Once a zone is
/// complete, its points can be dragged by their dot. The keyboard can do the
/// same through a crosshair. Below the picture, each zone gets its active
/// flag, its direction and its sensitivity.
/// </summary>
internal sealed partial class RuleEditorPanel : StackPanel {
  private const double Wd = 640;
  private const double Hg = 360;
  private readonly global::Devices.ConstraintSet Templates;
  private readonly List<RuleState> rules;
  private readonly RuleCanvas canvas;
  private readonly StackPanel zonePicker;
  private readonly CheckBox activeBox;
  private readonly ComboBox directionBox;
  private readonly Button flipButton;
  private readonly string kind;
  private readonly Slider sensitivitySlider;
  private readonly TextBlock sensitivityText;
  private readonly List<RadioButton> zoneButtons;
  private int selected;
  private bool updating;
  private Action? changed;
  private bool Ways => kind == StringTable.KY();
  public event Action? Changed {
    add => changed += value;
    remove => changed -= value;
  }

  /// <summary>The still picture with the zone canvas over it.</summary>
  internal global::App.Licensing.PreviewImageView Picture { get; }

  public RuleEditorPanel(string value, global::App.Charting.SnapshotCache still, string kind = "") {
    this.kind = kind;
    // An empty value gives a default template with no directions, no rules and no sensitivity, so
    // the editor still shows one empty zone.
    Templates = value.Length > 0 ? global::Devices.RuleConverters.DeserializeRules(value) : new global::Devices.ConstraintSet(false, 1, 3, 10, Array.Empty<string>(), false, Array.Empty<global::Devices.DetectionZone>());
    // There is always at least one zone, even when the template reports zero slots; slots beyond
    // the template's rules start empty.
    rules = Enumerable.Range(0, Math.Max(1, Templates.Slots)).Select(StateAt).ToList();
    canvas = new RuleCanvas(this);
    Picture = new global::App.Licensing.PreviewImageView(canvas, still);
    zonePicker = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
    activeBox = new CheckBox { Content = StringTable.aGH(), Margin = new Thickness(0, 0, 16, 0) };
    directionBox = new ComboBox { MinWidth = 170, DisplayMemberPath = StringTable.StringAt218(), SelectedValuePath = StringTable.KQ() };
    flipButton = new Button { Content = StringTable.kO(), Margin = new Thickness(6, 0, 0, 0) };
    sensitivitySlider = new Slider { Minimum = 1, Maximum = 100, Width = 160, VerticalAlignment = VerticalAlignment.Center, IsSnapToTickEnabled = true, TickFrequency = 1 };
    sensitivityText = new TextBlock { MinWidth = 28, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    zoneButtons = new List<RadioButton>();
    for (var i = 0; i < rules.Count; i++) {
      var index = i;
      var zone = new RadioButton {
        Content = StringTable.aGh() + (i + 1), GroupName = StringTable.aGI() + GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture),
        Margin = new Thickness(0, 0, 12, 0), IsChecked = i == 0
      };
      zone.Checked += delegate { ShowZone(index); };
      zoneButtons.Add(zone);
      zonePicker.Children.Add(zone);
    }
    // The zone picker is shown only when there is more than one zone to choose from.
    if (rules.Count > 1) Children.Add(zonePicker);
    Children.Add(Picture);
    var bottom = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    bottom.Children.Add(activeBox);
    if (Templates.Directions.Count > 0) {
      directionBox.ItemsSource = Ways
        ? new[]
          {
            new DirectionOption(StringTable.kJ(), StringTable.aGi()), new DirectionOption(StringTable.kK(), StringTable.aGJ()), new DirectionOption(StringTable.kL(), StringTable.kl()), new DirectionOption(StringTable.kM(), StringTable.km()),
            new DirectionOption(StringTable.kN(), StringTable.kn())
          }
        : Templates.Directions.Select(direction => new DirectionOption(direction, global::Devices.RuleConverters.TranslateLabel(direction))).ToArray();
      var directionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0), Children = { new TextBlock { Text = Ways ? StringTable.mt() : StringTable.aGj(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, directionBox } };
      if (Ways) directionRow.Children.Add(flipButton);
      bottom.Children.Add(directionRow);
    }
    if (Templates.HasSensitivity) bottom.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0), Children = { new TextBlock { Text = StringTable.gf(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, sensitivitySlider, sensitivityText } });
    var clear = new Button { Content = StringTable.aGK() };
    clear.Click += OnClear;
    bottom.Children.Add(clear);
    Children.Add(bottom);
    activeBox.Checked += OnActiveChecked;
    activeBox.Unchecked += OnActiveUnchecked;
    directionBox.SelectionChanged += OnDirectionChanged;
    flipButton.Click += OnFlip;
    sensitivitySlider.ValueChanged += OnSensitivityChanged;
    ShowZone(0);
  }

  private RuleState CreateState(global::Devices.DetectionZone rule) {
    var state = new RuleState {
      IsActive = rule.On,
      direction = rule.Direction.Length > 0 ? rule.Direction : Templates.Directions.FirstOrDefault() ?? StringTable.StringAt2(),
      sensitivity = rule.Sensitivity > 0 ? rule.Sensitivity : 50
    };
    // Stored points are fractions of the picture; they are scaled to 640x360 pixels here and
    // divided back in ToRule. For example 0.5, 0.25 becomes 320, 90.
    state.points.AddRange(rule.Points.Select(point => new Point(point.X * Wd, point.Y * Hg)));
    // A loaded zone counts as complete under the same rule as drawing: exactly two points for a
    // line, at least MinPoints for a polygon.
    state.IsComplete = Templates.Line ? state.points.Count == 2 : state.points.Count >= Templates.MinPoints;
    return state;
  }

  /// <summary>The template with the rules the zones hold, serialised.</summary>
  public string Value {
    get {
      // The template is copied before its rules are replaced, so reading Value leaves Templates
      // unchanged.
      var template = Templates.Copy();
      template.Rules = rules.Select(ToRule).ToArray();
      return global::Devices.RuleConverters.SerializeRules(template);
    }
  }

  private void ShowZone(int index) {
    selected = index;
    // Setting the controls raises their change events; updating makes Edit ignore them so showing
    // a zone is not taken as an edit.
    updating = true;
    var rule = rules[index];
    activeBox.IsChecked = rule.IsActive;
    directionBox.SelectedValue = Ways ? LaneOf(rule.direction) : rule.direction;
    // The flip button is disabled for the neutral direction, which has no side to mirror.
    flipButton.IsEnabled = LaneOf(rule.direction) != StringTable.kJ();
    // The slider only accepts 1 to 100; a stored value outside that range is shown clamped but
    // stays unchanged in the zone until the slider is moved.
    sensitivitySlider.Value = Math.Clamp(rule.sensitivity, 1, 100);
    sensitivityText.Text = ((int)sensitivitySlider.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    updating = false;
    canvas.InvalidateVisual();
  }

  private void Edit(Action<RuleState> edit) {
    // While ShowZone or PlacePoint sets the controls from a zone, their change events must not
    // write back into the zone or raise Changed.
    if (updating) return;
    edit(rules[selected]);
    OnEdited();
  }

  private void OnEdited() {
    flipButton.IsEnabled = LaneOf(rules[selected].direction) != StringTable.kJ();
    canvas.InvalidateVisual();
    changed?.Invoke();
  }

  /// <summary>The direction without its three-character side suffix, or the
  /// neutral direction when it carries neither suffix.</summary>
  private static string LaneOf(string direction) => direction.EndsWith(StringTable.ks(), StringComparison.Ordinal) || direction.EndsWith(StringTable.kT(), StringComparison.Ordinal)
    ? direction[..^3]
    : StringTable.kJ();
  /// <summary>Whether the direction carries the mirrored side suffix.</summary>
  private static bool IsMirrored(string direction) => direction.EndsWith(StringTable.kT(), StringComparison.Ordinal);
  /// <summary>The lane with the suffix for the given side; the neutral
  /// direction stays as it is.</summary>
  private static string WithSide(string lane, bool mirrored) => lane == StringTable.kJ() ? StringTable.kJ() : lane + (mirrored ? StringTable.kT() : StringTable.ks());
  /// <summary>The labels of a line's two crossing ways and whether the zone takes each: first the
  /// way its forward arrow points (001's IN, AlertEngine.IsCrossing), then the way back (Mn). A
  /// counting line takes both, worded by its direction (LabelFormatter.LocalizePair); another line
  /// takes the one way its direction names (RuleConverters.LineDirections: both, IN, Mn), or both.</summary>
  private (string, string, bool, bool) GetCrossingWays(string direction) {
    if (Ways) {
      var (inbound, outbound) = global::Attendance.LabelFormatter.LocalizePair(direction);
      return (inbound, outbound, true, true);
    }
    var forward = global::Devices.RuleConverters.LineDirections[1];
    var backward = global::Devices.RuleConverters.LineDirections[2];
    return (global::Devices.RuleConverters.TranslateLabel(forward), global::Devices.RuleConverters.TranslateLabel(backward), direction != backward, direction != forward);
  }

  private RuleState StateAt(int index) => index < Templates.Rules.Count ? CreateState(Templates.Rules[index]) : new RuleState { direction = Templates.Directions.FirstOrDefault() ?? StringTable.StringAt2() };

  private void OnClear(object sender, RoutedEventArgs e) {
    var rule = rules[selected];
    rule.points.Clear();
    rule.IsComplete = false;
    OnEdited();
  }

  private void OnActiveChecked(object sender, RoutedEventArgs e) => Edit(rule => rule.IsActive = true);
  private void OnActiveUnchecked(object sender, RoutedEventArgs e) => Edit(rule => rule.IsActive = false);

  private void OnDirectionChanged(object sender, SelectionChangedEventArgs e) => Edit(ApplyDirection);

  /// <summary>
  /// In two-way mode the list holds only lanes, so the current side suffix is kept and added back
  /// to the chosen lane.
  /// </summary>
  private void ApplyDirection(RuleState rule) => rule.direction = Ways
    ? WithSide(directionBox.SelectedValue?.ToString() ?? StringTable.kJ(), IsMirrored(rule.direction))
    : directionBox.SelectedValue?.ToString() ?? rule.direction;
  /// <summary>
  /// Flipping keeps the lane and swaps the side suffix; the neutral direction stays as it is.
  /// </summary>
  private void OnFlip(object sender, RoutedEventArgs e) => Edit(rule => rule.direction = WithSide(LaneOf(rule.direction), !IsMirrored(rule.direction)));

  private void OnSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
    sensitivityText.Text = ((int)sensitivitySlider.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    Edit(rule => rule.sensitivity = (int)sensitivitySlider.Value);
  }

  /// <summary>
  /// An incomplete zone is written with no points, so a half-drawn polygon or line is never saved.
  /// Points are clamped to 0..1 in case they lie at or past the edge; sensitivity is written as 0
  /// when the template has none.
  /// </summary>
  private global::Devices.DetectionZone ToRule(RuleState rule) => new(rule.IsActive, rule.IsComplete ? rule.points.Select(point => new global::Devices.Point2D(Math.Clamp(point.X / Wd, 0, 1), Math.Clamp(point.Y / Hg, 0, 1))).ToArray() : Array.Empty<global::Devices.Point2D>(), rule.direction, Templates.HasSensitivity ? rule.sensitivity : 0);

  /// <summary>One entry of the direction list: the stored value and the
  /// label shown for it.</summary>
  private sealed record DirectionOption(string Value, string Label);

  /// <summary>One zone's state while it is edited: whether it is active,
  /// whether its polygon or line is complete, its direction and sensitivity.</summary>
  private sealed class RuleState {
    public bool IsActive;
    public bool IsComplete;
    /// <summary>The points, in 640x360 pixels.</summary>
    public List<Point> points = new();
    public string direction = StringTable.StringAt2();
    public int sensitivity = 50;
  }

  /// <summary>The picture's overlay. A left click places the next point. A
  /// double click, a right click or a click on the first point closes the
  /// polygon. Once a zone is complete, its points are dragged by their dot.
  /// The other zones are drawn behind the selected one.</summary>
  private sealed class RuleCanvas : global::App.Licensing.AutomationHostElement {
    private const double Pt = 6;
    private static readonly Brush Ht = new SolidColorBrush(Color.FromRgb(240, 64, 72));
    private static readonly Brush HighlightFill = new SolidColorBrush(Color.FromArgb(70, 240, 64, 72));
    private static readonly Brush Ws = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
    private static readonly Brush WhiteFill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    private static readonly Brush Grey = new SolidColorBrush(Color.FromArgb(150, 160, 160, 160));
    private readonly RuleEditorPanel owner;
    private int dragging = -1;
    private readonly global::App.Licensing.Crosshair crosshair = new(Wd, Hg);

    public RuleCanvas(RuleEditorPanel owner) {
      this.owner = owner;
      Width = Wd;
      Height = Hg;
      Cursor = Cursors.Cross;
      Focusable = true;
      AutomationProperties.SetName(this, StringTable.aYP());
      SetResourceReference(FocusVisualStyleProperty, SystemParameters.FocusVisualStyleKey);
      GotKeyboardFocus += OnGotFocus;
      LostKeyboardFocus += OnLostFocus;
    }

    private RuleState Rule => owner.rules[owner.selected];

    private static Point ClampToPicture(Point point) => new(Math.Clamp(point.X, 0, Wd), Math.Clamp(point.Y, 0, Hg));

    /// <summary>The arrow keys move the crosshair and any point it holds. Once
    /// the zone is complete, Enter grabs the point nearest the crosshair, and a
    /// second Enter puts it down. Before that, Enter places a point at the
    /// crosshair. Space closes the polygon, and Backspace takes the last point
    /// off while the zone is still being drawn. Losing focus drops the grab.</summary>
    protected override void OnKeyDown(KeyEventArgs e) {
      var rule = Rule;
      if (crosshair.MoveByKey(e.Key)) {
        // The held index is checked against the point count because Clear or a zone switch can
        // shrink the list while a point is still held.
        if (crosshair.Holding >= 0 && crosshair.Holding < rule.points.Count) rule.points[crosshair.Holding] = crosshair.Position;
      } else if (e.Key == Key.Return && rule.IsComplete) {
        // A second Enter drops the point; Changed is raised only then, not on each arrow step.
        if (crosshair.Holding >= 0) {
          crosshair.Holding = -1;
          owner.OnEdited();
        } else {
          // Only a point within 30 pixels of the crosshair is grabbed; the crosshair then jumps
          // onto that point so the arrows move it from where it is.
          var nearest = crosshair.FindNearestPoint(rule.points, 30);
          if (nearest >= 0) {
            crosshair.Holding = nearest;
            crosshair.Position = rule.points[nearest];
          }
        }
      } else if (e.Key == Key.Return) PlacePoint(crosshair.Position, 1);
      else if (e.Key == Key.Space && !owner.Templates.Line) Close();
      else if (e.Key == Key.Back && !rule.IsComplete && rule.points.Count > 0) {
        rule.points.RemoveAt(rule.points.Count - 1);
        owner.OnEdited();
      } else return;
      e.Handled = true;
      InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
      Focus();
      var position = ClampToPicture(e.GetPosition(this));
      var rule = Rule;
      e.Handled = true;
      var grab = rule.points.FindIndex(point => (point - position).Length <= 9);
      // A dot can be grabbed only on a complete zone; while drawing, a click near an existing
      // point goes on to PlacePoint, where it may close the polygon or is ignored.
      if (grab >= 0 && rule.IsComplete) {
        dragging = grab;
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming when the pointer leaves
        // the canvas, so a drag always ends and releases.
        CaptureMouse();
        return;
      }
      PlacePoint(position, e.ClickCount);
    }

    private void PlacePoint(Point position, int clickCount) {
      var rule = Rule;
      var hit = rule.points.FindIndex(point => (point - position).Length <= 9);
      // A double click closes only a polygon; a click on the first point closes it only once it
      // has at least MinPoints, so an early click there falls through and is ignored as a hit on
      // an existing point.
      if (!owner.Templates.Line && clickCount == 2 || !owner.Templates.Line && hit == 0 && rule.points.Count >= owner.Templates.MinPoints) {
        Close();
        return;
      }
      // A click within 9 pixels of any existing point never adds a point, so two points can never
      // sit on top of each other and the first-point test stays unambiguous.
      if (rule.IsComplete || hit >= 0) return;
      rule.points.Add(position);
      // Placing a point turns an inactive zone on. The updating flag keeps the checkbox's Checked
      // handler from running Edit a second time for the same change.
      if (!rule.IsActive) {
        rule.IsActive = true;
        owner.updating = true;
        owner.activeBox.IsChecked = true;
        owner.updating = false;
      }
      // A line is complete at exactly two points; a polygon completes by itself at MaxPoints and
      // otherwise waits for Close.
      if (owner.Templates.Line ? rule.points.Count == 2 : rule.points.Count >= owner.Templates.MaxPoints) rule.IsComplete = true;
      owner.OnEdited();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
      if (!owner.Templates.Line) Close();
      e.Handled = true;
    }

    private void Close() {
      var rule = Rule;
      // Closing is refused until the polygon has MinPoints, and a second close of a complete zone
      // does nothing, so OnEdited fires once per real change.
      if (rule.IsComplete || rule.points.Count < owner.Templates.MinPoints) return;
      rule.IsComplete = true;
      owner.OnEdited();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      if (dragging < 0) return;
      // The dragged point is clamped to the picture on every move; OnEdited is held back until the
      // button is released so Changed fires once per drag.
      Rule.points[dragging] = ClampToPicture(e.GetPosition(this));
      InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
      if (dragging < 0) return;
      dragging = -1;
      ReleaseMouseCapture();
      owner.OnEdited();
    }

    protected override void OnRender(DrawingContext dc) {
      // The transparent fill makes the whole canvas hit-testable, so clicks on empty areas still
      // reach the mouse handlers.
      dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Wd, Hg));
      for (var i = 0; i < owner.rules.Count; i++) {
        if (i == owner.selected) continue;
        DrawZone(dc, owner.rules[i], i, false);
      }
      DrawZone(dc, Rule, owner.selected, true);
      if (IsKeyboardFocused) crosshair.Draw(dc);
    }

    private void DrawZone(DrawingContext dc, RuleState rule, int index, bool isSelected) {
      if (rule.points.Count == 0) return;
      var brush = isSelected ? Ht : rule.IsActive ? Ws : Grey;
      var pen = new Pen(brush, isSelected ? 2.5 : 1.6);
      // A line, or a polygon still being drawn, is drawn as an open path; only a complete polygon
      // is closed and filled.
      if (owner.Templates.Line || !rule.IsComplete) {
        for (var i = 1; i < rule.points.Count; i++) dc.DrawLine(pen, rule.points[i - 1], rule.points[i]);
      } else {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open()) {
          context.BeginFigure(rule.points[0], true, true);
          context.PolyLineTo(rule.points.Skip(1).ToList(), true, true);
        }
        geometry.Freeze();
        dc.DrawGeometry(isSelected ? HighlightFill : WhiteFill, pen, geometry);
      }
      // Red for the selected zone, white for other active zones and grey for
      // inactive ones; only the selected zone shows its point dots.
      for (var i = 0; i < rule.points.Count; i++) {
        if (isSelected) dc.DrawEllipse(Brushes.White, new Pen(brush, 2), rule.points[i], Pt, Pt);
        if (owner.Templates.Line && isSelected) dc.DrawText(new FormattedText(i == 0 ? StringTable.dN() : StringTable.dO(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(StringTable.aQb()), 13, Brushes.White, 1.25), new Point(rule.points[i].X + 8, rule.points[i].Y - 20));
      }
      if (owner.Templates.Line && isSelected && rule.IsComplete && rule.points.Count == 2) DrawDirections(dc, rule);
      // The zone number sits just above and left of the first point; the early return on no points
      // keeps points[0] valid here.
      dc.DrawText(new FormattedText((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(StringTable.aQb()), 12, pen.Brush, 1.25), new Point(rule.points[0].X - 14, rule.points[0].Y - 16));
    }

    /// <summary>The two direction arrows of a line rule. They cross the line
    /// on either side of its midpoint and point opposite ways, each with its
    /// label. A short line moves them closer to the midpoint.</summary>
    private void DrawDirections(DrawingContext dc, RuleState rule) {
      var (forwardLabel, backwardLabel, forwardActive, backwardActive) = owner.GetCrossingWays(rule.direction);
      var start = rule.points[0];
      var end = rule.points[1];
      var along = end - start;
      // A line shorter than 4 pixels gets no arrows, since its direction cannot be normalised in a
      // useful way.
      if (along.Length < 4) return;
      along.Normalize();
      var across = new Vector(-along.Y, along.X);
      var mid = start + (end - start) / 2;
      // The arrows sit a quarter of the line's length from the midpoint, at most 26 pixels: a
      // 40-pixel line puts them 10 pixels either side.
      var offset = Math.Min(26, (end - start).Length / 4);
      DrawArrow(dc, mid + along * offset - across * 22, mid + along * offset + across * 22, forwardLabel, forwardActive);
      DrawArrow(dc, mid - along * offset + across * 22, mid - along * offset - across * 22, backwardLabel, backwardActive);
    }

    /// <summary>An arrow from one point to another, with its label in a box
    /// just past the head. The box is kept inside the picture, and the arrow
    /// is red when its direction is active.</summary>
    private static void DrawArrow(DrawingContext dc, Point from, Point to, string label, bool active) {
      var brush = active ? Ht : Grey;
      var pen = new Pen(brush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
      var shadowPen = new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 5.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
      var along = to - from;
      along.Normalize();
      var across = new Vector(-along.Y, along.X);
      var headLeft = to - along * 9 + across * 6;
      var headRight = to - along * 9 - across * 6;
      // Each stroke is drawn first with the wider dark pen and then with the coloured one, giving
      // the arrow an outline against any picture.
      foreach (var linePen in new[] { shadowPen, pen }) {
        dc.DrawLine(linePen, from, to);
        dc.DrawLine(linePen, to, headLeft);
        dc.DrawLine(linePen, to, headRight);
      }

      var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(StringTable.aQb()), 13, Brushes.White, 1.25);
      var anchor = to + along * 10;
      // The box is pushed past the arrow head along the arrow's direction by half its own size, so
      // it sits beyond the tip rather than on it.
      var box = new Rect(anchor.X - text.Width / 2 - 5 + along.X * (text.Width / 2 + 5), anchor.Y - text.Height / 2 - 2 + along.Y * (text.Height / 2 + 2), text.Width + 10, text.Height + 4);
      // The box is clamped inside the picture; Math.Max keeps the upper bound from going below
      // zero when the box is wider or taller than the picture.
      box.X = Math.Clamp(box.X, 0, Math.Max(0, Wd - box.Width));
      box.Y = Math.Clamp(box.Y, 0, Math.Max(0, Hg - box.Height));
      dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(active ? (byte)200 : (byte)140, 20, 20, 24)), new Pen(brush, 1), box, CornerRadiusThemes.GetCornerTopLeft(StringTable.kV()), CornerRadiusThemes.GetCornerTopLeft(StringTable.kV()));
      dc.DrawText(text, new Point(box.X + 5, box.Y + 2));
    }

    private void OnGotFocus(object? sender, KeyboardFocusChangedEventArgs e) => InvalidateVisual();
    private void OnLostFocus(object? sender, KeyboardFocusChangedEventArgs e) {
      // Losing focus drops any keyboard grab so the point cannot move on later arrow keys; the
      // point keeps the position it has reached.
      crosshair.Holding = -1;
      InvalidateVisual();
    }
  }
}
