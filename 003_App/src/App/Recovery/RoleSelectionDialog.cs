using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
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
	/// Falls back to DefaultRole when nothing is selected or the selected item's Tag is not a
	/// string.
	/// </summary>
	private string Role => (_role.SelectedItem as ComboBoxItem)?.Tag as string ?? StringTable.DefaultRole();

	private static bool IsSelected((string Key, CheckBox Box) entry) => entry.Box.IsChecked.GetValueOrDefault();

	private static string GetLabel((string Key, CheckBox Box) entry) => entry.Key;

	/// <summary>
	/// Throws InvalidCastException if an item's Tag is a non-string value.
	/// </summary>
	private bool MatchesRole(ComboBoxItem item) => (string)item.Tag == (Role ?? StringTable.FallbackRole());

	/// <summary>
	/// Every selection change refreshes the role state.
	/// </summary>
	private void OnRoleChanged(object sender, SelectionChangedEventArgs e) => UpdateRoleState(true);
}
