using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using Localization;
using CaltaRio.App;

namespace App.Recovery;

/// <summary>
/// Password reset with a recovery code: takes the code, the account name and the new
/// password twice. A successful reset hands back a fresh recovery code in <see cref="NewCode"/>.
/// </summary>
internal sealed class NewAccountDialog : DialogBase
{
	private readonly TextBox _recoveryCode = new();
	private readonly TextBox _name = new();
	private readonly PasswordBox _password = new();
	private readonly PasswordBox _confirmation = new();

	public string? NewCode { get; private set; }

	public NewAccountDialog(string? name) : base(StringTable.ResetPasswordTitle())
	{
		_name.Text = name;

		// Keyed by a string-table entry, with the same value as the explicit Width below.
		_recoveryCode.Resources[StringTable.StringAt228()] = 300d;
		_recoveryCode.Width		= 300;

		FormRows.AddRow(ContentPanel, StringTable.RecoveryCodeLabel(), _recoveryCode, null, null);
		FormRows.AddRow(ContentPanel, StringTable.UserNameLabel(), _name, null, null);
		FormRows.AddRow(ContentPanel, StringTable.NewPasswordLabel(), _password, StringTable.ConfirmPasswordLabel(), _confirmation);

		ButtonPanel.Children.Add(CreateAsyncButton(StringTable.ResetPasswordButton(), SubmitAsync));
		ButtonPanel.Children.Add(CreateButton(StringTable.CancelButton(), Close, true));
		ArrangeBody();
	}

	/// <summary>
	/// Returns true only when the reset succeeded and NewCode is set; every failure shows a status
	/// and returns false, leaving the dialog open for another try.
	/// </summary>
	private Task<bool> SubmitAsync()
	{
		// Failed locally (needs no round trip): password too short, fields do not match.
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

		// Both checks above run first, so the gate is reached only with a long-enough password
		// that matches its confirmation.
		var (error, code) = PermissionGate.ResetPassword(_recoveryCode.Text, _name.Text, _password.Password);
		if (error != null)
		{
			ShowStatus(error, StatusTone.Failure);
			return Task.FromResult(false);
		}
		// NewCode stays null on every failure path, so callers read it only after a true result.
		NewCode = code;
		return Task.FromResult(true);
	}
}
