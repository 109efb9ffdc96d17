using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using App.Cameras;
using Localization;
using CaltaRio.App;

namespace App.Recovery;

internal sealed class AccountDialogs : DialogBase
{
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
