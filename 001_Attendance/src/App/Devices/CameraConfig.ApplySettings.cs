/*
 * Validates a batch of key/value overrides against the ConfigField entries in Fields and writes
 * them into the loaded configuration tree: the XML under xmlRoot, or the JSON under jsonRoot and
 * DahuaTable, with ONVIF configs taking their own path for some keys. Keys with special formats go
 * to RuleConverters, RegionCodec, MotionMaskCodec or ScheduleCodec, and the rest pass through
 * ValidateValue before generic setters. After the loop, resource-specific fix-ups and cross-checks
 * run and the whole tree is serialized. An exception partway through does not undo overrides
 * already written. GetXmlRange and GetOnvifRange supply limits, with fixed defaults when
 * capabilitiesXml lacks them.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using CamDiscovery;
using DeviceDiscovery;
using Devices;
using Display;

namespace App.Devices;

public sealed partial class CameraConfig
{
	/// <summary>
	/// Ghi các điều chỉnh vào bản config (giữ nguyên các giá trị khác) và trả về chuỗi để Set lên thiết bị: chuỗi JSON, hoặc chuỗi XML nếu khởi tạo từ XML.
	/// </summary>
	private string ApplySettings(IReadOnlyDictionary<string, string> overrides)
	{
		// Overrides are handled in dictionary order. An unknown key throws the uT() error, and a
		// key matching two fields makes SingleOrDefault throw.
		foreach (KeyValuePair<string, string> item in overrides)
		{
			string key = item.Key;
			string text = item.Value;
			ConfigField l = Fields.SingleOrDefault((ConfigField x) => x.Key == key) ?? throw new ArgumentException(Resources.Messages.uT());
			// Fields of kind sz() are skipped before the writable check, so they never fail.
			if (l.Kind == Resources.Messages.sz())
			{
				continue;
			}
			if (!l.Writable)
			{
				throw new InvalidOperationException(Resources.Messages.ut() + l.Label);
			}
			// GetChoices receives the whole override map, so the allowed values may depend on
			// other overrides in the same call.
			string[] array = GetChoices(key, overrides);
			// The single-choice check applies only to fields with Choices whose kind is neither
			// uU() nor qk(). A null choice list rejects every value.
			if (l.Choices != null && !(l.Kind == Resources.Messages.uU()) && !(l.Kind == Resources.Messages.qk()) && (array == null || !array.Contains(text)))
			{
				throw new ArgumentException(Resources.Messages.uu() + l.Label);
			}
			// Kind qk() holds a comma-separated multi-selection. Each non-empty part is checked
			// against the static l.Choices, so "a,,b" checks only "a" and "b".
			if (l.Kind == Resources.Messages.qk() && text.Split(',', StringSplitOptions.RemoveEmptyEntries).Any((string x) => !l.Choices.Contains(x)))
			{
				throw new ArgumentException(Resources.Messages.uu() + l.Label);
			}
			string obj = l.Kind;
			bool flag;
			if (!(obj == Resources.Messages.Qz()) && !(obj == Resources.Messages.Q()))
			{
				flag = obj == Resources.Messages.qJ();
			}
			else
			{
				flag = true;
			}
			// The three numeric kinds must parse as non-negative integers. Q() must also lie in
			// 1–65535, and qJ() without Choices must be at most 100, so "0" fails for Q() and
			// "150" fails for a free qJ().
			if (flag && (!int.TryParse(text, out var result) || result < 0 || (l.Kind == Resources.Messages.Q() && (result < 1 || result > 65535)) || (l.Kind == Resources.Messages.qJ() && l.Choices == null && result > 100)))
			{
				throw new ArgumentException(l.Label + Resources.Messages.uV());
			}
			// Only IPv4 addresses pass; a valid IPv6 address is still rejected.
			if (l.Kind == Resources.Messages.qc() && (!IPAddress.TryParse(text, out var address) || address.AddressFamily != AddressFamily.InterNetwork))
			{
				throw new ArgumentException(l.Label + Resources.Messages.uV());
			}
			// The two time kinds use separate exact formats, parsed with the invariant culture.
			if (l.Kind == Resources.Messages.pt() && !TimeSpan.TryParseExact(text, Resources.Messages.uv(), CultureInfo.InvariantCulture, out var _))
			{
				throw new ArgumentException(l.Label + Resources.Messages.uV());
			}
			if (l.Kind == Resources.Messages.Tl() && !TimeSpan.TryParseExact(text, Resources.Messages.uW(), CultureInfo.InvariantCulture, out var _))
			{
				throw new ArgumentException(l.Label + Resources.Messages.uw());
			}
			if (key.StartsWith(Resources.Messages.Pw(), StringComparison.Ordinal))
			{
				// The key text after its first eight characters names the channel, and the channel
				// is enabled only when the value equals ck().
				SetChannelEnabled(key.Substring(8), text == Resources.Messages.ck());
				continue;
			}
			if (key == Resources.Messages.Po() && FindJsonNode(Resources.Messages.pG()) is JsonObject jsonObject)
			{
				// Every key already in the JSON object becomes true if it is listed in the value
				// and false otherwise; listed names that are absent are not added.
				HashSet<string> hashSet = SplitToSet(text);
				// The keys are copied first because the loop assigns into the same object.
				string[] array2 = jsonObject.Select((KeyValuePair<string, JsonNode> v) => v.Key).ToArray();
				foreach (string item2 in array2)
				{
					jsonObject[item2] = hashSet.Contains(item2);
				}
				continue;
			}
			if (key == Resources.Messages.Pn() && DahuaTable is JsonObject parent)
			{
				// Rules with no points are dropped, and the index counts only the kept rules. The
				// kept rule at index num2 reuses the name found at that position in the old array,
				// or gets uX() plus num2 + 1, so the third kept rule becomes uX() + 3.
				ConstraintSet config = RuleConverters.DeserializeRules(text);
				RuleConverters.ValidateRules(config);
				JsonArray jsonArray = parent[Resources.Messages.pg()] as JsonArray;
				JsonArray jsonArray2 = new JsonArray();
				foreach (var (rule, num2) in config.Rules.Where(x => x.Points.Count > 0).Select((x, num) => (x, num)))
				{
					jsonArray2.Add(new JsonObject
					{
						[Resources.Messages.rs()] = (string.IsNullOrEmpty((jsonArray?.ElementAtOrDefault(num2) as JsonObject)?[Resources.Messages.rs()]?.ToString()) ? (Resources.Messages.uX() + (num2 + 1)) : jsonArray.ElementAtOrDefault(num2)[Resources.Messages.rs()].ToString()),
						[Resources.Messages.pF()] = new JsonArray(rule.Points.Select(p =>
						{
							var (x, y) = p;
							return (JsonNode)new JsonArray(x, y);
						}).ToArray())
					});
				}
				parent[Resources.Messages.pg()] = jsonArray2;
				continue;
			}
			if (key == Resources.Messages.Pm())
			{
				// When FindSpec returns null, nothing continues here and the key falls through to
				// the later branches.
				var m = RuleConverters.FindSpec(Resource);
				if (m != null)
				{
					ConstraintSet m2 = RuleConverters.DeserializeRules(text);
					RuleConverters.ValidateRules(m2);
					if (IsXml)
					{
						RuleConverters.WriteXmlRules(m, xmlRoot, m2);
						continue;
					}
					// JSON rules are numbered from GetStartIndex, and AttachArray places the
					// returned array.
					AttachArray(RuleConverters.WriteJsonRules(m, DahuaTable, m2, GetStartIndex()));
					continue;
				}
			}
			// In XML configs these keys are not handled here and fall through to the later
			// branches.
			if (key.StartsWith(Resources.Messages.pL(), StringComparison.Ordinal) && !IsXml)
			{
				RuleConverters.SetRulesEnabled(DahuaTable, key.Substring(Resources.Messages.pL().Length), text == Resources.Messages.ck());
				continue;
			}
			// The key text after the prefix must split into exactly two colon-separated parts. The
			// value is stored as a number for kind Qz() when it parses, and otherwise as a boolean
			// equal to (value == ck()).
			if (key.StartsWith(Resources.Messages.pl(), StringComparison.Ordinal) && !IsXml && key.Substring(Resources.Messages.pl().Length).Split(':') is { Length: 2 } array3)
			{
				string true_path = array3[0];
				string client_name = array3[1];
				if (l.Kind == Resources.Messages.Qz() && int.TryParse(text, out var number))
				{
					RuleConverters.SetRuleProperty(DahuaTable, true_path, client_name, JsonValue.Create(number));
				}
				else
				{
					RuleConverters.SetRuleProperty(DahuaTable, true_path, client_name, JsonValue.Create(text == Resources.Messages.ck()));
				}
				continue;
			}
			if (key == Resources.Messages.PN())
			{
				// ONVIF regions are capped at MaskSlots. In XML, the nx() element follows whether
				// any region exists, unless the same call overrides nx() itself. In JSON they go
				// into the PM() array, or into DahuaTable by flag when that array is absent.
				List<ColumnEntry> list = RegionCodec.ParseRegions(text);
				if (IsOnvif)
				{
					if (list.Count > MaskSlots)
					{
						throw new ArgumentException(Resources.Messages.ux() + MaskSlots + Resources.Messages.uY());
					}
					FindElement(Resources.Messages.PY(), null).Value = RegionCodec.FormatRegions(list);
				}
				else if (IsXml)
				{
					RegionCodec.WriteXmlRegions(xmlRoot, list);
					if (!overrides.ContainsKey(Resources.Messages.nx()))
					{
						XElement xElement = FindElement(Resources.Messages.nx(), null);
						if (xElement != null)
						{
							xElement.Value = ((list.Count > 0) ? Resources.Messages.ck() : Resources.Messages.cJ());
						}
					}
				}
				else
				{
					JsonArray jsonArray3 = FindJsonNode(Resources.Messages.PM()) as JsonArray;
					if (jsonArray3 != null)
					{
						RegionCodec.WriteJsonRegions(jsonArray3, list);
					}
					else
					{
						RegionCodec.WriteJsonRegionsByFlag((JsonArray)DahuaTable, list);
					}
				}
			}
			else if (key.StartsWith(Resources.Messages.pB(), StringComparison.Ordinal) && !IsXml)
			{
				// The path is pb(), then the key minus its first PR().Length + 1 characters, then
				// pC(). If no such array exists, the value is ignored.
				if (FindJsonNode(Resources.Messages.pb() + key.Substring(Resources.Messages.PR().Length + 1) + Resources.Messages.pC()) is JsonArray parent2)
				{
					MotionMaskCodec.ToJsonGrid(parent2, text);
				}
			}
			else if (key == Resources.Messages.PR())
			{
				// The same grid text becomes formatted text for ONVIF, hex for XML, or JSON cells
				// in the pe() or pF() array.
				if (IsOnvif)
				{
					FindElement(Resources.Messages.pc(), null).Value = MotionMaskCodec.FormatGrid(MotionMaskCodec.ParseGrid(text));
				}
				else if (IsXml)
				{
					FindElement(Resources.Messages.pD(), null).Value = MotionMaskCodec.ToHexGrid(text);
				}
				else if ((FindJsonNode(Resources.Messages.pe()) ?? FindJsonNode(Resources.Messages.pF())) is JsonArray parent3)
				{
					MotionMaskCodec.ToJsonGrid(parent3, text);
				}
			}
			else if (key == Resources.Messages.Pq())
			{
				string text4 = ValidateValue(key, text);
				if (text4 != null)
				{
					throw new RosterException(key, text4);
				}
				// This runs only after ValidateValue accepted the number, so int.Parse here has
				// already been checked.
				FindElement(Resources.Messages.Pz(), null).Value = $"{Resources.Messages.ke()}{int.Parse(text, CultureInfo.InvariantCulture)}{Resources.Messages.uy()}";
			}
			else
			{
				string text4 = ValidateValue(key, text);
				if (text4 != null)
				{
					throw new RosterException(key, text4);
				}
				if (key == Resources.Messages.PQ())
				{
					// The schedule text is decoded into a 2-D array and written to the PZ()
					// element or the Py() JSON array.
					int[,] array4 = ScheduleCodec.DecodeText(text);
					if (IsXml)
					{
						ScheduleCodec.WriteXml(FindElement(Resources.Messages.PZ(), null), array4);
					}
					else
					{
						ScheduleCodec.WriteJson((JsonArray)FindJsonNode(Resources.Messages.Py()), array4);
					}
				}
				else
				{
					// Generic values are limited to 512 characters with no control characters.
					if (text.Length > 512 || text.Any(char.IsControl))
					{
						throw new ArgumentException(l.Label + Resources.Messages.uZ());
					}
					if (key.StartsWith(Resources.Messages.fo(), StringComparison.Ordinal) && key != Resources.Messages.Pp())
					{
						ApplyConfigValue(key, text, overrides);
					}
					else if (key == Resources.Messages.Pp())
					{
						// "1920×1080" writes "1920" to WidthPath and "1080" to HeightPath.
						string[] array5 = text.Split('×');
						SetElementValue(WidthPath, array5[0]);
						SetElementValue(HeightPath, array5[1]);
					}
					else if (key.StartsWith(Resources.Messages.uz(), StringComparison.Ordinal))
					{
						// A uz() key can match several JSON nodes, and all of them get the same
						// text. The list is built before any node is modified.
						JsonNode[] array6 = EnumerateJsonNodes(key).ToArray();
						foreach (JsonNode node in array6)
						{
							SetJsonNodeValue(node, text);
						}
					}
					else
					{
						SetElementValue(key, text);
					}
				}
			}
		}
		// For resource pW() in XML, when rl() was not overridden, an existing non-integer or
		// out-of-range rl() value is removed instead of being sent.
		if (Resource == Resources.Messages.pW() && IsXml && !overrides.ContainsKey(Resources.Messages.rl()))
		{
			XElement xElement2 = FindElement(Resources.Messages.rl(), null);
			if (xElement2 != null)
			{
				(int, int) dp = GetXmlRange();
				int item3 = dp.Item1;
				int item4 = dp.Item2;
				if (!int.TryParse(xElement2.Value, out var result2) || result2 < item3 || result2 > item4)
				{
					xElement2.Remove();
				}
			}
		}
		if (Resource.StartsWith(Resources.Messages.ps()) && !IsXml)
		{
			// Resource Ph() uses the Pi() preset array; other resources with this prefix use PI().
			string key2 = ((Resource == Resources.Messages.Ph()) ? Resources.Messages.Pi() : Resources.Messages.PI());
			if (overrides.TryGetValue(key2 + Resources.Messages.VA(), out var value))
			{
				if (FindJsonNode(key2) is JsonArray parent4)
				{
					foreach (JsonObject preset in parent4.OfType<JsonObject>().Where((JsonObject x) => x.ContainsKey(Resources.Messages.uS())))
					{
						// The flag is set only on presets that already have uS(). bool.Parse
						// throws on anything but true or false.
						preset[Resources.Messages.uS()] = bool.Parse(value);
					}
				}
			}
		}
		// After all writes, Pp and the preset Va() key must still hold a value allowed by
		// GetChoices. This check is skipped when there were no overrides.
		if (Resource.StartsWith(Resources.Messages.ps()) && !IsXml && overrides.Count > 0)
		{
			string text5 = ((Resource == Resources.Messages.Ph()) ? Resources.Messages.Pi() : Resources.Messages.PI());
			string[] array7 = new string[2] { Resources.Messages.Pp(), text5 + Resources.Messages.Va() };
			foreach (string text6 in array7)
			{
				string[] array8 = GetChoices(text6, overrides);
				if (array8 != null && array8.Length > 0 && !array8.Contains(ReadValue(text6)))
				{
					throw new ArgumentException(Resources.Messages.VB());
				}
			}
		}
		if (IsXml)
		{
			// Serialized without indentation, so the string can be sent as-is.
			return xmlRoot.ToString(SaveOptions.DisableFormatting);
		}
		return jsonRoot.ToJsonString(JsonOptions);
	}

	private void AttachArray(JsonArray numberArray)
	{
		// When the rule writer returned DahuaTable itself, it is already in place.
		if ((object)numberArray == DahuaTable)
		{
			return;
		}
		// The array goes under nq() inside the nQ() object if present, otherwise at the root; a
		// non-object root leaves it unattached.
		JsonObject jsonObject = jsonRoot?[Resources.Messages.nQ()] as JsonObject;
		if (jsonObject != null)
		{
			jsonObject[Resources.Messages.nq()] = numberArray;
			return;
		}
		if (jsonRoot is JsonObject jsonObject2)
		{
			jsonObject2[Resources.Messages.nq()] = numberArray;
		}
	}

	private int GetStartIndex()
	{
		if (!(DahuaTable is JsonArray source))
		{
			return 1;
		}
		// The first positive rs() value wins: "0", "5", "7" gives 5. Values are parsed lazily up
		// to that match, so a bad value before it throws FormatException.
		int? num = source.OfType<JsonObject>().Select((JsonObject x) => x[Resources.Messages.rs()]?.ToString() ?? "").Select(int.Parse)
			.FirstOrDefault((int x) => x > 0);
		// With no positive value FirstOrDefault yields 0, which falls back to 1.
		if (!num.HasValue || num.Value <= 0)
		{
			return 1;
		}
		return num.Value;
	}

	/// <returns>Lỗi hiển thị nếu giá trị chưa hợp lệ, null nếu OK.</returns>
	public string ValidateValue(string key, string value)
	{
		string fieldKey = key;

		// The trimmed value is parsed once, and every check below reuses matches and value2.
		string text = value.Trim();
		bool matches = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value2);
		if (fieldKey == Resources.Messages.Pq())
		{
			XElement xElement = FindElement(Resources.Messages.Pz(), null); int result;
			// The Pq() limit comes from the OB() attribute of the Pz() element, or 750 when that
			// is missing.
			int num = ((xElement != null && int.TryParse(xElement.Attribute(Resources.Messages.OB())?.Value, out result)) ? result : 750);
			if (!matches || value2 < 0 || value2 > num)
			{
				return $"{Resources.Messages.Vb()}{num}{Resources.Messages.am()}";
			}
			return null;
		}
		// JSON-only limits are 1–120 for Tr(), 0–255 for TS() and 0–30 for Tm(), each with its own
		// message.
		if ((fieldKey == Resources.Messages.Tr() || fieldKey == Resources.Messages.TS() || fieldKey == Resources.Messages.Tm()) && !IsXml && (!matches || ((fieldKey == Resources.Messages.Tr()) ? (value2 < 1 || value2 > 120) : ((fieldKey == Resources.Messages.TS()) ? (value2 < 0 || value2 > 255) : (value2 < 0 || value2 > 30)))))
		{
			if (fieldKey == Resources.Messages.Tr())
			{
				return Resources.Messages.VC();
			}
			if (fieldKey == Resources.Messages.TS())
			{
				return Resources.Messages.Vc();
			}
			return Resources.Messages.VD();
		}
		if (fieldKey == Resources.Messages.Qy() || fieldKey == Resources.Messages.rv())
		{
			// A valid value here does not return, so the field-kind checks below still run.
			var (val, val2) = GetOnvifRange();
			if (!matches || value2 < val || value2 > val2)
			{
				return $"{Resources.Messages.Vd()}{val}{Resources.Messages.VE()}{val2}{Resources.Messages.Ve()}";
			}
		}
		if (fieldKey == Resources.Messages.rl() && IsXml)
		{
			var (val3, val4) = GetXmlRange();
			if (!matches || value2 < val3 || value2 > val4)
			{
				// The message differs when the trimmed text equals C().
				return ((text == Resources.Messages.C()) ? $"{Resources.Messages.Vf()}{val3}{Resources.Messages.VE()}{val4}{Resources.Messages.Ve()}" : $"{Resources.Messages.VF()}{val3}{Resources.Messages.VE()}{val4}{Resources.Messages.Ve()}");
			}
		}
		ConfigField l = Fields.FirstOrDefault((ConfigField x) => x.Key == fieldKey);
		if (l != null && l.Kind == Resources.Messages.Q() && (!matches || value2 < 1 || value2 > 65535))
		{
			return l.Label + Resources.Messages.VG();
		}
		ConfigField l2 = Fields.FirstOrDefault((ConfigField x) => x.Key == fieldKey);
		// A non-integer is rejected for kind Qz() only when the field's current value is itself an
		// integer.
		if (l2 != null && l2.Kind == Resources.Messages.Qz() && !matches && int.TryParse(l2.Value, out var _))
		{
			return l2.Label + Resources.Messages.Vg();
		}
		return null;
	}

	private (int, int) GetXmlRange()
	{
		XElement element = ((capabilitiesXml == null) ? null : FindElement(Resources.Messages.rl(), capabilitiesXml));
		// Each bound falls back on its own, to 10 and 300, when capabilities or attributes are
		// missing or unparsable.
		return (int.TryParse(element?.Attribute(Resources.Messages.Oa())?.Value, out var min) ? min : 10, int.TryParse(element?.Attribute(Resources.Messages.OB())?.Value, out var max) ? max : 300);
	}

	private (int, int) GetOnvifRange()
	{
		XElement element = ((IsXml && capabilitiesXml != null) ? FindElement(Resources.Messages.Qy(), capabilitiesXml) : null);
		// Capabilities are read only for XML. Missing or non-positive bounds fall back to 1 and to
		// 10080 for XML or 65535 otherwise.
		return ((int.TryParse(element?.Attribute(Resources.Messages.Oa())?.Value, out var min) && min > 0) ? min : 1, (int.TryParse(element?.Attribute(Resources.Messages.OB())?.Value, out var max) && max > 0) ? max : (IsXml ? 10080 : 65535));
	}
}
