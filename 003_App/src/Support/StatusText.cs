using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Localization;

namespace Support;

/// <summary>
/// Status lines on text blocks: a tone derived from the text or given by the caller, a
/// symbol in front of success and failure text, the tone's colour, and the failure mark.
/// </summary>
internal static class StatusText
{
    /// <summary>
    /// The block's text mirrored through a binding, so every text change re-applies the tone.
    /// </summary>
    private static readonly DependencyProperty MirroredTextProperty = DependencyProperty.RegisterAttached(StringTable.aGt(), typeof(string), typeof(StatusText), new PropertyMetadata(StringTable.StringAt2(), OnChanged));

    /// <summary>
    /// The outcome set together with the text; a change re-applies the tone.
    /// </summary>
    private static readonly DependencyProperty OutcomeProperty = DependencyProperty.RegisterAttached(StringTable.aGU(), typeof(StatusOutcome), typeof(StatusText), new PropertyMetadata((object?)null, OnChanged));

    /// <summary>
    /// Set on a block whose failures get no mark.
    /// </summary>
    internal static readonly DependencyProperty SuppressProperty = DependencyProperty.RegisterAttached(StringTable.aGu(), typeof(bool), typeof(StatusText), new PropertyMetadata(false));

    /// <summary>
    /// Binds the mirrored text once and re-applies the tone.
    /// </summary>
    internal static void AttachTextBinding(TextBlock block)
    {
        // Binding only once keeps repeated calls from stacking bindings; the tone is refreshed
        // every time.
        if (!BindingOperations.IsDataBound(block, MirroredTextProperty))
        {
            BindingOperations.SetBinding(
                block,
                MirroredTextProperty,
                new Binding(StringTable.En())
                {
                    Source = block,
                    Mode = BindingMode.OneWay
                });
        }

        RefreshTone(block, null);
    }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => RefreshTone((TextBlock)d, null);

    /// <summary>
    /// The tone of a status text, from its classified kind.
    /// </summary>
    internal static CaltaRio.App.StatusTone ToneOf(string? text) => global::Devices.StatusClassifier.Classify(text) switch
    {
        CaltaRio.Core.StatusKind.Success => CaltaRio.App.StatusTone.Success,
        CaltaRio.Core.StatusKind.Failure => CaltaRio.App.StatusTone.Failure,
        CaltaRio.Core.StatusKind.Unsupported => CaltaRio.App.StatusTone.Unsupported,
        _ => CaltaRio.App.StatusTone.Neutral
    };

    /// <summary>
    /// Shows the element only while the block has non-blank text.
    /// </summary>
    internal static void BindVisibility(FrameworkElement element, TextBlock block) =>
        BindingOperations.SetBinding(
            element,
            UIElement.VisibilityProperty,
            new Binding(StringTable.En()) { Source = block, Converter = EmptyToVisibilityConverter.Instance });

    /// <summary>
    /// Puts the tone's symbol in front of the text, unless it is blank, already starts
    /// with a symbol, or is classified as excluded.
    /// </summary>
    internal static string PrefixWithSymbol(string text, CaltaRio.App.StatusTone? tone)
    {
        bool keep = string.IsNullOrWhiteSpace(text);
        if (!keep)
        {
            string trimmed = text.TrimStart();
            // Text already starting with a symbol is kept as is, so applying a prefix twice adds
            // nothing.
            keep = trimmed.Length >= 1 && (trimmed[0] is '✓' or '✕' or '✗');
        }

        // Text the classifier excludes is never prefixed, whatever the tone.
        if (keep || global::Devices.StatusClassifier.IsUnsupported(text))
        {
            return text;
        }

        return tone switch
        {
            CaltaRio.App.StatusTone.Success => StringTable.ig() + text,
            CaltaRio.App.StatusTone.Failure => StringTable.StringAt285() + text,
            _ => text
        };
    }

