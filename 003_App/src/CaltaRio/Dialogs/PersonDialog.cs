using System;
using System.Collections.Generic;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using Attendance;
using Localization;

namespace CaltaRio.Dialogs;

/// <summary>A person of the attendance roster: code, name, group and the consent to keep their face.</summary>
internal sealed class PersonDialog : DialogWindow
{
	private readonly TextBox codeBox;

	private readonly TextBox nameBox;

	private readonly TextBox groupBox;

	private readonly CheckBox consentBox;

	/// <summary>The people with this one added or replaced, set only when the roster's rules accept it.</summary>
	public IReadOnlyList<FaceProfile>? Profiles { get; private set; }

	/// <summary>
	/// Edits <paramref name="person"/> among <paramref name="profiles"/>, or a new person with the
	/// next free code when it is null.
	/// </summary>
	public PersonDialog(string title, IReadOnlyList<FaceProfile> profiles, FaceProfile? person) : base(title)
	{
		codeBox = new TextBox { Text = person?.Code ?? ProfileOps.NextAvailableCode(profiles) };
		nameBox = new TextBox { Text = person?.Name ?? string.Empty };
		groupBox = new TextBox { Text = person?.Group ?? string.Empty };
		consentBox = new CheckBox { Content = StringTable.StringAt948(), IsChecked = person != null && person.ConsentAt != default };
		FormRows.AddRow(contentPanel, StringTable.StringAt939(), codeBox, StringTable.StringAt941(), nameBox);
		FormRows.AddRow(contentPanel, StringTable.StringAt942(), groupBox);
		contentPanel.Children.Add(consentBox);
		AddButtons(() => Submit(profiles, person), FieldFor);
	}

	private void Submit(IReadOnlyList<FaceProfile> profiles, FaceProfile? person)
	{
		DateTime now = DateTime.Now;
		// A consent given before keeps its time; a new tick records it now, and no tick leaves it
		// unset for the roster's own check to refuse.
		DateTime consent = consentBox.IsChecked != true ? default : person != null && person.ConsentAt != default ? person.ConsentAt : now;
		FaceProfile edited = person == null
			? new FaceProfile(Guid.NewGuid().ToString("N"), nameBox.Text, codeBox.Text, groupBox.Text, consent, now, new List<float[]>())
			: person with { Name = nameBox.Text, Code = codeBox.Text, Group = groupBox.Text, ConsentAt = consent };
		Profiles = ProfileOps.UpsertProfile(profiles, edited);
	}

	/// <summary>The fields ProfileOps.UpsertProfile names in its refusals.</summary>
	private Control? FieldFor(string name)
	{
		return name switch
		{
			"Identity" => nameBox,
			"Collision" => codeBox,
			"Consent" => consentBox,
			_ => null,
		};
	}
}
