/*
 * Presents a fixed-width dialog that follows one update for the given version through downloading,
 * confirmation, working and error states. The constructor builds the layout and starts in the
 * downloading state with a single button that cancels. The caller drives it by calling
 * SetProgress, then awaiting AskConfirmation, then calling ShowWorking or ShowError. Two pieces of
 * state are shared with the caller: the Cancelled token, which the cancel button or closing the
 * window triggers, and the pending confirmation task, which closing the window resolves with
 * false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using D;
using Localization;

namespace Playback;

internal sealed class SplashWindow : Window
{
    private readonly TextBlock titleText;
    private readonly Border progressTrack;
    private readonly Border progressFill;
    private readonly TextBlock percentText;
    private readonly TextBlock messageText;
    private readonly StackPanel buttonPanel;
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Holds the latest pending confirmation so that OnClosed can answer it with false. Only the
    /// most recent AskConfirmation call is tracked here.
    /// </summary>
    private TaskCompletionSource<bool>? confirmation;
    /// <summary>
    /// Fraction kept between 0 and 1 so the fill width can be recomputed whenever the track is
    /// resized.
    /// </summary>
    private double progress;
    private readonly string version;
    public SplashWindow(string version)
    {
        titleText = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 24)
        };
        progressTrack = new Border
        {
            Height = 14,
            CornerRadius = global::Support.CornerRadiusThemes.FindCornerRadius(StringTable.aik())
        };
        // Shares one grid cell with the track and is left-aligned, so its width alone shows
        // progress. It starts empty.
        progressFill = new Border
        {
            Height = 14,
            CornerRadius = global::Support.CornerRadiusThemes.FindCornerRadius(StringTable.aik()),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0
        };
        percentText = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 8),
            Text = StringTable.aiT()
        };
        messageText = new TextBlock
        {
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22
        };
        buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0)
        };
        cancellation = new CancellationTokenSource();
        this.version = version;
        Style = (Style)FindResource(typeof(Window));
        Title = StringTable.aay();
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        progressTrack.SetResourceReference(Border.BackgroundProperty, StringTable.StringAt330());
        progressFill.SetResourceReference(Border.BackgroundProperty, StringTable.oc());
        messageText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        Image image = new()
        {
            Height = 76,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BitmapImage bitmap = new(new Uri(StringTable.ace()));
        // Shows only the 456 by 426 pixel region of the bitmap that starts at (28, 43).
        image.Source = new CroppedBitmap(bitmap, new Int32Rect(28, 43, 456, 426));

        Grid progressGrid = new()
        {
            Children = { progressTrack, progressFill }
        };
        // The track has no ActualWidth until layout runs, so the stored progress is applied again
        // once a size is known.
        progressGrid.SizeChanged += OnProgressSizeChanged;

        Content = new StackPanel
        {
            Margin = new Thickness(36, 24, 36, 24),
            Children = { image, titleText, progressGrid, percentText, messageText, buttonPanel }
        };
        Closed += OnClosed;
        ShowDownloading();
    }
    public CancellationToken Cancelled => cancellation.Token;
    public void SetProgress(double value)
    {
        // Out-of-range input is clamped: 1.3 becomes 1 and -0.2 becomes 0. The percentage is
        // floored, so 0.457 shows 45 rather than 46.
        progress = Math.Clamp(value, 0, 1);
        percentText.Text = NumberFormatHolder.Format(Math.Floor(progress * 100), StringTable.dT());
        UpdateProgressBar();
    }
    private void UpdateProgressBar()
    {
        // Before layout the width is 0, so nothing is set here and OnProgressSizeChanged applies
        // the value later. With a 400-wide track and progress 0.457, 182.8 rounds to a fill of
        // 183.
        if (progressTrack.ActualWidth > 0)
        {
            progressFill.Width = Math.Round(progressTrack.ActualWidth * progress);
        }
    }
    private void ShowDownloading()
    {
        titleText.Text = StringTable.ait() + version;
        messageText.Text = StringTable.aiU();
        SetButtons((StringTable.eU(), false, new Action(OnCancelClicked)));
    }
    public Task<bool> AskConfirmation()
    {
        // Confirmation is only asked once the download is done, so the bar is forced to full.
        SetProgress(1);
        titleText.Text = StringTable.aiu() + version;
        messageText.Text = StringTable.StringAt2();
        TaskCompletionSource<bool> result = new();
        confirmation = result;
        // Both buttons resolve the same task. TrySetResult makes the first answer win, and later
        // clicks or a later close are ignored without throwing.
        SetButtons((StringTable.aiV(), false, () => result.TrySetResult(false)),
             (StringTable.aiv(), true, () => result.TrySetResult(true)));
        return result.Task;
    }
    public void ShowWorking()
    {
        titleText.Text = StringTable.aiW() + version;
        messageText.Text = StringTable.aiw();
        // No buttons are offered while working, so the user cannot cancel from this state except
        // by closing the window.
        buttonPanel.Children.Clear();
    }
    public void ShowError(string message)
    {
        titleText.Text = StringTable.aiX();
        messageText.Text = message;
        // Closing from here raises OnClosed, which also cancels the token.
        SetButtons((StringTable.StringAt13(), true, Close));
    }
    /// <summary>
    /// Replaces every existing button. The primary button becomes the default button, so Enter
    /// triggers it, and it also receives a style resource.
    /// </summary>
    private void SetButtons(params (string Content, bool Primary, Action Callback)[] buttons)
    {
        buttonPanel.Children.Clear();
        foreach ((string content, bool primary, Action callback) in buttons)
        {
            Button button = new()
            {
                Content = content,
                MinWidth = 140,
                Margin = new Thickness(6, 0, 6, 0),
                IsDefault = primary
            };
            if (primary)
            {
                button.SetResourceReference(StyleProperty, StringTable.StringAt309());
            }
            button.Click += (_, _) => callback();
            buttonPanel.Children.Add(button);
        }
    }
    private void OnProgressSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateProgressBar();
    }
    private void OnClosed(object? sender, EventArgs e)
    {
        // Closing the window by any means cancels work that watches Cancelled. It also answers an
        // unanswered confirmation with false, so an awaiting caller is not left waiting.
        cancellation.Cancel();
        confirmation?.TrySetResult(false);
    }
    private void OnCancelClicked()
    {
        // Only signals the token and leaves the window open. The caller decides what to show next.
        cancellation.Cancel();
    }
}
