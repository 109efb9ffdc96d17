using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using DeviceDiscovery;
using Localization;

namespace CaltaRio.Dialogs;

internal sealed partial class LeaveDialog : DialogWindow
{
	private readonly ComboBox codeBox;

	private readonly ComboBox kindBox;

	private readonly DatePickerButton fromPicker;

	private readonly DatePickerButton toPicker;

	private readonly CheckBox optionBox;

	private readonly TextBox noteBox;

	public (string, DateOnly, DateOnly, string, bool, bool, string)? Leave { get; private set; }

	/// <summary>
	/// Leave for one of <paramref name="people"/> (code and name), preselecting
	/// <paramref name="code"/>, of one of <paramref name="kinds"/> (each paid or not), from
	/// <paramref name="day"/>; the check box asks for a half day.
	/// </summary>
	public LeaveDialog(string title, IEnumerable<(string Code, string Name)> people, string? code, IEnumerable<(string Kind, bool Paid)> kinds, DateTime day) : base(title)
	{
		List<CodeItem> items = people.Select(person => new CodeItem(person.Code, person.Name)).ToList();
		codeBox = new ComboBox { ItemsSource = items, SelectedItem = items.FirstOrDefault(item => item.Code == code) };
		kindBox = new ComboBox { ItemsSource = kinds.Select(kind => new KindItem(kind.Kind, kind.Paid)).ToList(), SelectedIndex = 0 };
		fromPicker = new DatePickerButton(day);
		toPicker = new DatePickerButton(day);
		optionBox = new CheckBox { Content = StringTable.aPD() };
		noteBox = new TextBox();
		FormRows.AddRow(contentPanel, StringTable.lO(), codeBox, StringTable.StringAt862(), kindBox);
		FormRows.AddRow(contentPanel, StringTable.StringAt973(), fromPicker, StringTable.aRP(), toPicker);
		contentPanel.Children.Add(optionBox);
		FormRows.AddRow(contentPanel, StringTable.ju(), noteBox);
		AddButtons(Submit, FieldFor);
	}

	private void Submit()
	{
		// A missing selection is reported against the code field, as in the punch dialog.
		if (codeBox.SelectedItem is not CodeItem item)
		{
			throw new RosterException(StringTable.lO(), StringTable.aRp());
		}
		KindItem? kind = kindBox.SelectedItem as KindItem;
		// The range and half-day rules are the roster's own (Employee.WithLeaveRange), checked where
		// the leave is applied.
		Leave = (item.Code, DateOnly.FromDateTime(fromPicker.Date), DateOnly.FromDateTime(toPicker.Date),
			kind?.Kind ?? string.Empty, kind?.Paid ?? false, optionBox.IsChecked == true, noteBox.Text.Trim());
	}

	private sealed record KindItem(string Kind, bool Paid)
	{
		public override string ToString() => Kind;
	}

	/// <summary>
	/// Only these three fields can receive focus on a validation error; others return null and just
	/// show the message.
	/// </summary>
	private Control? FieldFor(string name)
	{
		if (name == StringTable.lO())
		{
			return codeBox;
		}
		if (name == StringTable.aRP())
		{
			return toPicker;
		}
		if (name == StringTable.aPD())
		{
			return optionBox;
		}
		return null;
	}
}
