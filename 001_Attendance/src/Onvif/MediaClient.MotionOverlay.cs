/*
 * Pushes motion-detection and on-screen text settings from a request element to a camera.
 * UpdateMotionAsync loads the current analytics state once, then compares and, if needed, rewrites
 * the motion mask first and the sensitivity second, each with its own request. WriteEntryAsync
 * loads the video source's text overlays once. It then either sets a single label or walks two
 * overlay slots in turn, updating, creating or deleting each one and keeping ElementCache in step
 * with what it creates or deletes.
 */
#pragma warning disable S101
namespace Onvif
{
    public sealed partial class MediaClient : Core.ICameraControl, System.IDisposable
    {
        private struct ElementHolder
        {
            public System.Xml.Linq.XElement Element2;
        }

        /// <summary>
        /// WriteEntryAsync fills this with the request element and passes it by reference to each
        /// GetTrimmedValue lookup.
        /// </summary>
        private struct TextHolder
        {
            public System.Xml.Linq.XElement Element3;
        }

        private struct RegionHolder
        {
            public System.Xml.Linq.XElement Element4;
        }

        private struct DocumentHolder
        {
            public MediaClient owner;
            public System.Xml.Linq.XDocument document;
        }

        private struct ReplyHolder
        {
            public MediaClient owner;
            public System.Xml.Linq.XDocument reply;
        }

        private struct ParseScope
        {
            public System.Xml.Linq.XElement Element5;
        }

        private struct ContainerHolder
        {
            public System.Xml.Linq.XElement Element6;
        }

        private struct EngineHolder
        {
            public System.Xml.Linq.XElement Element7;
        }

        private struct ServiceHolder
        {
            public System.Xml.Linq.XElement Element8;
        }

        private struct ConfigHolder
        {
            public System.Xml.Linq.XElement Element9;
        }

        private struct IndexHolder
        {
            public MediaClient owner;
            public int index;
        }

        /// <summary>
        /// Writes the motion grid and the sensitivity taken from <paramref name="Request"/> back to the camera,
        /// sending each only when it differs from the current value.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateMotionAsync(int Id, System.Xml.Linq.XElement Request, System.Threading.CancellationToken CancelToken)
        {
            // Supplies the detector and engine elements, grid size, service and configuration that
            // every later step uses.
            AnalyticsResult detector = await this.LoadStatusAsync(Id, CancelToken);
            // A missing mask child falls back to a resource default, so the comparison below still
            // runs.
            string mask = FindChild(Request, Resources.Messages.pc())?.Value ?? Resources.Messages.aW();

            // Both sides are reduced to the same grid text: the camera's value is decoded at its
            // Columns x Rows size, and the requested mask is parsed and reformatted, so formatting
            // differences alone do not trigger a write.
            if (CamDiscovery.MotionMaskCodec.FromBase64Scaled(FindDescendant(detector.Detector, Resources.Messages.aXz()).Attribute(Resources.Messages.awz())?.Value ?? Resources.Messages.aW(), detector.Columns, detector.Rows) != CamDiscovery.MotionMaskCodec.FormatGrid(CamDiscovery.MotionMaskCodec.ParseGrid(mask)))
            {
                System.Xml.Linq.XElement updatedDetector = RenameElement(detector.Detector, RootNamespace + Resources.Messages.aov());
                FindDescendant(updatedDetector, Resources.Messages.aXz()).SetAttributeValue(Resources.Messages.awz(), CamDiscovery.MotionMaskCodec.ToBase64Scaled(mask, detector.Columns, detector.Rows));
                // The mask is written before the sensitivity; if this call throws, the sensitivity
                // step is never reached.
                await this.SendRequestAsync(detector.Service, new System.Xml.Linq.XElement(RootNamespace + Resources.Messages.azt(), new System.Xml.Linq.XElement(RootNamespace + Resources.Messages.aXY(), detector.Configuration), updatedDetector), CancelToken, null, null);
            }

            // An absent or whitespace-only sensitivity leaves the engine untouched.
            string sensitivity = FindChild(Request, Resources.Messages.SJ())?.Value.Trim();
            if (sensitivity != null && sensitivity.Length > 0)
            {
                System.Xml.Linq.XElement current = FindDescendant(detector.Engine, Resources.Messages.SJ());
                // The comparison is textual. The camera's value goes through RoundNumericString
                // and is compared ordinally with the trimmed request, so a request written in a
                // different form from that rounded text causes a write even when the two are
                // numerically equal. If the engine has no such element, nothing is sent.
                if (current != null && RoundNumericString(current.Attribute(Resources.Messages.awz())?.Value ?? Resources.Messages.aW()) != sensitivity)
                {
                    System.Xml.Linq.XElement updatedEngine = RenameElement(detector.Engine, RootNamespace + Resources.Messages.aXk());
                    FindDescendant(updatedEngine, Resources.Messages.SJ()).SetAttributeValue(Resources.Messages.awz(), sensitivity);
                    await this.SendRequestAsync(detector.Service, new System.Xml.Linq.XElement(RootNamespace + Resources.Messages.azU(), new System.Xml.Linq.XElement(RootNamespace + Resources.Messages.aXY(), detector.Configuration), updatedEngine), CancelToken, null, null);
                }
            }
        }

