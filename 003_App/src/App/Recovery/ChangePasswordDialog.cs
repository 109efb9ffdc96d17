/*
 * Lets the signed-in account change its password. The constructor lays out one row for the current
 * password and one for the new password and its confirmation. SubmitAsync rejects a short or
 * mismatched new password before calling PermissionGate.ChangePassword. It hands back false on
 * every path, success included.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using Localization;
using CaltaRio.App;

namespace App.Recovery;

/// <summary>
/// Password change for the signed-in account: the current password, then the new one twice.
/// </summary>
internal sealed class ChangePasswordDialog : DialogBase
{
	private readonly PasswordBox _current = new();
	private readonly PasswordBox _password = new();
	private readonly PasswordBox _confirmation = new();

	/// <summary>
	/// When no account is signed in, Current?.Name is null and string.Concat treats it as empty, so
	/// the title is the bare label.
	/// </summary>
	public ChangePasswordDialog() : base(string.Concat(StringTable.ChangePasswordTitle(), PermissionGate.Current?.Name))
	{
		FormRows.AddRow(ContentPanel, StringTable.CurrentPasswordLabel(), _current, null, null);
		FormRows.AddRow(ContentPanel, StringTable.NewPasswordLabel(), _password, StringTable.ConfirmPasswordLabel(), _confirmation);

		Button show = CreateAsyncButton(StringTable.StringAt328(), SubmitAsync);

		ButtonPanel.Children.Add(show);
		ButtonPanel.Children.Add(CreateButton(StringTable.StringAt13(), Close, true));
		ArrangeBody();
	}

	private Task<bool> SubmitAsync()
	{
		if (!DialogBase.HasMinimumLength(_password.Password))
		{
			ShowStatus(StringTable.PasswordTooShort(), StatusTone.Failure);
			return Task.FromResult(false);
		}
		if (_password.Password != _confirmation.Password)
		{
			ShowStatus(StringTable.PasswordsDoNotMatch(), StatusTone.Failure);
			return Task.FromResult(false);
		}
		var error = PermissionGate.ChangePassword(_current.Password, _password.Password);
		if (error != null)
		{
			ShowStatus(error, StatusTone.Failure);
			// A PermissionGate error puts focus back on the current-password box with its text
			// selected for retyping.
			_current.Focus();
			_current.SelectAll();
			return Task.FromResult(false);
		}

		// Success only shows a status; the false result matches every failure path.
		ShowStatus(StringTable.PasswordChanged(), StatusTone.Success);
		return Task.FromResult(false);
	}
}
