/*
 * Builds the list of editable fields for a camera configuration, each added through AddField with
 * a path, a label, a kind, an optional array of choices and an enabled flag. AddResourceEntries
 * picks one fixed group of fields by comparing Resource against a chain of Messages values, and
 * fills choices from stored settings, from xmlRoot or from capabilitiesXml. AddEntries instead
 * derives choices from capabilities: in XML mode through ReadCapabilityChoices, otherwise from a
 * JSON document whose device entries carry scanningArea and maxZoom. Render re-creates the
 * configuration from its serialized state and applies new options. GetChoices recomputes two
 * choice lists in JSON mode against pending options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Display;
using Resources;

namespace App.Devices
{
    public sealed partial class CameraConfig
    {
        /// <summary>
        /// The else-if chain means only the first branch whose value equals Resource adds fields;
        /// when none matches, nothing is added.
        /// </summary>
        private void AddResourceEntries()
        {
            // Resource is read once into a local, so every comparison in the chain tests the same
            // value.
            string resource = Resource;
            if (resource == Messages.pT())
            {
                this.AddField(Messages.Uf(), Messages.UG(), Messages.T(), null, true, null);
                this.AddField(Messages.QL(), Messages.QL(), Messages.T(), null, false, null);
                this.AddField(Messages.Ug(), Messages.Ql(), Messages.T(), null, false, null);
                this.AddField(Messages.UH(), Messages.bj(), Messages.T(), null, false, null);
            }
            else if (resource == Messages.pt())
            {
                this.AddField(Messages.Uh(), Messages.QW(), Messages.UI(), new[] { Messages.Ui(), Messages.sm() }, true, null);
                // The kind of the Messages.UJ() field depends on whether its stored value passes
                // Localizer.IsUtcOffset, with a missing value replaced by Messages.aW() before the
                // test. When it passes, choices come from Localizer.GetOffsetAliases on the raw
                // stored value.
                if (Localizer.IsUtcOffset(ReadValue(Messages.UJ()) ?? Messages.aW()))
                {
                    this.AddField(Messages.UJ(), Messages.Qu(), Messages.QV(), Localizer.GetOffsetAliases(ReadValue(Messages.UJ())), true, null);
                } else
                {
                    this.AddField(Messages.UJ(), Messages.Uj(), Messages.T(), null, true, null);
                }
                this.AddField(Messages.UK(), Messages.Uk(), Messages.Qn(), null, true, null);
                this.AddField(Messages.UL(), Messages.Qt(), Messages.E(), null, false, null);
            }
            else if (resource == Messages.pU())
            {
                this.AddField(Messages.Pt(), Messages.RT(), Messages.po(), GetSupportedModes(), true, null);
                this.AddField(Messages.PU(), Messages.Rt(), Messages.Qn(), null, true, null);
            }
            else if (resource == Messages.pX())
            {
                this.AddField(Messages.Ul(), Messages.UM(), Messages.Qn(), null, true, null);
                this.AddField(Messages.rB(), Messages.Qw(), Messages.T(), null, true, null);
            }
            else if (resource == Messages.pw())
            {
                this.AddField(Messages.UZ(), Messages.QN(), Messages.Qn(), null, true, null);
                this.AddField(Messages.Uz(), Messages.Qo(), Messages.Qn(), null, true, null);
                this.AddField(Messages.PP(), Messages.QP(), Messages.Qp(), null, true, null);
            }
            else if (resource == Messages.py())
            {
                this.AddField(Messages.Um(), Messages.qa(), Messages.qB(), new[] { Messages.cJ(), Messages.ck() }, true, null);
                this.AddField(Messages.qC(), Messages.qC(), Messages.qc(), null, true, null);
                this.AddField(Messages.UN(), Messages.qd(), Messages.qc(), null, true, null);
                this.AddField(Messages.qe(), Messages.qe(), Messages.qc(), null, true, null);
                this.AddField(Messages.Un(), Messages.qf(), Messages.qc(), null, true, null);
                this.AddField(Messages.UO(), Messages.UO(), Messages.T(), null, false, null);
            }
            else if (resource == Messages.Px())
            {
                this.AddField(Messages.PN(), Messages.Ru(), Messages.uA(), null, true, null);
            }
            else if (resource == Messages.Ri())
            {
                this.AddField(Messages.SD(), Messages.uf(), Messages.qJ(), null, true, null);
            }
            else if (resource == Messages.pZ())
            {
                // Every child element of xmlRoot yields fields named after its local name: one
                // with the Messages.UP() suffix, skipped when the name equals Messages.Uo(), and
                // one with the Messages.TV() suffix. For example, children A and B give up to four
                // fields in document order.
                foreach (string name in xmlRoot.Elements().Select(element => element.Name.LocalName))
                {
                    if (name != Messages.Uo())
                    {
                        this.AddField(name + Messages.UP(), Messages.qn() + name, Messages.Qn(), null, true, null);
                    }
                    this.AddField(name + Messages.TV(), name, Messages.Q(), null, true, null);
                }
            }
            else if (resource == Messages.QA())
            {
                // Each field gets its choices from GetRangeFromSettings for its own path, and
                // those choices may be null.
                this.AddField(Messages.UV(), Messages.qz(), Messages.qJ(), GetRangeFromSettings(Messages.UV(), null, null), true, null);
                this.AddField(Messages.Uv(), Messages.Ra(), Messages.qJ(), GetRangeFromSettings(Messages.Uv(), null, null), true, null);
                this.AddField(Messages.UW(), Messages.Rb(), Messages.qJ(), GetRangeFromSettings(Messages.UW(), null, null), true, null);
                this.AddField(Messages.Uw(), Messages.UX(), Messages.qJ(), GetRangeFromSettings(Messages.Uw(), null, null), true, null);
            }
            else if (resource == Messages.Qj())
            {
                // The text of the first capabilitiesXml child named "T" is split on commas with
                // empty pieces dropped. If capabilitiesXml is null or has no such child,
                // Messages.aW() is split instead, and an empty result falls back to three fixed
                // choices.
                string[] modes = (capabilitiesXml?.Elements().FirstOrDefault(element => element.Name.LocalName == "T")?.Value ?? Messages.aW()).Split(',', StringSplitOptions.RemoveEmptyEntries);
                this.AddField(Messages.Ux(), Messages.Re(), Messages.UY(), modes.Length != 0 ? modes : new[] { Messages.th(), Messages.tH(), Messages.Uy() }, true, null);
            }
            else if (resource == Messages.RS())
            {
                // Choices come from the Messages.uc() attribute of xmlRoot, split on commas,
                // trimmed and with empty entries removed, so " a, ,b" gives a and b.
                this.AddField(Messages.Ts(), Messages.uG(), Messages.pS(), (xmlRoot.Attribute(Messages.uc())?.Value ?? Messages.aW()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), true, null);
            }
            else if (resource == Messages.pV())
            {
                this.AddField(Messages.rs(), Messages.QM(), Messages.T(), null, true, null);
            }
            else if (resource == Messages.Rq())
            {
                // The same attribute split as above; if it yields nothing, two fixed choices are
                // used instead.
                string[] flipModes = (xmlRoot.Attribute(Messages.uc())?.Value ?? Messages.aW()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                this.AddField(Messages.Ts(), Messages.sq(), Messages.pr(), flipModes.Length != 0 ? flipModes : new[] { Messages.Uy(), Messages.uD() }, true, null);
                this.AddField(Messages.ud(), Messages.uE(), Messages.qJ(), GetRangeValues(Messages.ud()), true, null);
                this.AddField(Messages.ue(), Messages.uF(), Messages.qJ(), GetRangeValues(Messages.ue()), true, null);
            }
            else if (resource == Messages.UF() || resource == Messages.Ph())
            {
                // Two Resource values share this branch, and they differ only in the zoom table
                // chosen below.
                this.AddField(Messages.Up(), Messages.BG(), Messages.T(), null, false, null);
                // Unlike the "T" lookup above there is no fallback list, so an empty array of
                // choices can be passed.
                string[] points = (capabilitiesXml?.Elements().FirstOrDefault(element => element.Name.LocalName == "S")?.Value ?? Messages.aW()).Split(',', StringSplitOptions.RemoveEmptyEntries);
                this.AddField(Messages.Pp(), Messages.BF(), Messages.po(), points, true, null);
                // When GetRangeFromSettings returns null, the field is still added, but with kind
                // Messages.Qz() and no choices.
                string[]? rotationOption = GetRangeFromSettings(Messages.UQ(), null, null);
                if (rotationOption is not null)
                {
                    this.AddField(Messages.Uq(), Messages.UR(), Messages.po(), rotationOption, true, null);
                } else
                {
                    this.AddField(Messages.Uq(), Messages.UR(), Messages.Qz(), null, true, null);
                }
                // This table differs from the one in AddEntries: for Messages.Ph() it reaches
                // 2048, while AddEntries stops at 1024.
                int[] zoomOptions = Resource == Messages.Ph() ? new[] { 128, 256, 512, 1024, 2048 } : new[] { 512, 1024, 2048, 3072, 4096, 6144, 8192 };
                // Choices are built only when both bounds are stored and high is not below low.
                // Example: bounds 1000 and 5000 on the larger table keep 1024, 2048, 3072 and
                // 4096. The stored Messages.Us() value is then appended so a current value outside
                // the table still appears, empties are dropped, and Distinct keeps a stored "2048"
                // only once.
                if (ReadOptionalInt(Messages.Ur()) is int lowThreshold &&
                    ReadOptionalInt(Messages.US()) is int highThreshold &&
                    highThreshold >= lowThreshold)
                {
                    this.AddField(Messages.Us(), Messages.cG(), Messages.po(), zoomOptions.Where(value => value >= lowThreshold && value <= highThreshold).Select(value => value.ToString(CultureInfo.InvariantCulture)).Append(ReadValue(Messages.Us()) ?? Messages.aW()).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray(), true, null);
                } else
                {
                    this.AddField(Messages.Us(), Messages.cG(), Messages.Qz(), null, true, null);
                }
                string[]? lowZoom = GetRangeFromSettings(Messages.UT(), null, null);
                if (lowZoom is not null)
                {
                    this.AddField(Messages.UT(), Messages.Ut(), Messages.po(), lowZoom, true, null);
                } else
                {
                    this.AddField(Messages.UT(), Messages.Ut(), Messages.Qz(), null, true, null);
                }
                this.AddField(Messages.UU(), Messages.Uu(), Messages.Qz(), null, true, null);
            }
            else if (resource == Messages.Rk())
            {
                // Choices for the first field come from GetActiveFlags, and the other two from
                // GetRangeValues for their own paths.
                this.AddField(Messages.Pr(), Messages.sn(), Messages.pR(), GetActiveFlags(), true, null);
                this.AddField(Messages.ua(), Messages.uB(), Messages.qJ(), GetRangeValues(Messages.ua()), true, null);
                this.AddField(Messages.ub(), Messages.uC(), Messages.qJ(), GetRangeValues(Messages.ub()), true, null);
            }
            else if (resource == Messages.pa())
            {
                this.AddField(Messages.SJ(), Messages.qi(), Messages.qJ(), null, true, null);
                this.AddField(Messages.PR(), Messages.qL(), Messages.ql(), null, true, null);
            }
        }
        /// <summary>
        /// The json argument is only read on the non-XML path; in XML mode every choice comes from
        /// the capabilities XML.
        /// </summary>
        private void AddEntries(string? json)
        {
            // isPh selects both the size table and the prefix used for every JSON field path.
            bool isPh = Resource == Messages.Ph();
            int[] sizes = isPh ? new[] { 128, 256, 512, 1024 } : new[] { 512, 1024, 2048, 3072, 4096, 6144, 8192 };
            if (IsXml)
            {
                this.AddField(Messages.ug(), Messages.BG(), Messages.po(), ReadCapabilityChoices(Messages.ug()), true, null);
                // Widths and heights are paired by position through Zip, so entries of the longer
                // list are dropped. Widths 1920,1280 with heights 1080 give only "1920x1080".
                this.AddField(Messages.Pp(), Messages.BF(), Messages.po(), ReadCapabilityChoices(WidthPath).Zip(ReadCapabilityChoices(HeightPath), (width, height) => $"{width}x{height}").ToArray(), true, null);
                // Null entries and "8192" are filtered out, and the field is enabled only when
                // capabilitiesXml is present.
                this.AddField(Messages.uH(), Messages.UR(), Messages.cF(), ReadCapabilityChoices(Messages.uH()).Where(v => v is not null and not "8192").ToArray(), capabilitiesXml is not null);
                this.AddField(Messages.uh(), Messages.cf(), Messages.po(), ReadCapabilityChoices(Messages.uh()).Distinct().ToArray(), true, null);
                this.AddField(Messages.uI(), Messages.ui(), Messages.po(), ReadCapabilityChoices(Messages.uI()), true, null);
                // For both keys the bounds come from attributes of the matching capability
                // element. A missing element, missing attribute or unparsable number gives 0, and
                // with both bounds 0 no size passes. With 512 and 2048 on the larger table, the
                // choices are 512, 1024 and 2048.
                foreach (string key in new[] { Messages.uJ(), Messages.uj() })
                {
                    XElement? element = capabilitiesXml == null ? null : this.FindElement(key, capabilitiesXml);
                    int lowerBound = int.TryParse(element?.Attribute(Messages.Oa())?.Value, out int lower) ? lower : 0;
                    int upperBound = int.TryParse(element?.Attribute(Messages.OB())?.Value, out int upper) ? upper : 0;

                    // The label depends on whether the key ends with Messages.uK().
                    this.AddField(key, key.EndsWith(Messages.uK()) ? Messages.ch() : Messages.cH(), Messages.po(), sizes.Where(value => value >= lowerBound && value <= upperBound).Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray(), true, null);
                }
                string[] modes = ReadCapabilityChoices(Messages.uk());
                // Enabled when no modes are advertised, when they include Messages.ck(), or when
                // the stored value already equals it.
                this.AddField(Messages.uk(), Messages.uL(), Messages.Qn(), null, modes.Length == 0 || modes.Contains(Messages.ck()) || ReadValue(Messages.uk()) == Messages.ck(), null);
                this.AddField(Messages.ul(), Messages.uM(), Messages.Qn(), null, ReadCapabilityChoices(Messages.ul()).Contains(Messages.cJ()), null);
                // Returning here keeps the JSON path below from running in XML mode.
                return;
            }
            // Each JSON field path below is this prefix followed by its own suffix.
            string logicalCamera = string.Concat(isPh ? Messages.Pi() : Messages.PI(), Messages.um());
            // A null json leaves root null, so every lookup on root falls back to its default:
            // empty arrays, zero or false.
            JsonNode? root = json == null ? null : JsonNodeReader.ParseJsonNode(json);
            this.AddField(string.Concat(logicalCamera, Messages.uN()), Messages.BG(), Messages.po(), ReadStringArray(Messages.un()), true, null);
            JsonArray? devices = root?[Messages.uO()] as JsonArray;
            // Only device entries that have a scanningArea property are kept.
            JsonNode?[] nodes = devices?.Where(MatchesPointKey).ToArray() ?? Array.Empty<JsonNode?>();
            this.AddField(Messages.Pp(), Messages.BF(), Messages.po(), nodes.Select(v => v?["scanningArea"]?.GetValue<string>()).Distinct().ToArray(), true, null);
            // maxZoom is the largest maxZoom among devices whose scanningArea equals the stored
            // Messages.Pp() value. A device without maxZoom counts as 0, and no matching device
            // gives 0.
            int maxZoom = nodes.Where(MatchesPointText).Select(v => (int?)v?["maxZoom"] ?? 0).DefaultIfEmpty(0).Max();
            // The clamp keeps the count between 0 and 120: maxZoom 4 gives "1*" to "4*", 0 or less
            // gives no choices, and 500 gives 120 choices.
            this.AddField(string.Concat(logicalCamera, Messages.uo()), Messages.UR(), Messages.po(), Enumerable.Range(1, Math.Clamp(maxZoom, 0, 120)).Select(value => $"{value}*").ToArray(), true, null);
            this.AddField(string.Concat(logicalCamera, Messages.uP()), Messages.cf(), Messages.po(), new[] { Messages.up(), Messages.cg() }, true, null);
            this.AddField(string.Concat(logicalCamera, Messages.uQ()), Messages.ui(), Messages.po(), new[] { Messages.SE(), Messages.Se(), Messages.SF(), Messages.Sf(), Messages.SG(), Messages.Sg() }, true, null);
            // Missing index values become 0, and with both at 0 no size passes the range filter.
            int minIndex = ((int?)root?[Messages.uq()]).GetValueOrDefault();
            int maxIndex = ((int?)root?[Messages.uR()]).GetValueOrDefault();
            this.AddField(string.Concat(logicalCamera, Messages.ur()), Messages.cG(), Messages.po(), sizes.Where(value => value >= minIndex && value <= maxIndex).Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray(), true, null);
            this.AddField(string.Concat(logicalCamera, Messages.uS()), Messages.uM(), Messages.Qn(), null, root?[Messages.Du()]?.GetValue<bool>() ?? false, null);

            // These local functions capture root, and a null array item becomes an empty string.
            string[] ReadStringArray(string key) =>
                (root?[key] as JsonArray)?.Select(item => item?.ToString() ?? string.Empty).ToArray() ?? Array.Empty<string>();

            bool MatchesPointKey(JsonNode? device) => device?["scanningArea"] is not null;

            // Matching uses the stored setting, whereas GetChoices matches against the pending
            // options.
            bool MatchesPointText(JsonNode? device) => device?["scanningArea"]?.ToString() == ReadValue(Messages.Pp());
        }
        /// <summary>
        /// Render serializes the current root, either XML without formatting or JSON with
        /// JsonOptions, builds a new CameraConfig from it and the same capabilitiesText, and
        /// applies the options to that new instance.
        /// </summary>
        public string Render(IReadOnlyDictionary<string, string?> options) => new CameraConfig(Resource, IsXml ? xmlRoot.ToString(SaveOptions.DisableFormatting) : jsonRoot.ToJsonString(JsonOptions), capabilitiesText).ApplySettings(options);
        public string[]? GetChoices(string field, IReadOnlyDictionary<string, string?> options)
        {
            // The starting result is the stored choices of the field with this path, or null if no
            // field has it.
            string[]? label = this.Fields.FirstOrDefault(choice => choice.Path == field)?.Choices;
            // That stored list is returned unchanged in XML mode, when Resource does not start
            // with Messages.ps(), or when there is no capabilities text.
            if (IsXml || !Resource.StartsWith(Messages.ps()) || capabilitiesText is null)
            {
                return label;
            }

            // Apart from the area field, only the zoom path built from this prefix and
            // Messages.ba() is recomputed; every other field keeps its stored choices.
            string plugin = (Resource == Messages.Ph() ? Messages.Pi() : Messages.PI()) + Messages.us();
            if (field != Messages.Pp() && field != plugin + Messages.ba())
            {
                return label;
            }

            // The capabilities text is parsed again on each call, and a missing device array gives
            // no nodes.
            JsonNode?[] nodes = JsonNodeReader.ParseJsonNode(capabilitiesText)?[Messages.uO()] is not JsonArray devices
                ? Array.Empty<JsonNode?>()
                : devices.Where(MatchesKeyText).ToArray();
            if (field == Messages.Pp())
            {
                // The area choices do not depend on the options passed in.
                return nodes.Select(v => v?["scanningArea"]?.GetValue<string>()).Distinct().ToArray();
            }

            // Devices are filtered by the pending area option rather than the stored one, and the
            // same 0 to 120 clamp then builds the "N*" list.
            int maxZoom = nodes.Where(MatchesPointPair).Select(v => (int?)v?["maxZoom"] ?? 0).DefaultIfEmpty(0).Max();
            return Enumerable.Range(1, Math.Clamp(maxZoom, 0, 120)).Select(value => $"{value}*").ToArray();

            bool MatchesKeyText(JsonNode? device) => device?["scanningArea"] is not null;

            // A missing or null area option keeps every device. For example, with areas X (maxZoom
            // 3) and Y (maxZoom 8), area X gives "1*" to "3*", while no area gives "1*" to "8*".
            bool MatchesPointPair(JsonNode? device) =>
                !options.TryGetValue(Messages.Pp(), out string? area) || area is null || device?["scanningArea"]?.ToString() == area;
        }
    }
}
