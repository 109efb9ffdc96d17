/*
 * Serves as the base for modal form dialogs. The constructor styles and sizes the window, adds the
 * title heading and registers the window. A subclass adds its rows to contentPanel and then calls
 * AddButtons last, which appends the error line and the Cancel and OK buttons. OK runs the
 * subclass's submit callback and closes with a true result when it succeeds. When submit throws a
 * RosterException, its field name is mapped through fieldFactory to a control, which is focused,
 * and the message is shown. ParseTime and ParseInt throw that exception with the field name for
 * this purpose.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;
using DeviceDiscovery;
using Localization;
using Playback;

namespace App.Charting;

internal abstract class DialogWindow : Window
{
	protected readonly StackPanel contentPanel = new StackPanel { Margin = CaltaRio.App.Typography.DialogPadding };

	/// <summary>
	/// Added only in AddButtons, so it appears below every form row.
	/// </summary>
	private readonly TextBlock errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };

	protected DialogWindow(string title)
	{
		base.Style = (Style)FindResource(typeof(Window));
		base.Title = title;
		base.MinWidth = 540.0;
		base.MaxWidth = 780.0;
		// The window grows with its content, but only between the 540 and 780 width limits.
		base.SizeToContent = SizeToContent.WidthAndHeight;
		base.ResizeMode = ResizeMode.NoResize;
		base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// A resource reference, so the colour follows any later change of that resource.
		errorText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
		contentPanel.Children.Add(new TextBlock
		{
			Text = title,
			FontSize = 20.0,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
		});
		base.Content = contentPanel;
		WindowRegistry.Register(this, null, null);
	}

	/// <summary>
	/// This must be called after all fields are added, since it appends to the end of the panel.
	/// </summary>
	protected void AddButtons(System.Action onSubmit, System.Func<string, System.Windows.Controls.Control?> fieldFactory)
	{
		contentPanel.Children.Add(errorText);
		StackPanel stackPanel = new StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
			Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
		};
		Button button = new Button
		{
			Content = StringTable.eU(),
			IsCancel = true,
			MinWidth = 82.0
		};
		Button button2 = new Button
		{
			Content = StringTable.StringAt328(),
			IsDefault = true,
			MinWidth = 110.0,
			Style = (Style)FindResource(StringTable.StringAt309())
		};
		button2.Click += delegate
		{
			try
			{
				onSubmit();
				// Reached only when onSubmit does not throw. Exceptions other than the two caught
				// below escape the click handler.
				DialogHost.CloseWithResult(this, true);
			}
			catch (RosterException ex)
			{
				// fieldFactory returns null for a name it does not know; only the message is shown
				// then.
				System.Windows.Controls.Control? controll = fieldFactory(ex.Field);
				if (controll != null)
				{
					TextFieldFocus.FocusAndSelect(controll);
				}
				errorText.Text = StringTable.StringAt285() + ex.Message;
			}
			catch (ArgumentException ex2)
			{
				errorText.Text = StringTable.StringAt285() + ex2.Message;
			}
		};
		stackPanel.Children.Add(button);
		stackPanel.Children.Add(button2);
		contentPanel.Children.Add(stackPanel);
	}

	protected static TimeOnly ParseTime(System.Windows.Controls.TextBox box, string field)
	{
		TimeOnly result;
		// The trimmed text must match one of the two formats exactly, using invariant culture.
		bool flag = TimeOnly.TryParseExact(box.Text.Trim(), new string[2] { StringTable.lj(), StringTable.lK() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
		if (!flag)
		{
			throw new RosterException(field, StringTable.Pl());
		}
		return result;
	}

	protected static int ParseInt(System.Windows.Controls.TextBox box, string field)
	{
		int result;
		// NumberStyles.None accepts digits only, so "-5", "+5" and "1,000" all fail; surrounding
		// spaces are removed by Trim.
		bool flag = int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out result);
		if (!flag)
		{
			throw new RosterException(field, StringTable.PM());
		}
		return result;
	}

	protected sealed record CodeItem(string Code, string Name)
	{
		public override string ToString()
		{
			// An empty name shows the code alone.
			if (Name.Length <= 0)
			{
				return Code;
			}
			return Code + StringTable.StringAt11() + Name;
		}
	}
}
