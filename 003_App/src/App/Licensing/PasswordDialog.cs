/*
 * Shows a modal password prompt, built entirely in code, with an optional second box for
 * confirming the entry. Pressing OK checks the first box's length first and then, if confirmation
 * is on, that both boxes match. A failed check focuses the offending box and shows the message in
 * the feedback line. Only a passing check closes the window with a true result. The optional
 * alternative button also closes it with true, so callers must read ChoseAlternative to tell the
 * two apart before using Value.
 */
#pragma warning disable
using CaltaRio.App;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using Localization;
using Support;

namespace App.Licensing
{
    sealed class PasswordDialog : Window
    {
        readonly PasswordBox password = new PasswordBox();
        readonly PasswordBox confirmation = new PasswordBox();
        readonly TextBlock feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Backing field for ChoseAlternative; inside the constructor the parameter of the same
        /// name (the button caption) shadows it.
        /// </summary>
        bool alternative;

        public string Value => password.Password;
        public bool ChoseAlternative { get => alternative; private set => alternative = value; }

        public PasswordDialog(string title, bool confirm, int minimumLength, string label = "Mật khẩu tệp", string alternative = null)
        {
            Style = (Style)FindResource(typeof(Window));
            Title = title; MinWidth = confirm ? 560 : 460; MaxWidth = 760;
            SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            feedback.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
            var panel = new StackPanel { Margin = Typography.DialogPadding };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            if (confirm) FormRows.AddRow(panel, label, password, StringTable.ConfirmPrefix() + label.ToLowerInvariant(), confirmation);
            else { panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 3) }); panel.Children.Add(password); }
            panel.Children.Add(feedback);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            var cancel = new Button { Content = StringTable.CancelLabel(), IsCancel = true, MinWidth = 82 };
            var ok = new Button { Content = StringTable.OkLabel(), IsDefault = true, MinWidth = 96, Style = (Style)FindResource(StringTable.PrimaryButtonStyleKey()) };
            ok.Click += (_, _) => {
                // The message depends on minimumLength: with 8 it names the label and the number
                // 8, while with 1 it just asks the user to enter the value; with 0 this check can
                // never fail.
                if (password.Password.Length < minimumLength) { TextFieldFocus.FocusAndSelect(password); StatusText.SetStatus(feedback, minimumLength > 1 ? label + StringTable.MinimumLengthMiddle() + minimumLength + StringTable.MinimumLengthEnd() : StringTable.EnterPrefix() + label.ToLowerInvariant() + StringTable.EnterSuffix(), global::CaltaRio.App.StatusTone.Failure, true); return; }
                // Runs only after the length check passes, so a short password never shows a
                // mismatch message.
                if (confirm && password.Password != confirmation.Password) { TextFieldFocus.FocusAndSelect(confirmation); StatusText.SetStatus(feedback, StringTable.MismatchMessage(), global::CaltaRio.App.StatusTone.Failure, true); return; }
                DialogHost.CloseWithResult(this, true);
            };
            // Setting the flag before closing lets the caller see it once the shared true result
            // comes back.
            if (alternative is not null) { var alt = new Button { Content = alternative, Margin = new Thickness(0, 0, 8, 0) }; alt.Click += (_, _) => { ChoseAlternative = true; DialogHost.CloseWithResult(this, true); }; actions.Children.Add(alt); }
            actions.Children.Add(cancel); actions.Children.Add(ok);
            panel.Children.Add(actions);
            Content = panel;
            Loaded += (_, _) => password.Focus();
            WindowRegistry.Register(this, () => false, null);
        }
    }
}