        /// <summary>
        /// Creates, moves or removes the on-screen text and date overlays of a video source
        /// according to the values held in <paramref name="element"/>.
        /// </summary>
        public async System.Threading.Tasks.Task WriteEntryAsync(string text, int index, System.Xml.Linq.XElement element, System.Threading.CancellationToken cancellation)
        {
            TextHolder holder = default;
            holder.Element3 = element;
            // One fetch of the video configuration serves every branch; the parsed options are
            // used only when an overlay is moved.
            ServiceRequest config = await this.GetVideoConfigAsync(index, cancellation);
            string[] options = ParseOptionList(config.Options);

            // Single-label mode sets the text of the first overlay matched by IsNoneElement, then
            // returns without touching ElementCache.
            if (text == Resources.Messages.pV())
            {
                string label = GetTrimmedValue(Resources.Messages.rs(), ref holder);
                if (label.Length == 0)
                {
                    // An empty label is rejected before anything is sent.
                    throw new System.ArgumentException(Resources.Messages.azu());
                }

                System.Xml.Linq.XElement existing = System.Linq.Enumerable.FirstOrDefault<System.Xml.Linq.XElement>(config.Texts, IsNoneElement);
                if (existing != null)
                {
                    // XElement's copy constructor makes a deep copy, so renaming and editing it
                    // leaves config.Texts unchanged.
                    System.Xml.Linq.XElement updated = new System.Xml.Linq.XElement(existing) { Name = config.Ns + Resources.Messages.auN() };
                    System.Xml.Linq.XElement textString = FindChild(updated, Resources.Messages.aui());
                    System.Xml.Linq.XElement plainText = FindChild(textString, Resources.Messages.auO());
                    if (plainText != null)
                    {
                        plainText.Value = label;
                    }
                    else
                    {
                        // If there is no plain-text child, one is added in ItemNamespace.
                        textString.Add(new System.Xml.Linq.XElement(ItemNamespace + Resources.Messages.auO(), label));
                    }
                    await this.SendRequestAsync(config.Service, new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azV(), updated), cancellation, null, null);
                }
                else
                {
                    // With no matching overlay, a new one is created at the fixed point (0.02,
                    // 0.92).
                    await this.SendRequestAsync(config.Service, new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azv(), this.BuildEncoderElement(config, index, false, label, new CamDiscovery.GeometryHelper.NormalizedPoint(0.02, 0.92))), cancellation, null, null);
                }
                return;
            }

            // The two slots run in order: first the alternate overlay matched by IsEnabledElement,
            // then the one matched by IsNoneElement, each read under its own key prefix.
            bool[] flags = new bool[] { true, false };
            for (int position = 0; position < flags.Length; position++)
            {
                bool isAlternate = flags[position];
                string prefix = isAlternate ? Resources.Messages.XF() : Resources.Messages.rs();
                System.Func<System.Xml.Linq.XElement, bool> predicate = isAlternate ? IsEnabledElement : IsNoneElement;
                System.Xml.Linq.XElement textElement = System.Linq.Enumerable.FirstOrDefault<System.Xml.Linq.XElement>(config.Texts, predicate);
                bool enabled = GetTrimmedValue(prefix + Resources.Messages.azW(), ref holder) == Resources.Messages.ck();
                // Coordinates are clamped to 0..1; for example, a parsed 1.4 becomes 1 and -0.2
                // becomes 0.
                CamDiscovery.GeometryHelper.NormalizedPoint point = new CamDiscovery.GeometryHelper.NormalizedPoint(
                    System.Math.Clamp(ParseDouble(GetTrimmedValue(prefix + Resources.Messages.kp(), ref holder)), 0d, 1d),
                    System.Math.Clamp(ParseDouble(GetTrimmedValue(prefix + Resources.Messages.aPI(), ref holder)), 0d, 1d));

                // Four cases per slot: enabled and present moves the overlay, enabled and absent
                // creates it, disabled and present deletes it, and disabled and absent does
                // nothing.
                if (enabled && textElement != null)
                {
                    CamDiscovery.GeometryHelper.NormalizedPoint current = ParseRange(textElement);
                    // Moves smaller than 0.01 on both axes are skipped: going from (0.50, 0.30) to
                    // (0.505, 0.30) sends nothing, while 0.52 sends an update.
                    if (System.Math.Abs(current.X - point.X) < 0.01 && System.Math.Abs(current.Y - point.Y) < 0.01)
                    {
                        continue;
                    }
                    System.Xml.Linq.XElement updated = new System.Xml.Linq.XElement(textElement) { Name = config.Ns + Resources.Messages.auN() };
                    // Only the range child is replaced; if the copy has none, the update is sent
                    // with the old position.
                    FindChild(updated, Resources.Messages.auk())?.ReplaceWith(BuildRangeElement(point, options));
                    await this.SendRequestAsync(config.Service, new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azV(), updated), cancellation, null, null);
                }
                else if (enabled)
                {
                    // this.config is the instance field, not the local config returned by
                    // GetVideoConfigAsync.
                    await this.SendRequestAsync(config.Service, new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azv(), this.BuildEncoderElement(config, index, isAlternate, this.config.Name, point)), cancellation, null, null);
                    // After a successful create, the cached copy for this slot is dropped.
                    this.ElementCache.Remove((index, isAlternate));
                }
                else if (textElement != null)
                {
                    // The overlay is deleted by its token attribute, and only after the send
                    // succeeds is a deep copy cached under (index, isAlternate); a failed send
                    // leaves the cache unchanged.
                    await this.SendRequestAsync(config.Service, new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azw(), new System.Xml.Linq.XElement(config.Ns + Resources.Messages.azX(), textElement.Attribute(Resources.Messages.aUm())?.Value ?? Resources.Messages.aW())), cancellation, null, null);
                    this.ElementCache[(index, isAlternate)] = new System.Xml.Linq.XElement(textElement);
                }
            }
        }
    }
}
