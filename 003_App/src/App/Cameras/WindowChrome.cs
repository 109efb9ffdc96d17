/*
 * Builds the WPF account-management view and the text helpers used around it. The public entry
 * returns a ContentControl whose content is rebuilt by a local Populate callback that is passed on
 * as the refresh action. When PermissionGate.Accounts is not required the view is a single button.
 * Otherwise it shows a row per account, an auto-login selector and buttons for adding, resetting
 * and renewing. AccountActions holds the state the handlers share: owner window, account loader,
 * refresh callback, selector and status block. It runs the dialogs, calls Refresh after changes
 * that succeed, and writes caught errors into the status block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;

namespace App.Cameras;

static partial class AccountsPanel
{
    /// <summary>
    /// The caller keeps this one host element while every refresh swaps in a newly built panel, so
    /// the host stays in place in the caller's layout.
    /// </summary>
    public static UIElement BuildAccountsContent(Window owner, Func<System.Collections.Generic.IReadOnlyList<CameraConfig>> accountsSource)
    {
        System.Windows.Controls.ContentControl host = new();

        // Populate passes itself as the refresh callback, so any action that calls Refresh
        // rebuilds the whole panel from the current PermissionGate state into the same host.
        void Populate()
        {
            host.Content = BuildAccountsContent(owner, accountsSource, Populate);
        }

        // First build; without it the host would start empty until some action refreshed it.
        Populate();
        return host;
    }

    /// <summary>
    /// Without accounts: the button that turns them on. With them: each account (its button opens
    /// it; every account but the signed-in one can be removed), the auto-login choice, adding an
    /// account and turning the accounts off.
    /// </summary>
    private static UIElement BuildAccountsContent(Window owner, Func<IReadOnlyList<CameraConfig>> accountsSource, Action refresh)
    {
        StackPanel panel = new();
        // A new AccountActions is made per build and its StatusText is the block added at the
        // bottom of this panel, so messages last only until the next rebuild replaces the panel.
        AccountActions actions = new()
        {
            LoadAccounts = accountsSource,
            Owner = owner,
            Refresh = refresh,
            StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap }
        };
        global::Core.VaultConfig vault = PermissionGate.Accounts;
        // In this branch only the initialize button and the status block are added;
        // AccountSelector stays unset.
        if (!vault.Required)
        {
            panel.Children.Add(CreateActionButton(StringTable.StringAt3337(), actions.InitializeAsync));
        }
        else
        {
            foreach (global::Core.Account entry in vault.Accounts)
            {
                // The permission text is the account's permission set joined with the list
                // separator; the header then shows role, a separator string and that list.
                AccountRecord account = new(entry.Name, entry.Role,
                    string.Join(StringTable.NameListSeparator(), global::Core.Roles2.GetPermissionSet(entry)), entry);
                panel.Children.Add(CreateHeaderText(account.Role + StringTable.StringAt11() + account.Permissions));
                WrapPanel row = new();
                // The button label is the name plus one of two suffixes from DescribeAccount,
                // chosen by whether this is the signed-in account.
                row.Children.Add(CreateActionButton(account.Name + DescribeAccount(account), () => actions.EditAccountAsync(account)));
                // The signed-in account gets no delete button; if no one is signed in (Current is
                // null) every account gets one.
                if (IsOtherThanCurrent(account))
                    row.Children.Add(CreateActionButton(StringTable.DeleteAction(), () => actions.RemoveAccountAsync(account)));
                panel.Children.Add(row);
            }

            ComboBox selector = new() { MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 3) };
            // The first item's tag is the same string IsAutoLoginItem falls back to when AutoLogin
            // is null, so that item is chosen when no auto-login name is stored.
            selector.Items.Add(new ComboBoxItem { Content = StringTable.aLO(), Tag = StringTable.StringAt2() });
            foreach (global::Core.Account entry in vault.Accounts)
                selector.Items.Add(new ComboBoxItem { Content = entry.Name, Tag = entry.Name });
            // Tags are compared case-insensitively; if the stored auto-login name matches no item,
            // FirstOrDefault gives null and nothing is selected.
            selector.SelectedItem = selector.Items.OfType<ComboBoxItem>().FirstOrDefault(IsAutoLoginItem);
            // Hooked after the selection above, so showing the panel changes nothing.
            selector.SelectionChanged += actions.OnAccountSelectionChanged;
            // OnAccountSelectionChanged reads the selection through this field, not through its
            // sender argument.
            actions.AccountSelector = selector;
            panel.Children.Add(selector);

            WrapPanel buttons = new();
            buttons.Children.Add(CreateActionButton(StringTable.UserNameLabel(), actions.AddAccountAsync));
            buttons.Children.Add(CreateActionButton(StringTable.aAg(), actions.ResetAccountsAsync));
            buttons.Children.Add(CreateActionButton(StringTable.ResetPasswordTitle(), actions.RenewRecoveryCodeAsync));
            panel.Children.Add(buttons);
        }

        // Added in both branches, so every action has a place to report its outcome.
        panel.Children.Add(actions.StatusText);
        return panel;
    }

    internal static System.Windows.Controls.TextBlock CreateHeaderText(string text)
    {
        System.Windows.Controls.TextBlock block = new()
                                    {
                                        Text       = text,
                                        TextWrapping = System.Windows.TextWrapping.Wrap,
                                        FontSize   = 11,
                                        Margin     = new System.Windows.Thickness(0, 0, 0, 3)
                                    };

        // A resource reference rather than a fixed brush, so the foreground follows later changes
        // to that resource.
        block.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            StringTable.StringAt17());

        return block;
    }

    internal static System.Windows.Controls.Button CreateActionButton(string text, Func<System.Threading.Tasks.Task> action)
    {
        System.Windows.Controls.Button button = new()
                                    {
                                        Content = text,
                                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                        Margin = new System.Windows.Thickness(0, 3, 8, 3)
                                    };

        // The lambda awaits the action inside the click handler; the AccountActions methods catch
        // and report their expected exception types themselves.
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Compares names case-insensitively, so "Admin" and "admin" count as the same account.
    /// </summary>
    private static bool IsOtherThanCurrent(AccountRecord account)
        => !string.Equals(account.Name, PermissionGate.Current?.Name,
               System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The cast is sound for every item built above, since each tag is a string.
    /// </summary>
    private static bool IsAutoLoginItem(System.Windows.Controls.ComboBoxItem item)
        => string.Equals((string)item.Tag, PermissionGate.Accounts.AutoLogin ?? StringTable.StringAt2(),
               System.StringComparison.OrdinalIgnoreCase);

    private static string DescribeAccount(AccountRecord account)
        => IsOtherThanCurrent(account)
               ? StringTable.Iu()
               : StringTable.aLN();

    /// <summary>
    /// Pairs the display strings with the underlying Core.Account, which EditAccountAsync hands to
    /// RoleSelectionDialog.
    /// </summary>
    private sealed record AccountRecord(
        string Name,
        string Role,
        string Permissions,
        global::Core.Account Account);

    /// <summary>
    /// Fields are set by the object initializer before any button can be clicked; AccountSelector
    /// is set only in the accounts-required branch, the only branch that hooks its handler.
    /// </summary>
    private sealed class AccountActions
    {
        public Func<System.Collections.Generic.IReadOnlyList<CameraConfig>> LoadAccounts;

        public System.Windows.Window Owner;

        public Action Refresh;

        public System.Windows.Controls.ComboBox AccountSelector;

        public System.Windows.Controls.TextBlock StatusText;

        internal async System.Threading.Tasks.Task InitializeAsync()
        {
            // The first dialog gets the account loader; only a true result together with a
            // non-null code leads to the second dialog and a refresh.
            RecoveryCodeDialog dialog = new(LoadAccounts) { Owner = Owner };
            bool? result = await DialogHost.ShowOwnedDialogAsync(dialog, Owner);

            string code = dialog.RecoveryCode;
            if (result == true && code is not null)
            {
                await DialogHost.ShowOwnedDialogAsync(
                    new AccountDialogs(code)
                    {
                        Owner = Owner
                    }, Owner);

                // After the code has been shown, the rebuild shows the account rows in place of
                // the initialize button.
                Refresh();
            }
        }

        /// <summary>
        /// The account signs in again, then resets its password with the recovery code; the new
        /// code that replaces it is shown once. Nothing is shown when either dialog is left.
        /// </summary>
        internal async System.Threading.Tasks.Task RenewRecoveryCodeAsync()
        {
            // Current's name, or null if no one is signed in, is passed to the dialog.
            RecoveryCodeDialog2 dialog = new(StringTable.ResetPasswordTitle(), PermissionGate.Current?.Name) { Owner = Owner };
            await DialogHost.ShowOwnedDialogAsync(dialog, Owner);

            if (dialog.RecoveryCode is { } code)
            {
                await DialogHost.ShowOwnedDialogAsync(
                    new AccountDialogs(code)
                    {
                        Owner = Owner
                    }, Owner);
            }
        }

        internal void OnAccountSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A missing item or a tag that is not a string yields null; the next step also maps an
            // empty tag to null.
            string tag = (AccountSelector.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;

            try
            {
                PermissionGate.b(
                    string.IsNullOrEmpty(tag)
                        ? null
                        : tag);

                // The message is one fixed string for a null name, otherwise a prefix, the name
                // and a suffix; the tone marks it as success.
                global::Support.StatusText.SetStatus(
                    StatusText,
                    string.IsNullOrEmpty(tag)
                        ? StringTable.aLO()
                        : StringTable.aLn() + tag +
                          StringTable.dI(),
                    CaltaRio.App.StatusTone.Success,
                    true);
            }
            catch (Exception ex) when (ex is
                                           ArgumentException or
                                           InvalidOperationException or
                                           System.IO.IOException)
            {
                global::Support.StatusText.SetStatus(
                    StatusText,
                    CaltaRio.App.MainWindow.DescribeException(ex),
                    CaltaRio.App.StatusTone.Failure,
                    true);
            }
        }

        internal async System.Threading.Tasks.Task EditAccountAsync(AccountRecord account)
        {
            // A dialog result other than true, including null when the dialog is closed, leaves
            // the panel as it is.
            bool? result = await DialogHost.ShowOwnedDialogAsync(
                               new RoleSelectionDialog(account.Account)
                               {
                                   Owner = Owner
                               }, Owner);

            if (result == true)
            {
                Refresh();
            }
        }

        internal async System.Threading.Tasks.Task RemoveAccountAsync(AccountRecord account)
        {
            // No is the default button, and any answer other than Yes returns without removing.
            if (MessageDialog.Show(
                    Owner,
                    StringTable.aNZ() +
                    account.Name +
                    StringTable.aLs(),
                    StringTable.aAg(),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No,
                    null,
                    null,
                    null) !=
                System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The panel is rebuilt only when the call returns; if it throws, the old panel
                // stays and the error goes to its status block.
                PermissionGate.B(account.Name);
                Refresh();
            }
            catch (Exception ex) when (ex is
                                           ArgumentException
                                           or InvalidOperationException or
                                           System.IO.IOException)
            {
                // For an ArgumentException its own message is shown; other caught types go through
                // MainWindow.DescribeException.
                global::Support.StatusText.SetStatus(
                    StatusText,
                    ex is ArgumentException
                        ? ex.Message
                        : CaltaRio.App.MainWindow.DescribeException(ex),
                    CaltaRio.App.StatusTone.Failure,
                    true);
            }

            await System.Threading.Tasks.Task.CompletedTask;
        }

        internal async System.Threading.Tasks.Task AddAccountAsync()
        {
            // A null account opens the role dialog for creating a new account rather than editing
            // one.
            bool? result = await DialogHost.ShowOwnedDialogAsync(
                               new RoleSelectionDialog(null)
                               {
                                   Owner = Owner
                               }, Owner);

            if (result == true)
            {
                Refresh();
            }
        }

        internal async System.Threading.Tasks.Task ResetAccountsAsync()
        {
            if (MessageDialog.Show(Owner, StringTable.BaS(),
                    StringTable.aAg(),
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No,
                    null,
                    null,
                    null) !=
                System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The loader's current list is passed to PermissionGate.A, then the panel is
                // rebuilt before any notice is shown.
                PermissionGate.A(LoadAccounts());

                Refresh();

                // When PermissionGate.NotRewritten is non-null after the call, its text is shown
                // as a warning; when it is null, nothing more is shown.
                string notice = PermissionGate.NotRewritten;
                if (notice is not null)
                {
                    MessageDialog.Show(Owner, notice,
                        StringTable.aAg(),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.None,
                        null,
                        null,
                        null);
                }
            }
            catch (Exception ex) when (ex is
                                           System.InvalidOperationException or
                                           System.IO.IOException or
                                           System.UnauthorizedAccessException)
            {
                global::Support.StatusText.SetStatus(StatusText,
                    CaltaRio.App.MainWindow.DescribeException(ex),
                    CaltaRio.App.StatusTone.Failure,
                    true);
            }

            await System.Threading.Tasks.Task.CompletedTask;
        }
    }
}

static class TextHelpers
{
    /// <summary>
    /// Reads text out of a content tree: a ContentControl is unwrapped recursively, and a Panel
    /// joins its children's non-blank texts with a separator. Anything else gives null. Example: a
    /// StackPanel holding an Image and a TextBlock "Save" yields "Save", because the image gives
    /// null and is dropped.
    /// </summary>
    public static string ExtractText(object value) => value switch
                                     {
                                         string text => text,
                                         System.Windows.Controls.TextBlock block => block.Text,
                                         System.Windows.Controls.AccessText access => access.Text,
                                         System.Windows.Controls.ContentControl control => ExtractText(control.Content),
                                         System.Windows.Controls.Panel panel =>
                                             string.Join(StringTable.StringAt132(), panel.Children.OfType<object>()
                                                               .Select(ExtractText)
                                                               .Where(part => !string.IsNullOrWhiteSpace(part))),
                                         _ => null
                                     };

    /// <summary>
    /// Null or letterless text gives false; "123 !" is false and "x1" is true.
    /// </summary>
    public static bool HasLetters(object value)
        => ExtractText(value) is { } text && text.Any(char.IsLetter);

    public static bool MatchesWordPrefix(object value)
    {
        // Normalizing to form C lets a letter written with a combining accent compare as one
        // composed character against the prefix list.
        var text = ExtractText(value)
                          ?.Normalize(System.Text.NormalizationForm.FormC);

        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var start = 0;
        // Skips leading non-letters such as symbols or spaces, so "→ Abc" is tested as "Abc"; text
        // with no letters leaves an empty candidate that matches no non-empty prefix.
        while (start < text.Length && !char.IsLetter(text[start]))
        {
            start++;
        }

        var candidate = text.Substring(start);

        return WordPrefixes.Any(StartsWithWord);

        // Whole-word test: if a prefix were "Del", then "Del" and "Del now" would match, but
        // "Delete" would not, because the character after the prefix is a letter.
        bool StartsWithWord(string word)
            => candidate.StartsWith(word, System.StringComparison.OrdinalIgnoreCase) &&
               (candidate.Length == word.Length || !char.IsLetter(candidate[word.Length]));
    }

    /// <summary>
    /// The list holds one entry, read from StringTable when the class is first initialized.
    /// </summary>
    private static readonly string[] WordPrefixes = new[] { StringTable.StringAt328() };

    public static double MeasureTextWidth(System.Windows.Media.FontFamily family, double size,
        int                             length = 23)
    {
        // The sample is the first `length` characters of a StringTable string, with length clamped
        // to 1 through the string's length; for example 0 measures one character and 500 measures
        // the whole string.
        var formatted = new System.Windows.Media.FormattedText(
            StringTable.StringAt327().Substring(0,
                System.Math.Clamp(length, 1, StringTable.StringAt327().Length)),
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(family,
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Normal,
                System.Windows.FontStretches.Normal),
            size,
            System.Windows.Media.Brushes.Black,
            1);

        // Adds a fixed 26 units (18 + 4 + 4) to the measured width including trailing spaces, then
        // rounds up; a measured 100.2 gives 127.
        return System.Math.Ceiling(formatted.WidthIncludingTrailingWhitespace +
                                   18 +
                                   4 +
                                   4);
    }
}
