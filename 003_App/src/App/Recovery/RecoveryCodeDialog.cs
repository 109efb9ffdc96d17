using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using CaltaRio.App;
using Localization;

namespace App.Recovery;

/// <summary>
/// Turns the accounts on: the first administrator's name and password, twice. The accounts then
/// seal the cameras, and the recovery code that opens them is handed back in <see cref="RecoveryCode"/>.
/// </summary>
internal sealed class RecoveryCodeDialog : DialogBase
{
	private readonly TextBox _name;
	private readonly PasswordBox _password;
	private readonly PasswordBox _confirmation;
	private readonly Func<IReadOnlyList<CaltaRio.Core.CameraConfig>> _cameras;

	/// <summary>
	/// Stays null until the dialog sets it; no assignment appears here.
	/// </summary>
	public string? RecoveryCode { get; private set; }

	public RecoveryCodeDialog(Func<IReadOnlyList<CaltaRio.Core.CameraConfig>> cameras) : base(StringTable.StringAt3337())
	{
		_cameras = cameras;
		_name = new TextBox();
		_password = new PasswordBox();
		_confirmation = new PasswordBox();
		FormRows.AddRow(ContentPanel, StringTable.UserNameLabel(), _name, null, null);
		FormRows.AddRow(ContentPanel, StringTable.PasswordLabel(), _password, StringTable.ConfirmPasswordLabel(), _confirmation);
		ButtonPanel.Children.Add(CreateAsyncButton(StringTable.OkLabel(), SubmitAsync));
		ButtonPanel.Children.Add(CreateButton(StringTable.CancelButton(), Close, true));
		ArrangeBody();
	}

	/// <summary>
	/// True only once the accounts exist and RecoveryCode is set.
	/// </summary>
	private Task<bool> SubmitAsync()
	{
		if (_name.Text.Trim().Length == 0)
		{
			ShowStatus(StringTable.UserInvalidMessage(), StatusTone.Failure);
			return Task.FromResult(false);
		}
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
		try
		{
			RecoveryCode = PermissionGate.Initialize(_name.Text, _password.Password, _cameras());
			return Task.FromResult(true);
		}
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
		{
			ShowStatus(ex is ArgumentException ? ex.Message : MainWindow.DescribeException(ex), StatusTone.Failure);
			return Task.FromResult(false);
		}
	}
}
