/*
 * Builds small fixed-size dialogs from a shared layout. DialogBase puts a title heading in a
 * vertical panel, a subclass adds its own fields, and ArrangeBody then appends the status line and
 * the button row, so ArrangeBody must be called after the fields are added. RecoveryCodeDialog2
 * takes an account name and a password and checks them through PermissionGate. Only if the check
 * passes does it open a NewAccountDialog that it owns, and it copies that dialog's code into
 * RecoveryCode before closing.
 */
using System;
using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls;
using CaltaRio.App; using Localization; using Support; using App.Charting; using App.Cameras; using App.Licensing;

namespace App.Cameras
{
    /// <summary>Shared layout of the small dialogs: a title, the body, a status line and a row of buttons.</summary>
    abstract class DialogBase : Window
    {
        protected readonly StackPanel ContentPanel = new() { Margin = Typography.DialogPadding };
        protected readonly TextBlock MessageText = new()
        { TextWrapping = TextWrapping.Wrap, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 8, 0, 0) };
        protected readonly StackPanel ButtonPanel = new()
        { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0) };

        protected DialogBase(string title)
        {
            // The style keyed by the Window type is applied by hand, because an implicit Window
            // style does not reach derived window classes.
            Style = (Style)FindResource(typeof(Window));
            Title = title; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize; MinWidth = 440;

            ContentPanel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 12) });
            StatusText.BindVisibility(MessageText, MessageText);
            Content = ContentPanel;
        }

        protected void ArrangeBody() // Called after the subclass fills ContentPanel
        {
            ContentPanel.Children.Add(MessageText);
            ContentPanel.Children.Add(ButtonPanel);
        }

        /// <summary>
        /// IsDefault lets Enter press this button. The finally re-enables it whether the action
        /// returns false or throws, and only a true result closes the dialog, with a true result.
        /// </summary>
        protected Button CreateAsyncButton(string text, Func<System.Threading.Tasks.Task<bool>> action) // Keep open while working; close only on success
        {
            var button = new Button { Content = text, IsDefault = true, MinWidth = 110, Style = (Style)FindResource(StringTable.StringAt309()) };
            button.Click += async (_, _) => // Disabled while the action runs
            {
                button.IsEnabled = false;
                try { if (await action()) DialogHost.CloseWithResult(this, true); } finally { button.IsEnabled = true; }
            };
            return button;
        }

        protected Button CreateButton(string text, Action onClick, bool isCancel = false)
        {
            var button = new Button { Content = text, IsCancel = isCancel, MinWidth = 90, Margin = new(8, 0, 0, 0) };
            button.Click += (_, _) => onClick();
            return button;
        }

        protected void ShowStatus(string message, StatusTone tone)
        {
            StatusText.SetStatus(MessageText, message, tone, true);
        }

        protected static bool HasMinimumLength(string text) => text.Length >= 8;
    }
}

namespace App.Recovery
{
    /// <summary>Checks an account name and password, then opens the dialog that issues the new code.</summary>
    sealed partial class RecoveryCodeDialog2 : DialogBase
    {
        public string RecoveryCode { get; private set; }

        readonly TextBox accountBox = new();
        readonly PasswordBox passwordBox = new();

        public RecoveryCodeDialog2(string title, string? account) : base(title)
        {
            accountBox.Text = account;
            global::App.Licensing.FormRows.AddRow(ContentPanel, StringTable.UserNameLabel(), accountBox, StringTable.PasswordLabel(), passwordBox);
            // The sign-in check runs first; only a passing check opens the new-account dialog.
            var next = new Button { Content = StringTable.OkLabel(), IsDefault = true, MinWidth = 110, Style = (Style)FindResource(StringTable.StringAt309()) };
            next.Click += async (sender, e) =>
            {
                // Disabling the button stops a second click from starting another check while one
                // is still running.
                next.IsEnabled = false;
                try { if (await VerifyAsync()) OnContinue(sender, e); } finally { next.IsEnabled = true; }
            };
            ButtonPanel.Children.Add(next);
            // The cancel flag lets Escape close the dialog as well.
            ButtonPanel.Children.Add(CreateButton(StringTable.CancelButton(), Close, true));
            ArrangeBody();
            // Focus is set on Loaded, once the fields belong to the shown window.
            Loaded += FocusFirstField;
        }
        private void FocusFirstField(object sender, RoutedEventArgs e) // The password box gets focus when the account name is already filled in
        {
            if (accountBox.Text.Length > 0) { passwordBox.Focus(); }
            else { accountBox.Focus(); }
        }
        async void OnContinue(object sender, RoutedEventArgs e)
        {
            var dialog = new NewAccountDialog(accountBox.Text) { Owner = this };
            // Any result other than true, including a cancelled dialog, returns here, with
            // RecoveryCode left unset and this dialog still open.
            if (await DialogHost.ShowOwnedDialogAsync(dialog, this) != true) return;
            // RecoveryCode is set before Close, so a caller reading it after this dialog closes
            // finds the new code.
            RecoveryCode = dialog.NewCode; Close();
        }
        async Task<bool> VerifyAsync()
        {
            // CheckSignIn returns an error message on failure and null on success, and the message
            // is shown as it is.
            if (PermissionGate.CheckSignIn(accountBox.Text, passwordBox.Password) is string { } error)
            {
                await Task.Delay(800); // Slows down repeated guessing
                ShowStatus(error, StatusTone.Failure);
                passwordBox.Focus(); passwordBox.SelectAll(); return false;
            }
            return true;
        }
    }
}
