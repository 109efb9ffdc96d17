/*
 * Adds or edits an account through a name, the password twice, a role list and one check box per
 * permission key from Roles2.All. The role list drives the boxes through UpdateRoleState.
 * SubmitAsync checks the password and passes the name, role and ticked keys to
 * PermissionGate.SaveAccount, with the old name or null for a new account. A caught
 * ArgumentException shows its own message, and the other caught failures go through
 * MainWindow.DescribeException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using Core;
using Localization;
using CaltaRio.App;

namespace App.Recovery;

internal sealed partial class RoleSelectionDialog : DialogBase
{
	private readonly TextBox _name;
	private readonly ComboBox _role;
	private readonly PasswordBox _password;
	private readonly PasswordBox _confirmation;
	private readonly List<(string Key, CheckBox Box)> _roleBoxes;
	/// <summary>
	/// Null means a new account. Otherwise its Name goes to SaveAccount as the name being changed.
	/// </summary>
	private readonly global::Core.Account? _account;

	/// <summary>
	/// Adds an account (<paramref name="account"/> null) or changes one: its name, role, password
	/// and the permissions the role does not fix.
	/// </summary>
	public RoleSelectionDialog(global::Core.Account? account) : base(account?.Name ?? StringTable.StringAt3337())
	{
		_account = account;
		_name = new TextBox { Text = account?.Name ?? string.Empty };
		_password = new PasswordBox();
		_confirmation = new PasswordBox();
		_role = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 180, Margin = new Thickness(0, 8, 0, 4) };
		foreach (string role in Roles2.Roles)
			_role.Items.Add(new ComboBoxItem { Content = role, Tag = role, ToolTip = Roles2.GetRoleLabel(role) });
		// Picks the item whose Tag equals the account's role, or Roles2.Viewer for a new account.
		// If nothing matches, SelectedItem stays null and Role falls back to DefaultRole.
		_role.SelectedItem = _role.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == (account?.Role ?? Roles2.Viewer));
		// A box starts ticked only when the edited account's Permissions holds its key. For a new
		// account the comparison with true fails, so every box starts clear.
		_roleBoxes = Roles2.All.Select(entry => (entry.Key, new CheckBox { Content = entry.Key, IsChecked = account?.Permissions.Contains(entry.Key) == true, Margin = new Thickness(0, 2, 16, 2) })).ToList();

		FormRows.AddRow(ContentPanel, StringTable.UserNameLabel(), _name, null, null);
		FormRows.AddRow(ContentPanel, StringTable.PasswordLabel(), _password, StringTable.ConfirmPasswordLabel(), _confirmation);
		ContentPanel.Children.Add(_role);
		WrapPanel boxes = new() { MaxWidth = 460 };
		foreach (var entry in _roleBoxes)
			boxes.Children.Add(entry.Box);
		ContentPanel.Children.Add(boxes);
		// A new account starts from its role's permissions; a changed one shows its own.
		UpdateRoleState(account is null);
		// Subscribed after the first selection and UpdateRoleState, so setting up an edited
		// account does not overwrite its own boxes.
		_role.SelectionChanged += OnRoleChanged;

		ButtonPanel.Children.Add(CreateAsyncButton(StringTable.OkLabel(), SubmitAsync));
		ButtonPanel.Children.Add(CreateButton(StringTable.CancelButton(), Close, true));
		ArrangeBody();
	}

	/// <summary>
	/// With <paramref name="reset"/> the boxes take the role's permissions. The administrator holds
	/// every permission, so its boxes are all ticked and locked.
	/// </summary>
	private void UpdateRoleState(bool reset)
	{
		bool administrator = Role == Roles2.Administrator;
		IReadOnlyList<string> permissions = Roles2.GetRolePermissions(Role);
		foreach (var entry in _roleBoxes)
		{
			// Example: editing an account with a non-administrator role and reset false leaves
			// every box as it was, while the administrator role always overwrites them with its
			// role's permissions.
			if (reset || administrator) entry.Box.IsChecked = permissions.Contains(entry.Key);
			entry.Box.IsEnabled = !administrator;
		}
	}

	/// <summary>
	/// A new account needs a password; a changed one keeps its own while both boxes stay empty.
	/// </summary>
	private Task<bool> SubmitAsync()
	{
		// Editing with both boxes empty skips the length check, and "" equals "", so SaveAccount
		// receives an empty password. A new account with an empty password fails here.
		if ((_account is null || _password.Password.Length > 0) && !DialogBase.HasMinimumLength(_password.Password))
		{
			ShowStatus(StringTable.PasswordTooShort(), StatusTone.Failure);
			return Task.FromResult(false);
		}
		if (_password.Password != _confirmation.Password)
		{
			ShowStatus(StringTable.PasswordsDoNotMatch(), StatusTone.Failure);
			return Task.FromResult(false);
		}
		try
		{
			// Only ticked keys are sent, including boxes that are disabled while the administrator
			// role is selected.
			PermissionGate.SaveAccount(_account?.Name, _name.Text, Role, _roleBoxes.Where(IsSelected).Select(GetLabel).ToArray(), _password.Password);
			return Task.FromResult(true);
		}
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
		{
			ShowStatus(ex is ArgumentException ? ex.Message : MainWindow.DescribeException(ex), StatusTone.Failure);
			return Task.FromResult(false);
		}
	}

	private string Role => (_role.SelectedItem as ComboBoxItem)?.Tag as string ?? StringTable.DefaultRole();

	private static bool IsSelected((string Key, CheckBox Box) entry) => entry.Box.IsChecked.GetValueOrDefault();

	private static string GetLabel((string Key, CheckBox Box) entry) => entry.Key;

	private bool MatchesRole(ComboBoxItem item) => (string)item.Tag == (Role ?? StringTable.FallbackRole());

	/// <summary>
	/// Any change of role resets the boxes to the new role's permissions and drops hand-made ticks.
	/// </summary>
	private void OnRoleChanged(object sender, SelectionChangedEventArgs e) => UpdateRoleState(true);
}
