/*
 * Builds the list of editable configuration fields for one camera resource by comparing the
 * Resource string against values from Messages. Each match picks field keys, labels, kinds and
 * choice lists. A resource flagged IsOnvif goes to AddResourceEntries. A resource with the
 * Messages.ps prefix goes to AddEntries. An XML-backed resource uses the first switch, which reads
 * from xmlRoot through FindElement and ReadValue. Every other resource falls through to the second
 * switch, which reads JSON through FindJsonNode, jsonRoot and DahuaTable. Most cases call
 * AddField, some add ConfigField objects straight to Fields, and the storage cases fill Disks
 * before calling AddDiskFields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Devices;
using Display;
using Resources;

namespace App.Devices;

public sealed partial class CameraConfig
{
    /// <summary>
    /// Fills Fields, and Disks for the storage resource, from the current Resource. Only one branch
    /// runs per call. The source argument is used only by AddEntries. A Resource that matches no
    /// case adds nothing.
    /// </summary>
    private void PopulateFromResource(string source)
	{
		// This check runs first, so a resource flagged IsOnvif never reaches the prefix or XML
		// paths, even if it would also match them.
		if (IsOnvif)
		{
			AddResourceEntries();
			return;
		}
		// The prefix test comes before IsXml, so a prefixed resource takes AddEntries even when it
		// is XML-backed.
		if (Resource.StartsWith(Messages.ps()))
		{
			AddEntries(source);
			return;
		}
		// The XML branch always returns after its switch, matched or not, so an XML config never
		// falls into the JSON switch below, even where the names match.
		if (IsXml)
		{
			// The cases are "var _ when" guards because the Messages values are method calls, not
			// constants. The guards are checked from top to bottom and the first true one wins.
			switch (Resource)
			{
			case var _ when Resource == Messages.pT():
				// Only the first call passes the trailing true. The other three omit it and take
				// AddField's default for that parameter.
				AddField(Messages.QK(), Messages.Qk(), Messages.T(), null, true);
				AddField(Messages.e(), Messages.QL(), Messages.T(), null);
				AddField(Messages.no(), Messages.Ql(), Messages.T(), null);
				AddField(Messages.np(), Messages.bj(), Messages.T(), null);
				break;
			case var _ when Resource == Messages.pV():
				AddField(Messages.pT(), Messages.QM(), Messages.T(), null, true);
				break;
			case var _ when Resource == Messages.pw():
				AddField(Messages.Qm(), Messages.QN(), Messages.Qn(), null, true);
				AddField(Messages.QO(), Messages.Qo(), Messages.Qn(), null, true);
				AddField(Messages.PP(), Messages.QP(), Messages.Qp(), null, true);
				break;
			case var _ when Resource == Messages.px():
			{
				// Takes the device's choice list for the Messages.QQ key and drops every entry
				// equal to Messages.hU. For example, a list of [hU, a, b] becomes [a, b], while a
				// list holding only hU becomes empty.
				string[] array = Enumerable.ToArray(Enumerable.Where(ReadCapabilityChoices(Messages.QQ()), (string s) => !Messages.hU().Equals(s)));
				// An empty filtered list falls back to TimeFormats.TimeFormatKinds, so this field
				// always carries a non-empty choice list.
				AddField(Messages.QQ(), Messages.Qq(), Messages.QR(), (array.Length != 0) ? array : TimeFormats.TimeFormatKinds, true);
				// ReadChoicesOrDefault is given TimeFormats.MeridiemSuffixes as its default list
				// for the Messages.Qr key.
				AddField(Messages.Qr(), Messages.QS(), Messages.Qs(), ReadChoicesOrDefault(Messages.Qr(), TimeFormats.MeridiemSuffixes), true);
				break;
			}
			case var _ when Resource == Messages.pt():
			{
				AddField(Messages.QT(), Messages.Qt(), Messages.E(), null);
				// The ?? fallback means IsUtcOffset is never handed null when the value is
				// missing.
				string text = ReadValue(Messages.QU()) ?? Messages.aW();
				// An offset value gets kind Messages.QV, with the aliases from
				// Localizer.GetOffsetAliases as choices. Any other value becomes a plain
				// Messages.T field with no choice list.
				if (Localizer.IsUtcOffset(text))
				{
					AddField(Messages.QU(), Messages.Qu(), Messages.QV(), Localizer.GetOffsetAliases(ReadValue(Messages.QU())), true);
				}
				else
				{
					AddField(Messages.QU(), Messages.Qu(), Messages.T(), null, true);
				}
				// The choices come straight from the device's capabilities, with no fallback, so
				// this list may be empty.
				AddField(Messages.Qv(), Messages.QW(), Messages.po(), ReadCapabilityChoices(Messages.Qv()), true);
				break;
			}
			case var _ when Resource == Messages.pX():
				AddField(Messages.ny(), Messages.Qw(), Messages.T(), null, true);
				AddField(Messages.nZ(), Messages.QX(), Messages.T(), null, true);
				AddField(Messages.Qx(), Messages.QY(), Messages.Q(), null, true);
				AddField(Messages.Qy(), Messages.QZ(), Messages.Qz(), null, true);
				break;
			case var _ when Resource == Messages.py():
				// The first field has a fixed list of exactly two choices. The remaining five
				// share the kind Messages.qc.
				AddField(Messages.qA(), Messages.qa(), Messages.qB(), new string[2]
				{
					Messages.qb(), Messages.Pe()
				}, true);
				AddField(Messages.nZ(), Messages.qC(), Messages.qc(), null, true);
				AddField(Messages.qD(), Messages.qd(), Messages.qc(), null, true);
				AddField(Messages.qE(), Messages.qe(), Messages.qc(), null, true);
				AddField(Messages.qF(), Messages.qf(), Messages.qc(), null, true);
				AddField(Messages.qG(), Messages.qg(), Messages.qc(), null, true);
				break;
			case var _ when Resource == Messages.pZ():
			{
				// The loop runs once per direct child of xmlRoot whose local name equals
				// Messages.my. A null xmlRoot makes the count null, and GetValueOrDefault turns
				// that into 0, so no fields are added. The count is recomputed on every pass.
				for (int j = 0; j < (xmlRoot?.Elements().Count(e => Messages.my().Equals(e.Name.LocalName))).GetValueOrDefault(); j++)
				{
					// Builds a per-index key prefix; index 2 gives Messages.qH + "2" +
					// Messages.bo. The sibling value under that prefix is read next, and
					// MapDisplayMode turns it into the field's label.
					string text6 = Messages.qH() + j + Messages.bo();
					string arg = (ReadValue(text6 + Messages.qh()) ?? Messages.aW());
					AddField(text6 + Messages.Qx(), MapDisplayMode(arg), Messages.Q(), null, true);
				}
				break;
			}
			case var _ when Resource == Messages.pa():
			{
				AddField(Messages.nx(), Messages.bE(), Messages.Qn(), null, true);
				// The choice list for this field is the range built by ReadStepRange for the same
				// key.
				AddField(Messages.qI(), Messages.qi(), Messages.qJ(), ReadStepRange(Messages.qI()), true);
				string[] array2 = ReadCapabilityChoices(Messages.qj());
				// This field is added only when the device reports at least one choice for it.
				if (array2.Length != 0)
				{
					AddField(Messages.qj(), Messages.qK(), Messages.qk(), array2, true);
				}
				AddField(Messages.PR(), Messages.qL(), Messages.ql(), null, true);
				break;
			}
			case var _ when Resource == Messages.Qa():
				AddField(Messages.nx(), Messages.qM(), Messages.Qn(), null, true);
				AddField(Messages.qm(), Messages.qi(), Messages.qJ(), null, true);
				break;
			// These fifteen resources share one builder. It starts from the preset key/label pairs
			// and adds keys the device reports under the Messages.PX element.
			case var _ when Resource == Messages.pv():
			case var _ when Resource == Messages.pY():
			case var _ when Resource == Messages.QB():
			case var _ when Resource == Messages.Qb():
			case var _ when Resource == Messages.QF():
			case var _ when Resource == Messages.Qf():
			case var _ when Resource == Messages.QG():
			case var _ when Resource == Messages.Qg():
			case var _ when Resource == Messages.QH():
			case var _ when Resource == Messages.Qh():
			case var _ when Resource == Messages.QI():
			case var _ when Resource == Messages.QD():
			case var _ when Resource == Messages.Qd():
			case var _ when Resource == Messages.QE():
			case var _ when Resource == Messages.Qe():
			{
				// Without a Messages.PX element these resources get no fields at all.
				if (FindElement(Messages.PX(), null) == null)
				{
					break;
				}
				// The presets are copied into a list so that the keys reported by the device can
				// be appended to them.
				List<(string, string)> list = Enumerable.ToList(GetPresetPairs(Resource));
				// Gathers every attribute value of every child of the Messages.PX element, with
				// duplicates removed.
				foreach (string item in Enumerable.Distinct(Enumerable.SelectMany(FindElement(Messages.PX(), null).Elements(), (XElement e2) => e2.Attributes().Select((XAttribute attr) => attr.Value))))
				{
					// A reported key is appended only if PairLookup has a label for it and no pair
					// in the list already uses it. With presets [(a, A)], reported keys a, b, c,
					// and a PairLookup holding a and b: a is skipped, b is added with its
					// looked-up label, and c is ignored.
					if (PairLookup.TryGetValue(item, out var value) && Enumerable.All(list, tuple => tuple.Item1 != item))
					{
						list.Add((item, value));
					}
				}
				foreach (var item3 in list)
				{
					string item2 = item3.Item1;
					string item4 = item3.Item2;
					// These fields are added directly as ConfigField objects rather than through
					// AddField. Each key is Messages.Pw plus the pair key, and the current value
					// is read from that same key.
					Fields.Add(new ConfigField(Messages.Pw() + item2, item4, ReadValue(Messages.Pw() + item2), Messages.Qn(), null, true));
				}
				break;
			}
			case var _ when Resource == Messages.Qi():
				AddField(Messages.nx(), Messages.qN(), Messages.Qn(), null, true);
				break;
			case var _ when Resource == Messages.hX():
			case var _ when Resource == Messages.hu():
			case var _ when Resource == Messages.hU():
			case var _ when Resource == Messages.hw():
				// The label is Messages.qn followed by the lower-cased Label of the spec that
				// RuleConverters.FindSpec finds for this resource.
				AddField(Messages.nx(), Messages.qn() + RuleConverters.FindSpec(Resource).Label.ToLowerInvariant(), Messages.Qn(), null, true);
				AddField(Messages.Pm(), Messages.qO(), Messages.qo(), null, true);
				AddField(Messages.qP(), Messages.qp(), Messages.Qn(), null, true);
				AddField(Messages.qQ(), Messages.qq(), Messages.Qn(), null, true);
				break;
			case var _ when Resource == Messages.QC():
				AddField(Messages.nx(), Messages.qR(), Messages.Qn(), null, true);
				AddField(Messages.qr(), Messages.qi(), Messages.qJ(), null, true);
				break;
			case var _ when Resource == Messages.DC():
				// The single field is added only when the Messages.qS element exists.
				if (FindElement(Messages.qS(), null) == null)
				{
					break;
				}
				AddField(Messages.qS(), Messages.qs(), Messages.Qn(), null, true);
				break;
			case var _ when Resource == Messages.pz():
				AddField(Messages.qT(), Messages.qt(), Messages.T(), null, true);
				AddField(Messages.qU(), Messages.qu(), Messages.T(), null, true);
				AddField(Messages.qV(), Messages.qv(), Messages.Q(), null, true);
				AddField(Messages.qW(), Messages.qw(), Messages.Qn(), null, true);
				AddField(Messages.qX(), Messages.qx(), Messages.Qn(), null, true);
				AddField(Messages.qY(), Messages.qy(), Messages.T(), null, true);
				break;
			case var _ when Resource == Messages.QA():
				AddField(Messages.qZ(), Messages.qz(), Messages.qJ(), null, true);
				AddField(Messages.RA(), Messages.Ra(), Messages.qJ(), null, true);
				AddField(Messages.RB(), Messages.Rb(), Messages.qJ(), null, true);
				AddField(Messages.RC(), Messages.Rc(), Messages.qJ(), null, true);
				break;
			case var _ when Resource == Messages.Qj():
			{
				// Picks a key prefix for the next three keys: Messages.aW when there is no
				// Messages.RD element, Messages.Rd when there is one.
				string text5 = ((FindElement(Messages.RD(), null) == null) ? Messages.aW() : Messages.Rd());
				// Blank or whitespace choices are filtered out after ReadChoicesOrDefault returns,
				// so they are dropped whether they came from the device or from the three
				// defaults.
				AddField(text5 + Messages.RE(), Messages.Re(), Messages.pp(), Enumerable.ToArray(Enumerable.Where(ReadChoicesOrDefault(text5 + Messages.RE(), new string[3] { Messages.ES(), Messages.RF(), Messages.Rf() }), (string v) => !string.IsNullOrWhiteSpace(v))), true);
				// The default choices are the strings "0" through "7", made from
				// Enumerable.Range(0, 8).
				AddField(text5 + Messages.RG(), Messages.Rg(), Messages.po(), ReadChoicesOrDefault(text5 + Messages.RG(), Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, 8), (int i) => i.ToString()))), true);
				AddField(text5 + Messages.RH(), Messages.Rh(), Messages.Qz(), null, true);
				// The label comes from ValueAliases under the Messages.Ri key rather than from
				// Messages directly.
				AddField(Messages.RI(), ValueAliases[Messages.Ri()], Messages.pQ(), ReadChoicesOrDefault(Messages.RI(), new string[3] { Messages.RJ(), Messages.Rj(), Messages.RK() }), true);
				string[] array3 = GetEnabledFlags();
				// The flag selector and its dependent fields appear only when more than one flag
				// is enabled. A single flag, an empty array or null adds none of them.
				if (array3 != null && array3.Length > 1)
				{
					AddField(Messages.Pr(), ValueAliases[Messages.Rk()], Messages.RL(), array3, true);
					// Each dependent field is added only when its flag is in the enabled set. The
					// values field also needs a non-empty list from GetAvailableValues.
					if (array3.Contains(Messages.Rl()))
					{
						string[] array4 = GetAvailableValues();
						if (array4 != null && array4.Length > 0)
						{
							AddField(Messages.Pu(), Messages.RM(), Messages.Rm(), array4, true);
						}
					}
					if (array3.Contains(Messages.RN()))
					{
						AddField(Messages.Rn(), Messages.RO(), Messages.qJ(), ReadStepRange(Messages.Rn()), true);
					}
					if (array3.Contains(Messages.Ro()))
					{
						AddField(Messages.RP(), Messages.Rp(), Messages.qJ(), ReadStepRange(Messages.RP()), true);
					}
				}
				// The default list holds just the current value, or Messages.RR when there is
				// none, so the current setting is always offered. The next line follows the same
				// pattern with Messages.Rs.
				AddField(Messages.RQ(), ValueAliases[Messages.Rq()], Messages.pP(), ReadChoicesOrDefault(Messages.RQ(), new string[1] { ReadValue(Messages.RQ()) ?? Messages.RR() }), true);
				AddField(Messages.Rr(), ValueAliases[Messages.RS()], Messages.pq(), ReadChoicesOrDefault(Messages.Rr(), new string[1] { ReadValue(Messages.Rr()) ?? Messages.Rs() }), true);
				break;
			}
			case var _ when Resource == Messages.pU():
				// The same two fields are built in the JSON switch for Messages.pU.
				AddField(Messages.Pt(), Messages.RT(), Messages.po(), GetSupportedModes(), true);
				AddField(Messages.PU(), Messages.Rt(), Messages.Qn(), null, true);
				break;
			case var _ when Resource == Messages.Px():
				AddField(Messages.nx(), Messages.RU(), Messages.Qn(), null, true);
				AddField(Messages.PN(), Messages.Ru(), Messages.RV(), null, true);
				break;
			case var _ when Resource == Messages.Qc():
				// Unlike the shared preset builder above, this case adds exactly the fixed
				// PrimaryPairs and merges no keys reported by the device. It still requires the
				// Messages.PX element to exist.
				if (FindElement(Messages.PX(), null) == null)
				{
					break;
				}
				foreach ((string, string) pair in PrimaryPairs)
				{
					string key = pair.Item1;
					string label = pair.Item2;
					Fields.Add(new ConfigField(Messages.Pw() + key, label, ReadValue(Messages.Pw() + key), Messages.Qn(), null, true));
				}
				break;
			case var _ when Resource == Messages.pu():
				// All eight fields depend on the Messages.Rv element being present.
				if (FindElement(Messages.Rv(), null) == null)
				{
					break;
				}
				AddField(Messages.RW(), Messages.Rw(), Messages.Qn(), null, true);
				AddField(Messages.RX(), Messages.Rx(), Messages.po(), ReadChoicesOrDefault(Messages.RX(), new string[5] { Messages.RY(), Messages.Ry(), Messages.RZ(), Messages.Rz(), Messages.rA() }), true);
				AddField(Messages.ra(), Messages.rB(), Messages.T(), null, true);
				AddField(Messages.rb(), Messages.rC(), Messages.qc(), null, true);
				AddField(Messages.rc(), Messages.rD(), Messages.Q(), null, true);
				AddField(Messages.rd(), Messages.rE(), Messages.T(), null, true);
				AddField(Messages.re(), Messages.qy(), Messages.T(), null, true);
				AddField(Messages.rF(), Messages.rf(), Messages.oZ(), null, true);
				break;
			case var _ when Resource == Messages.bn():
			{
				// Every descendant with a child named Messages.rH becomes one DiskInfo. An element
				// named Messages.rG is treated as an array: its name gets the Messages.rg prefix,
				// its fifth argument is the fixed Messages.rJ, and its last argument is
				// Messages.aW instead of the Messages.G text.
				foreach (XElement element in xmlRoot.Descendants().Where(e => e.Elements().Any(child => child.Name.LocalName == Messages.rH())))
				{
					// The holder is passed by ref, so every ReadElementText and ReadElementDouble
					// call for this disk reads from the same element.
					ItemHolder holder;
					holder.Element = element;
					bool isArray = holder.Element.Name.LocalName == Messages.rG();
					Disks.Add(new DiskInfo((isArray ? Messages.rg() : Messages.aW()) + ReadElementText(Messages.G(), ref holder), ReadElementDouble(Messages.rH(), ref holder), ReadElementDouble(Messages.rh(), ref holder), ReadElementText(Messages.rI(), ref holder), isArray ? Messages.rJ() : ReadElementText(Messages.ri(), ref holder), ReadElementText(Messages.rj(), ref holder), isArray ? Messages.aW() : ReadElementText(Messages.G(), ref holder)));
				}
				// AddDiskFields runs after the loop, so it sees every disk collected here.
				AddDiskFields();
				break;
			}
			case var _ when Resource == Messages.QJ():
				AddField(Messages.nx(), Messages.rK(), Messages.Qn(), null, true);
				break;
			case var _ when Resource == Messages.pW():
				AddField(Messages.rk(), Messages.rL(), Messages.Qn(), null, true);
				AddField(Messages.rl(), Messages.rM(), Messages.Qz(), null, true);
				break;
			case var _ when Resource == Messages.bb():
				AddField(Messages.rm(), Messages.rN(), Messages.Qn(), null, true);
				AddField(Messages.PQ(), Messages.rn(), Messages.rO(), null, true);
				AddField(Messages.Pq(), Messages.ro(), Messages.Qz(), null, true);
				break;
			}
			// The XML branch returns here, so the JSON switch below never runs for XML configs.
			return;
		}
		// The JSON path. Several resources share names with the XML cases above but build
		// different keys, such as Messages.OM, or read from jsonRoot.
		switch (Resource)
		{
		case var _ when Resource == Messages.pT():
			AddField(Messages.rS(), Messages.Qk(), Messages.T(), null, true);
			break;
		case var _ when Resource == Messages.pV():
			AddField(Messages.rs(), Messages.QM(), Messages.T(), null, true);
			break;
		case var _ when Resource == Messages.pw():
			AddField(Messages.rT(), Messages.QN(), Messages.Qn(), null, true);
			AddField(Messages.rt(), Messages.Qo(), Messages.Qn(), null, true);
			AddField(Messages.PP(), Messages.QP(), Messages.Qp(), null, true);
			break;
		case var _ when Resource == Messages.pt():
			AddField(Messages.Ps(), Messages.Qq(), Messages.QR(), TimeFormats.TimeFormatKinds, true);
			AddField(Messages.PT(), Messages.QS(), Messages.Qs(), TimeFormats.MeridiemSuffixes, true);
			break;
		case var _ when Resource == Messages.pX():
			AddField(Messages.OM(), Messages.rU(), Messages.Qn(), null, true);
			AddField(Messages.ru(), Messages.Qw(), Messages.T(), null, true);
			AddField(Messages.rV(), Messages.QY(), Messages.Q(), null, true);
			AddField(Messages.rv(), Messages.QZ(), Messages.Qz(), null, true);
			// The choices are index strings from "0" up to CompassPoints.Length - 1. For example,
			// eight compass points give "0" through "7".
			AddField(Messages.rW(), Messages.Qu(), Messages.rw(), Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, Localizer.CompassPoints.Length), (int i) => i.ToString())), true);
			break;
		case var _ when Resource == Messages.py():
		{
			// The key prefix comes from Messages.rX, or from Messages.rx when that is null or
			// empty. If both are empty the case adds nothing.
			string text2 = ReadValue(Messages.rX());
			if (string.IsNullOrEmpty(text2))
			{
				text2 = ReadValue(Messages.rx());
			}
			if (string.IsNullOrEmpty(text2))
			{
				break;
			}
			// All six keys share the text2 prefix. The first field has a fixed two-item choice
			// list.
			AddField(text2 + Messages.rY(), Messages.qa(), Messages.qB(), new string[2]
			{
				Messages.cJ(), Messages.ck()
			}, true);
			AddField(text2 + Messages.ry(), Messages.qC(), Messages.qc(), null, true);
			AddField(text2 + Messages.rZ(), Messages.qd(), Messages.qc(), null, true);
			AddField(text2 + Messages.rz(), Messages.qe(), Messages.qc(), null, true);
			AddField(text2 + Messages.SA(), Messages.qf(), Messages.qc(), null, true);
			AddField(text2 + Messages.Sa(), Messages.qg(), Messages.qc(), null, true);
			break;
		}
		case var _ when Resource == Messages.pZ():
			AddField(Messages.SB(), Messages.Sb(), Messages.Q(), null, true);
			AddField(Messages.SC(), Messages.Sc(), Messages.Q(), null, true);
			break;
		case var _ when Resource == Messages.rP():
		case var _ when Resource == Messages.rp():
		case var _ when Resource == Messages.FV():
			// All three resources use their own name in upper case as the label. The second label
			// is prefixed with Messages.qn.
			AddField(Messages.rV(), Resource.ToUpperInvariant(), Messages.Q(), null, true);
			AddField(Messages.OM(), Messages.qn() + Resource.ToUpperInvariant(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.pa():
			AddField(Messages.OM(), Messages.bE(), Messages.Qn(), null, true);
			AddField(Messages.SD(), Messages.Sd(), Messages.po(), new string[6] { Messages.SE(), Messages.Se(), Messages.SF(), Messages.Sf(), Messages.SG(), Messages.Sg() }, true);
			AddField(Messages.SH(), Messages.Sh(), Messages.qJ(), null, true);
			AddField(Messages.SI(), Messages.Si(), Messages.qJ(), null, true);
			AddField(Messages.SJ(), Messages.qi(), Messages.Qz(), null, true);
			AddField(Messages.PR(), Messages.qL(), Messages.ql(), null, true);
			{
				// Walks the JSON nodes Messages.pb + 1, + 2 and so on while each one is an object,
				// and stops at the first gap. The labels use i + 1, so if pb1 and pb2 exist and
				// pb3 does not, there are two passes with labels ending in "2" and "3".
				for (int i = 1; FindJsonNode(Messages.pb() + i) is JsonObject; i++)
				{
					string fieldName = Messages.pb() + i + Messages.Sj();
					AddField(fieldName, Messages.SK() + (i + 1), Messages.qJ(), null, true);
					string fieldName2 = Messages.pb() + i + Messages.Sk();
					AddField(fieldName2, Messages.SL() + (i + 1), Messages.qJ(), null, true);
					string fieldName3 = Messages.pB() + i;
					AddField(fieldName3, Messages.Sl() + (i + 1), Messages.ql(), null, true);
				}
				break;
			}
		case var _ when Resource == Messages.pf():
			// The case adds nothing unless Messages.pG is an object or the Messages.SJ node
			// exists.
			if (!(FindJsonNode(Messages.pG()) is JsonObject) && FindJsonNode(Messages.SJ()) == null)
			{
				break;
			}
			AddField(Messages.OM(), Messages.SM(), Messages.Qn(), null, true);
			{
			JsonNode jsonNode2 = FindJsonNode(Messages.SJ());
			if (jsonNode2 != null)
			{
				// If the current value is not in SupportedKeys, it is appended to the choices so
				// the current setting stays selectable. For example, the value "x" with keys [a,
				// b] gives [a, b, x].
				AddField(Messages.SJ(), Messages.Sm(), Messages.SN(), SupportedKeys.Contains(jsonNode2.ToString()) ? SupportedKeys : Enumerable.ToArray(SupportedKeys.Concat(new string[1] { jsonNode2.ToString() })), true);
			}
			// The choices are the property names of the Messages.pG object. The field is added
			// only when that object has at least one property.
			if (FindJsonNode(Messages.pG()) is JsonObject jsonObject && jsonObject.Count > 0)
			{
				AddField(Messages.Po(), Messages.qK(), Messages.qk(), Enumerable.ToArray(Enumerable.Select(jsonObject, (KeyValuePair<string, JsonNode> k) => k.Key)), true);
			}
			// This field appears only when the Messages.pg node is a JSON array.
			if (FindJsonNode(Messages.pg()) is JsonArray)
			{
				AddField(Messages.Pn(), Messages.Sn(), Messages.qo(), null, true);
			}
			break;
			}
		case var _ when Resource == Messages.Qa():
			AddField(Messages.OM(), Messages.qM(), Messages.Qn(), null, true);
			AddField(Messages.SD(), Messages.SO(), Messages.po(), new string[6] { Messages.SE(), Messages.Se(), Messages.SF(), Messages.Sf(), Messages.SG(), Messages.Sg() }, true);
			ApplyDefaults();
			break;
		case var _ when Resource == Messages.rQ():
			AddField(Messages.OM(), Messages.So(), Messages.Qn(), null, true);
			AddField(Messages.SP(), Messages.Sp(), Messages.Qn(), null, true);
			AddField(Messages.SQ(), Messages.qi(), Messages.qJ(), null, true);
			AddField(Messages.Sq(), Messages.SR(), Messages.Qn(), null, true);
			AddField(Messages.Sr(), Messages.SS(), Messages.qJ(), null, true);
			ApplyDefaults();
			break;
		case var _ when Resource == Messages.Qb():
			AddField(Messages.OM(), Messages.Ss(), Messages.Qn(), null, true);
			AddField(Messages.ST(), Messages.St(), Messages.Qn(), null, true);
			AddField(Messages.SU(), Messages.Su(), Messages.Qn(), null, true);
			AddField(Messages.SV(), Messages.Sv(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.pv():
		case var _ when Resource == Messages.QG():
		case var _ when Resource == Messages.pY():
		case var _ when Resource == Messages.Qh():
		case var _ when Resource == Messages.QI():
			AddField(Messages.OM(), Messages.Ss(), Messages.Qn(), null, true);
			ApplyDefaults();
			break;
		case var _ when Resource == Messages.Qi():
			AddField(Messages.OM(), Messages.qN(), Messages.Qn(), null, true);
			ApplyDefaults();
			break;
		// This resource adds no field of its own and only calls ApplyDefaults.
		case var _ when Resource == Messages.QB():
			ApplyDefaults();
			break;
		case var _ when Resource == Messages.QJ():
			AddField(Messages.nx(), Messages.rK(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.Qg():
			AddField(Messages.OM(), Messages.Ss(), Messages.Qn(), null, true);
			AddField(Messages.SW(), Messages.Sw(), Messages.Qz(), null, true);
			ApplyDefaults();
			break;
		case var _ when Resource == Messages.DC():
			AddField(Messages.SX(), Messages.qs(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.Qc():
			AddField(Messages.Sx(), Messages.bg(), Messages.Qn(), null, true);
			AddField(Messages.SY(), Messages.Sy(), Messages.Qz(), null, true);
			AddField(Messages.SZ(), Messages.Sz(), Messages.Qn(), null, true);
			AddField(Messages.sA(), Messages.sa(), Messages.Qn(), null, true);
			AddField(Messages.SU(), Messages.Su(), Messages.Qn(), null, true);
			AddField(Messages.SV(), Messages.Sv(), Messages.Qn(), null, true);
			AddField(Messages.ST(), Messages.St(), Messages.Qn(), null, true);
			AddField(Messages.sB(), Messages.sb(), Messages.Qn(), null, true);
			AddField(Messages.sC(), Messages.sc(), Messages.Qz(), null, true);
			break;
		case var _ when Resource == Messages.QA():
		{
			// The table must be a non-empty JSON array, otherwise no fields are added.
			if (DahuaTable is JsonArray jsonArray2 && jsonArray2.Count > 0)
			{
				// Finds the index of the first element that is an object containing the
				// Messages.Qt key. FirstOrDefault returns 0 when none match, which looks the same
				// as a match at index 0. For example, [{x}, {Qt: ...}] gives 1.
				int num = Enumerable.Range(0, jsonArray2.Count).FirstOrDefault(i => (jsonArray2[i] as JsonObject)?.ContainsKey(Messages.Qt()) == true);
				// The value shown depends on num: 0 gives Messages.Qt, 1 gives Messages.sD, 2
				// gives Messages.sd, and any higher index gives num + 1 as invariant text, so 4
				// gives "5".
				Fields.Add(new ConfigField(Messages.sE(), Messages.se(), (num == 0) ? Messages.Qt() : ((num == 1) ? Messages.sD() : ((num == 2) ? Messages.sd() : (num + 1).ToString(CultureInfo.InvariantCulture))), Messages.T()));
				// The following keys are prefixed with that index, so num = 1 gives "1" +
				// Messages.sF.
				string fieldName16 = num + Messages.sF();
				AddField(fieldName16, Messages.qz(), Messages.qJ(), null, true);
				string fieldName17 = num + Messages.sf();
				AddField(fieldName17, Messages.Ra(), Messages.qJ(), null, true);
				string fieldName18 = num + Messages.sG();
				AddField(fieldName18, Messages.Rb(), Messages.qJ(), null, true);
				string fieldName19 = num + Messages.sg();
				AddField(fieldName19, Messages.Rc(), Messages.qJ(), null, true);
				string fieldName20 = num + Messages.sH();
				AddField(fieldName20, Messages.sh(), Messages.qJ(), null, true);
			}
			break;
		}
		case var _ when Resource == Messages.Qj():
			AddField(Messages.sI(), Messages.Re(), Messages.si(), new string[3] { Messages.C(), Messages.SE(), Messages.Se() }, true);
			AddField(Messages.sJ(), Messages.Rg(), Messages.po(), new string[3] { Messages.SE(), Messages.Se(), Messages.SF() }, true);
			AddField(Messages.sj(), Messages.Rh(), Messages.Qz(), null, true);
			break;
		case var _ when Resource == Messages.pU():
			AddField(Messages.Pt(), Messages.RT(), Messages.po(), GetSupportedModes(), true);
			AddField(Messages.PU(), Messages.Rt(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.Ri():
			AddField(Messages.sK(), Messages.sk(), Messages.sL(), new string[3] { Messages.sl(), Messages.sM(), Messages.sm() }, true);
			break;
		case var _ when Resource == Messages.Rk():
			AddField(Messages.sN(), Messages.sn(), Messages.sO(), GetExtraOptions(), true);
			if (FindJsonNode(Messages.so()) != null)
			{
				AddField(Messages.Pu(), Messages.RM(), Messages.sP(), GetAllOptions(), true);
			}
			AddField(Messages.sp(), Messages.RO(), Messages.qJ(), null, true);
			AddField(Messages.sQ(), Messages.Rp(), Messages.qJ(), null, true);
			break;
		case var _ when Resource == Messages.Rq():
			AddField(Messages.sN(), Messages.sq(), Messages.sR(), new string[7] { Messages.sM(), Messages.sr(), Messages.sS(), Messages.ss(), Messages.sm(), Messages.sT(), Messages.st() }, true);
			break;
		case var _ when Resource == Messages.RS():
		{
			string current = ReadValue(Messages.sN());
			bool flag = current == Messages.sU() || current == Messages.su();
			AddField(Messages.sN(), Messages.sV(), Messages.sv(), flag ? new string[4]
			{
				Messages.sM(),
				Messages.sm(),
				Messages.sl(),
				ReadValue(Messages.sN())
			} : new string[3]
			{
				Messages.sM(),
				Messages.sm(),
				Messages.sl()
			}, true);
			break;
		}
		case var _ when Resource == Messages.Px():
			AddField(Messages.PN(), Messages.Ru(), Messages.sW(), null, true);
			break;
		case var _ when Resource == Messages.hu():
		case var _ when Resource == Messages.hU():
			AddField(Messages.Pm(), Messages.qO(), Messages.qo(), null, true);
			// Messages.hu also gets two extra fields, and both share the label Messages.sX.
			if (Resource == Messages.hu())
			{
				AddField(Messages.sw(), Messages.sX(), Messages.Qn(), null, true);
				AddField(Messages.sx(), Messages.sX(), Messages.Qn(), null, true);
			}
			break;
		case var _ when Resource == Messages.QC():
			AddField(Messages.sY(), Messages.qR(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.Qd():
		case var _ when Resource == Messages.QE():
		case var _ when Resource == Messages.Qf():
		{
			// Messages.Qf uses the fixed Messages.sy. The other two cut the last eight characters
			// off Resource and take the spec type from RuleConverters.FindSpec. Substring throws
			// ArgumentOutOfRangeException if Resource is shorter than eight characters.
			string text = ((Resource == Messages.Qf()) ? Messages.sy() : RuleConverters.FindSpec(Resource.Substring(0, Resource.Length - 8)).DahuaType);
			foreach ((string, string, string) entry in TripleDefaults)
			{
				// One field per TripleDefaults entry. The key is Messages.pl + text + Messages.fK
				// + Item1, and the label and kind come from the tuple.
				AddField(Messages.pl() + text + Messages.fK() + entry.Item1, entry.Item2, entry.Item3, null, true);
			}
			break;
		}
		case var _ when Resource == Messages.pu():
		{
			JsonArray jsonArray3 = DahuaTable as JsonArray;
			if (jsonArray3 != null && jsonArray3.Count > 0)
			{
				// Builds one display name per table entry using BuildIndexedKey.
				string[] array7 = Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, jsonArray3.Count), new Func<int, string>(BuildIndexedKey)));
				// Every name that occurs more than once gets a space and its 1-based position
				// appended, the first copy included. For example, [A, A, B] becomes [A 1, A 2, B].
				array7 = Enumerable.ToArray(Enumerable.Select(array7, (string s, int i) => Enumerable.Count(array7, n => n == s) > 1 ? s + " " + (i + 1).ToString(CultureInfo.InvariantCulture) : s));
				// Takes the index of the first entry IsEnabledForIndex accepts. If none is
				// accepted, FirstOrDefault returns 0 and the first entry is selected.
				int index = Enumerable.FirstOrDefault(Enumerable.Range(0, jsonArray3.Count), new Func<int, bool>(IsEnabledForIndex));
				// A selector whose value is the chosen entry's name and whose choices are all the
				// names.
				Fields.Add(new ConfigField(Messages.sZ(), Messages.Rx(), array7[index], Messages.sz(), array7, true));
				// Each entry's fields get keys prefixed with its index and carry the entry's name
				// as the last argument. The Messages.TB and Messages.Tb keys share the label
				// Messages.rE.
				for (int i = 0; i < jsonArray3.Count; i++)
				{
					string fieldName22 = i + Messages.TA();
					AddField(fieldName22, Messages.Rw(), Messages.Qn(), null, true, array7[i]);
					string fieldName23 = i + Messages.Ta();
					AddField(fieldName23, Messages.rB(), Messages.T(), null, true, array7[i]);
					string fieldName24 = i + Messages.TB();
					AddField(fieldName24, Messages.rE(), Messages.T(), null, true, array7[i]);
					string fieldName25 = i + Messages.Tb();
					AddField(fieldName25, Messages.rE(), Messages.T(), null, true, array7[i]);
					string fieldName26 = i + Messages.TC();
					AddField(fieldName26, Messages.qy(), Messages.T(), null, true, array7[i]);
					string fieldName27 = i + Messages.Tc();
					AddField(fieldName27, Messages.rf(), Messages.oZ(), null, true, array7[i]);
				}
			}
			break;
		}
		case var _ when Resource == Messages.pz():
			AddField(Messages.OM(), Messages.Sv(), Messages.Qn(), null, true);
			AddField(Messages.ru(), Messages.qu(), Messages.T(), null, true);
			AddField(Messages.rV(), Messages.qv(), Messages.Q(), null, true);
			AddField(Messages.PV(), Messages.TD(), Messages.Td(), new string[3] { Messages.pj(), Messages.pJ(), Messages.pK() }, true);
			AddField(Messages.TE(), Messages.qy(), Messages.T(), null, true);
			AddField(Messages.Te(), Messages.rf(), Messages.oZ(), null, true);
			AddField(Messages.TF(), Messages.qt(), Messages.T(), null, true);
			AddField(Messages.PS(), Messages.Tf(), Messages.T(), null, true);
			AddField(Messages.TG(), Messages.Tg(), Messages.T(), null, true);
			AddField(Messages.TH(), Messages.Th(), Messages.Qn(), null, true);
			break;
		case var _ when Resource == Messages.rR():
			AddField(Messages.TI(), Messages.Ti(), Messages.Qn(), null, true);
			AddField(Messages.TJ(), Messages.Qt(), Messages.Tj(), new string[9] { Messages.TK(), Messages.C(), Messages.SE(), Messages.Se(), Messages.SF(), Messages.Sf(), Messages.SG(), Messages.Sg(), Messages.Tk() }, true);
			AddField(Messages.Pv(), Messages.TL(), Messages.Tl(), null, true);
			break;
		case var _ when Resource == Messages.bb():
			AddField(Messages.PQ(), Messages.rn(), Messages.TM(), null, true);
			AddField(Messages.Tm(), Messages.TN(), Messages.Qz(), null, true);
			break;
		case var _ when Resource == Messages.bn():
		{
			// Without a Messages.bn array in jsonRoot, Disks is left unchanged, but AddDiskFields
			// still runs afterwards.
			if (jsonRoot?[Messages.bn()] is JsonArray jsonArray5)
			{
				// num2 is the slot count, or 0 when Messages.Tn is missing. value2 is read from
				// Messages.TO, or -1 when that is missing.
				int num2 = ((jsonRoot[Messages.Tn()] != null) ? ((int)jsonRoot[Messages.Tn()]) : 0);
				int value2 = ((jsonRoot[Messages.TO()] != null) ? ((int)jsonRoot[Messages.TO()]) : (-1));
				// Drops non-object entries and sorts the disks by their Messages.tc number, with a
				// missing number counted as 0.
				JsonObject[] array8 = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Where(Enumerable.OfType<JsonObject>(jsonArray5), (JsonObject d) => d != null), (JsonObject d) => (int?)d[Messages.tc()] ?? 0));
				// Slot numbers 1 up to value2, capped at 32. The array is empty when value2 is
				// zero or less. For example, value2 = 4 gives [1, 2, 3, 4] and value2 = 40 gives 1
				// through 32.
				int[] array9 = ((value2 > 0) ? Enumerable.ToArray(Enumerable.Where(Enumerable.Range(1, 32), (int l) => l <= value2)) : (Array.Empty<int>()));
				List<(int, DiskInfo)> list2 = new List<(int, DiskInfo)>();
				for (int i = 0; i < array8.Length; i++)
				{
					JsonObject diskObject = array8[i];
					// The i-th disk takes array9[i] when it exists, otherwise the smallest number
					// from 1 to 64 that is not yet used. With value2 = 2 and three disks, the
					// slots are 1, 2 and then 3. First throws if all 64 numbers are taken.
					int slotNumber = ((i < array9.Length) ? array9[i] : Enumerable.First(Enumerable.Range(1, 64), (int s) => !list2.Any(x => x.Item1 == s)));
					string label = slotNumber.ToString(CultureInfo.InvariantCulture);
					JsonNode jsonNode3 = diskObject[Messages.To()];
					double size = ((jsonNode3 == null) ? 0.0 : ((double)jsonNode3));
					JsonNode jsonNode4 = diskObject[Messages.TP()];
					list2.Add((slotNumber, new DiskInfo(label, size, (jsonNode4 == null) ? 0.0 : ((double)jsonNode4), diskObject[Messages.rI()]?.ToString() ?? Messages.aW(), Messages.aW(), diskObject[Messages.Tp()]?.ToString() ?? Messages.aW(), diskObject[Messages.Qz()]?.ToString() ?? Messages.aW())));
				}
				// Fills every unused slot from 1 to num2 with a zero-size placeholder marked
				// Messages.TQ. With num2 = 4 and slots 1 and 2 used, slots 3 and 4 are added.
				for (int j = 1; j <= num2; j++)
				{
					if (Enumerable.All(list2, t => t.Item1 != j))
					{
						list2.Add((j, new DiskInfo(j.ToString(CultureInfo.InvariantCulture), 0.0, 0.0, Messages.TQ(), Messages.aW(), Messages.aW(), Messages.aW())));
					}
				}
				// Disks receives the entries in slot-number order.
				Disks.AddRange(Enumerable.Select(Enumerable.OrderBy(list2, x => x.Item1), x => x.Item2));
				// Objects that contain the Messages.Tn key are then added again as separate
				// entries. Their name comes from Messages.Qz and their type is Messages.Tq, and
				// they follow all the slot entries.
				JsonObject[] array10 = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<JsonObject>(jsonArray5), (JsonObject d) => d != null && d.ContainsKey(Messages.Tn())));
				foreach (JsonObject item5 in array10)
				{
					string name = item5[Messages.Qz()]?.ToString();
					if (name == null)
					{
						name = Messages.aW();
					}
					JsonNode jsonNode6 = item5[Messages.To()];
					double size = ((jsonNode6 == null) ? 0.0 : ((double)jsonNode6));
					JsonNode jsonNode7 = item5[Messages.TP()];
					Disks.Add(new DiskInfo(name, size, (jsonNode7 == null) ? 0.0 : ((double)jsonNode7), item5[Messages.rI()]?.ToString() ?? Messages.aW(), Messages.Tq(), item5[Messages.Tp()]?.ToString() ?? Messages.aW(), Messages.aW()));
				}
			}
			// Runs after both passes, so the field list reflects every disk added above.
			AddDiskFields();
			break;
		}
		case var _ when Resource == Messages.pW():
			AddField(Messages.TR(), Messages.rL(), Messages.Qn(), null, true);
			AddField(Messages.Tr(), Messages.rM(), Messages.Qz(), null, true);
			break;
		case var _ when Resource == Messages.rq():
			AddField(Messages.TS(), Messages.ro(), Messages.Qz(), null, true);
			break;
		case var _ when Resource == Messages.rr():
			AddField(Messages.Ts(), Messages.TT(), Messages.rr(), new string[3] { Messages.C(), Messages.SE(), Messages.Se() }, true);
			break;
		case var _ when Resource == Messages.rG():
		{
			if (DahuaTable is JsonArray jsonArray4 && jsonArray4.Count > 0)
			{
				// Uses the same naming scheme as the Messages.pu case: ResolveStreamMode names
				// each entry, duplicate names get a position suffix, and IsActiveForIndex picks
				// the entry that is selected at first, defaulting to index 0.
				string[] array11 = Enumerable.ToArray(Enumerable.Select(Enumerable.Range(0, jsonArray4.Count), new Func<int, string>(ResolveStreamMode)));
				array11 = Enumerable.ToArray(Enumerable.Select(array11, (string s, int i) => Enumerable.Count(array11, n => n == s) > 1 ? s + " " + (i + 1).ToString(CultureInfo.InvariantCulture) : s));
				int index2 = Enumerable.FirstOrDefault(Enumerable.Range(0, jsonArray4.Count), new Func<int, bool>(IsActiveForIndex));
				Fields.Add(new ConfigField(Messages.Tt(), Messages.TU(), array11[index2], Messages.sz(), array11, true));
				// One group of six fields per table entry. Each key is prefixed with the entry's
				// index and each field carries that entry's display name.
				for (int i = 0; i < jsonArray4.Count; i++)
				{
					string fieldName28 = i + Messages.TA();
					AddField(fieldName28, Messages.Tu(), Messages.Qn(), null, true, array11[i]);
					string fieldName29 = i + Messages.Ta();
					AddField(fieldName29, Messages.bh(), Messages.T(), null, true, array11[i]);
					string fieldName30 = i + Messages.TV();
					AddField(fieldName30, Messages.Tv(), Messages.Q(), null, true, array11[i]);
					string fieldName31 = i + Messages.TC();
					AddField(fieldName31, Messages.qy(), Messages.T(), null, true, array11[i]);
					string fieldName32 = i + Messages.Tc();
					AddField(fieldName32, Messages.rf(), Messages.oZ(), null, true, array11[i]);
					string fieldName33 = i + Messages.TW();
					AddField(fieldName33, Messages.Tw(), Messages.T(), null, true, array11[i]);
				}
			}
			break;
		}
		}
	}
}
