using System.Windows.Controls;
using App.Cameras;

namespace App.Recovery;

internal sealed class RecoveryCodeDialog : DialogBase
{
	private readonly TextBox _name;
	private readonly PasswordBox _password;
	private readonly PasswordBox _confirmation;

	/// <summary>
	/// Stays null until the dialog sets it; no assignment appears here.
	/// </summary>
	public string? RecoveryCode { get; private set; }
}
