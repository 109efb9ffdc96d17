using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using Localization;
using CaltaRio.App;

namespace App.Recovery;

/// <summary>
/// Shows the recovery code once, as the button that copies it.
/// </summary>
internal sealed class AccountDialogs : DialogBase
{
	public AccountDialogs(string code) : base(StringTable.RecoveryCodeLabel())
	{
		ContentPanel.Children.Add(CreateButton(code, () => CopyAndReport(code)));
		ButtonPanel.Children.Add(CreateAsyncButton(StringTable.OkLabel(), ReturnTrueAsync));
		ArrangeBody();
	}

	private static Task<bool> ReturnTrueAsync() => Task.FromResult(true);

	/// <summary>
	/// Clipboard.SetText can throw COMException when another process holds the clipboard; that case
	/// is reported in the status line instead of escaping.
	/// </summary>
	private void CopyAndReport(string text)
	{
		try
		{
			Clipboard.SetText(text);
			ShowStatus(StringTable.CopiedToClipboard(), StatusTone.Success);
		}
		catch (COMException)
		{
			ShowStatus(StringTable.ClipboardUnavailable(), StatusTone.Failure);
		}
	}
}

/// <summary>
/// Sign-in at start while the accounts are on: an account name and its password. Closes with true
/// once PermissionGate has signed the account in.
/// </summary>
internal sealed class SignInDialog : DialogBase
{
	private readonly TextBox _name = new();
	private readonly PasswordBox _password = new();

	public SignInDialog() : base(StringTable.PasswordPrompt())
	{
		FormRows.AddRow(ContentPanel, StringTable.UserNameLabel(), _name, StringTable.PasswordLabel(), _password);
		ButtonPanel.Children.Add(CreateAsyncButton(StringTable.OkLabel(), SubmitAsync));
		ButtonPanel.Children.Add(CreateButton(StringTable.CancelButton(), Close, true));
		ArrangeBody();
		Loaded += (_, _) => _name.Focus();
	}

	private async Task<bool> SubmitAsync()
	{
		if (PermissionGate.CheckSignIn(_name.Text, _password.Password) is not { } error) return true;
		// Slows down repeated guessing, as the other sign-in check does.
		await Task.Delay(800);
		ShowStatus(error, StatusTone.Failure);
		_password.Focus();
		_password.SelectAll();
		return false;
	}
}