    /// <summary>
    /// Sets a status text with an optional tone; without one the tone is derived from the text.
    /// </summary>
    internal static void SetStatus(
        TextBlock block,
        string text,
        CaltaRio.App.StatusTone? tone = null,
        bool report = true)
    {
        text = PrefixWithSymbol(text, tone);

        // A given tone is stored with the text. Without one, a reported status stores nothing and
        // the tone is derived later; an unreported one stores the derived tone so it can be marked
        // as not reported.
        block.SetValue(OutcomeProperty, tone is { } given ? new StatusOutcome(text, given, report) : report ? null : new StatusOutcome(text, ToneOf(text), false));

        // The outcome is stored before the text, so the change callback sees the outcome matching
        // the new text.
        block.Text = text;

        AttachTextBinding(block);
    }

    /// <summary>
    /// Sets a failure text that is not counted as a reported failure.
    /// </summary>
    internal static void SetFailure(TextBlock block, string text) => SetStatus(block, text, CaltaRio.App.StatusTone.Failure, report: false);

    /// <summary>
    /// Colours the text by its tone and shows the failure mark for a failure. The caller's
    /// tone wins; otherwise the stored outcome's tone for the same text, else the derived one.
    /// </summary>
    internal static void RefreshTone(TextBlock block, CaltaRio.App.StatusTone? tone = null)
    {
        StatusOutcome? outcome = block.GetValue(OutcomeProperty) as StatusOutcome;

        // Excluded text is always shown as unsupported, overriding even the caller's tone. A
        // stored outcome applies only while its message still equals the current text, so text set
        // directly afterwards falls back to the derived tone.
        CaltaRio.App.StatusTone shown = global::Devices.StatusClassifier.IsUnsupported(block.Text) ? CaltaRio.App.StatusTone.Unsupported
            : tone ?? (outcome?.Message == block.Text ? outcome.Tone : ToneOf(block.Text));

        block.SetResourceReference(
            TextBlock.ForegroundProperty,
            shown switch
            {
                CaltaRio.App.StatusTone.Success => StringTable.StringAt277(),
                CaltaRio.App.StatusTone.Failure => StringTable.StringAt278(),
                CaltaRio.App.StatusTone.Unsupported => StringTable.Ll(),
                _ => StringTable.StringAt17()
            });

        // The mark is attached or removed on every refresh, so it disappears when the tone leaves
        // failure.
        ButtonAdorner.AttachTo(block, shown == CaltaRio.App.StatusTone.Failure && MayMark(block, outcome));
    }

    /// <summary>
    /// Whether the block's current text is a failure that gets the mark.
    /// </summary>
    internal static bool ShouldReport(TextBlock block)
    {
        StatusOutcome? outcome = block.GetValue(OutcomeProperty) as StatusOutcome;

        // Blank and excluded text never counts as a reported failure; the tone rule matches the
        // refresh above minus the caller's tone.
        return !string.IsNullOrWhiteSpace(block.Text)
            && !global::Devices.StatusClassifier.IsUnsupported(block.Text)
            && ((outcome is not null && outcome.Message == block.Text ? outcome.Tone : ToneOf(block.Text))
                    == CaltaRio.App.StatusTone.Failure)
            && MayMark(block, outcome);
    }

    /// <summary>
    /// An outcome that no longer matches the text has no say, so a later failure text set directly
    /// is marked again.
    /// </summary>
    private static bool MayMark(TextBlock block, StatusOutcome? outcome) =>
        !IsSuppressed(block) && (outcome is null || outcome.Report || outcome.Message != block.Text);

    internal static bool IsSuppressed(DependencyObject element) => (bool)element.GetValue(SuppressProperty);

    /// <param name="Message">The text as it was set.</param>
    /// <param name="Tone">The tone set with it.</param>
    /// <param name="Report">Whether a failure of this text gets the mark.</param>
    private sealed record StatusOutcome(string Message, CaltaRio.App.StatusTone Tone, bool Report = true);

    private sealed class EmptyToVisibilityConverter : IValueConverter
    {
        public static readonly EmptyToVisibilityConverter Instance = new();

        /// <summary>
        /// Whitespace-only text hides the element just like empty or null text.
        /// </summary>
        public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            DependencyProperty.UnsetValue;
    }
}

/// <summary>
/// Converts a status text to its tone.
/// </summary>
internal sealed class StatusTextConverter : IValueConverter
{
    /// <summary>
    /// A null value is classified the same way as a null text.
    /// </summary>
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) => StatusText.ToneOf(value?.ToString());

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) => DependencyProperty.UnsetValue;
}
