using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using b;
using D;

namespace DeviceControl;

/// <summary>Dahua's NetSDK path: SDK discovery, login, configuration, media, playback, and firmware.</summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
	/// <summary>True when this handle came from Dahua's NetSDK.</summary>
	internal bool IsDahua => useNewApi;

	/// <summary>The directory whose native libraries this handle has loaded.</summary>
	internal string Runtime => decoderDirectory;

	private IEnumerable<(DateTime Start, DateTime End, int Type)> FindRecordTimes(int channel, DateTime start, DateTime end)
	{
		NativeChannelCall findFile;
		try
		{
			findFile = GetMainExport<NativeChannelCall>(Resources.Messages.hc());
		}
		catch (EntryPointNotFoundException)
		{
			return Array.Empty<(DateTime, DateTime, int)>();
		}
		NativeChannelRead findNext;
		try
		{
			findNext = GetMainExport<NativeChannelRead>(Resources.Messages.hD());
		}
		catch (EntryPointNotFoundException)
		{
			return Array.Empty<(DateTime, DateTime, int)>();
		}
		nint query = Marshal.AllocHGlobal(984);
		nint result = Marshal.AllocHGlobal(1912);
		List<(DateTime, DateTime, int)> list = new List<(DateTime, DateTime, int)>();
		try
		{
			// AllocHGlobal does not zero memory, so the whole query is cleared before the fields
			// are written at their fixed offsets.
			Marshal.Copy(new byte[984], 0, query, 984);
			Marshal.WriteInt16(query, 0, 0);
			Marshal.WriteInt16(query, 2, -1);
			Marshal.StructureToPtr(TimeFields.FromDateTime(start), query + 4, fDeleteOld: false);
			Marshal.StructureToPtr(TimeFields.FromDateTime(end), query + 28, fDeleteOld: false);
			Marshal.WriteByte(query, 52, 255);
			Marshal.WriteByte(query, 53, 1);
			for (int i = 0; i < 64; i++)
			{
				// Only the first of the 64 channel entries carries the requested channel; the
				// other 63 are filled with 65535.
				Marshal.WriteInt16(query, 184 + (2 * i), (short)((i != 0) ? 65535 : this.ToNativeChannel(channel)));
			}
			// A negative handle means the search could not start, and this is reported as no
			// recordings rather than as an error.
			int findHandle = findFile.Invoke((int)deviceHandle2, query);
			if (findHandle < 0)
			{
				return Array.Empty<(DateTime, DateTime, int)>();
			}
			try
			{
				Stopwatch stopwatch = Stopwatch.StartNew();
				// The search is bounded both by 20000 iterations and by PollInterval, so a device
				// that keeps answering never holds the caller past either limit.
				for (int j = 0; j < 20000 && stopwatch.Elapsed < PollInterval; j++)
				{
					// The result buffer is zeroed before every call, so fields left unwritten by a
					// shorter reply never carry data from the previous record.
					Marshal.Copy(new byte[1912], 0, result, 1912);
					int status = findNext.Invoke(findHandle, result);
					// 1001 and 1003 end the search, 1002 waits 50 ms and asks again, and any
					// status other than 1000 also ends it; only 1000 carries a record.
					if (status == 1001 || status == 1003)
					{
						break;
					}
					if (status == 1002)
					{
						Thread.Sleep(50);
						continue;
					}
					if (status != 1000)
					{
						break;
					}
					TimeFields structure = Marshal.PtrToStructure<TimeFields>(result + 4);
					TimeFields structure2 = Marshal.PtrToStructure<TimeFields>(result + 28);
					if (structure.TryToDateTime(out var from) && structure2.TryToDateTime(out var to))
					{
						// A record whose end is not after its start is widened to one second, e.g.
						// 10:00:00 to 10:00:00 becomes 10:00:00 to 10:00:01. The type is always
						// reported as 1.
						list.Add((from, (to <= from) ? from.AddSeconds(1.0) : to, 1));
					}
				}
				return list;
			}
			finally
			{
				// The find handle is closed on every path out of the loop, including the early
				// breaks.
				GetMainExport<NativeStopSearch>(Resources.Messages.hd()).Invoke(findHandle);
			}
		}
		finally
		{
			Marshal.FreeHGlobal(query);
			Marshal.FreeHGlobal(result);
		}
	}

	private uint GetLoginHandle()
	{
		return (uint)GetMainExport<NativeInit>((!useNewApi) ? Resources.Messages.hE() : Resources.Messages.FN()).Invoke();
	}

	/// <summary>Returns the overall recorded span as Unix seconds.</summary>
	public IReadOnlyList<long> GetRecordedUnixRanges()
	{
		ScheduleLoader loader = new ScheduleLoader();
		loader.Source = this;
		if (deviceHandle2 < 0)
		{
			throw new InvalidOperationException(Resources.Messages.Dh());
		}
		loader.Range = null;
		loader.Flag = true;
		string ReplyName = Resources.Messages.he();
		IReadOnlyList<string> kinds;
		if (!useNewApi)
		{
			kinds = new ReadOnlyArrayList<string>(new string[] { Resources.Messages.hF(), Resources.Messages.hf(), Resources.Messages.hG() });
		}
		else
		{
			kinds = new ReadOnlyArrayList<string>(new string[] { Resources.Messages.hg(), Resources.Messages.hH(), Resources.Messages.hf(), Resources.Messages.hG() });
		}
		this.ResolveRoute(ReplyName, kinds, loader.LoadByKind, Resources.Messages.hG());
		(DateTime, DateTime)? tuple = loader.Range;
		if (!tuple.HasValue)
		{
			return Array.Empty<long>();
		}
		(DateTime Start, DateTime End) span = tuple.GetValueOrDefault();
		// The span is converted to Unix seconds through DateTimeOffset, so the DateTime's kind
		// decides which offset is applied.
		return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(span.Start).ToUnixTimeSeconds(), new DateTimeOffset(span.End).ToUnixTimeSeconds() });
	}

	private (DateTime Start, DateTime End)? FindRecordSpan()
	{
		try
		{
			if (useNewApi)
			{
				return Devices.DateRangeParser.FindLatestAvailableRange(GetRanges, FindFirstRecordTime, TimeRangeSearch.MaxDate, GetDateOrNow, 4);
			}
			return Devices.DateRangeParser.FindLatestAvailableRange(QueryAllChannelRanges, GetFirstDate, TimeRangeSearch.MaxDate, GetDateOrNow, 4);
		}
		catch (Exception ex) when (ex is InvalidOperationException or XmlException)
		{
			return null;
		}
	}

	private DateTime? FindFirstRecordTime()
	{
		bool flag;
		DateTime? result = Devices.DateRangeParser.FindEarliestStart(GetRangesUtc, TimeRangeSearch.MinDate, TimeRangeSearch.MaxDate, 100, 6, out flag);
		// When the first search does not complete, the earliest time is taken from a per-channel
		// search instead.
		if (!flag)
		{
			return Devices.DateRangeParser.FindEarliestSampled(Channels, GetDateAtOffset, 4);
		}
		return result;
	}

	/// <summary>Returns the first recorded span of a channel at or after the given time, as Unix seconds.</summary>
	public IReadOnlyList<long> GetRecordRangeUnix(int channel, DateTimeOffset from)
	{
		ChannelRangeLoader loader = new ChannelRangeLoader();
		loader.Source = this;
		loader.Channel5 = channel;
		if (deviceHandle2 < 0)
		{
			throw new InvalidOperationException(Resources.Messages.Dh());
		}
		// Channels are 1-based and must not exceed Channels.
		if (channel < 1 || channel > Channels)
		{
			throw new InvalidOperationException(Resources.Messages.di());
		}
		DateTime dateTime = from.LocalDateTime;
		(DateTime Start, DateTime End)? tuple;
		if (!useNewApi)
		{
			tuple = TimeRangeSearch.FindFirst(loader.LoadChannelRanges, dateTime, TimeRangeSearch.MaxDate, Devices.DateRangeParser.GetForwardProbePoints(dateTime));
		}
		else
		{
			// The start is raised to the search's lower bound, and the 1-based channel is turned
			// into a 0-based one.
			IReadOnlyList<(DateTime Start, DateTime End)> ranges = this.QueryRecordRanges(channel - 1, (dateTime < TimeRangeSearch.MinDate) ? TimeRangeSearch.MinDate : dateTime, TimeRangeSearch.MaxDate, 1);
			tuple = (ranges != null && ranges.Count >= 1) ? ranges[0] : null;
		}
		if (!tuple.HasValue)
		{
			return Array.Empty<long>();
		}
		(DateTime Start, DateTime End) span = tuple.GetValueOrDefault();
		return new ReadOnlyArrayList<long>(new long[] { new DateTimeOffset(span.Start).ToUnixTimeSeconds(), new DateTimeOffset(span.End).ToUnixTimeSeconds() });
	}

	private IReadOnlyList<(DateTime Start, DateTime End)> QueryRecordRanges(int channel, DateTime start, DateTime end, int limit)
	{
		// A zero or missing session id is treated as failure, because every later call in this
		// method runs under that id.
		long num = ((this.CallMethod(Resources.Messages.hh(), null, 8000, null, null) as JsonValue)?.TryGetValue<long>(out var value) == true && value != 0L)
			? value
			: throw new InvalidOperationException(Resources.Messages.hI());
		try
		{
			try
			{
				if ((this.CallMethod(Resources.Messages.hi(), new JsonObject { [Resources.Messages.fG()] = Devices.DateRangeParser.BuildRangeJson(channel, start, end) }, 15000, num, null) as JsonValue)?.TryGetValue<bool>(out var found) == true && !found)
				{
					return Array.Empty<(DateTime, DateTime)>();
				}
			}
			catch (InvalidOperationException ex) when (ex.Message == ClientIdPrefix)
			{
				return Array.Empty<(DateTime, DateTime)>();
			}
			List<(DateTime, DateTime)> list = new List<(DateTime, DateTime)>();
			while (list.Count < limit)
			{
				// Ranges are fetched in pages of at most 100. A limit of 250 asks for 100, 100 and
				// then 50, and a short page ends the loop early.
				int num2 = Math.Min(100, limit - list.Count);
				IReadOnlyList<(DateTime Start, DateTime End)> readOnlyList;
				try
				{
					readOnlyList = Devices.DateRangeParser.ParseJsonRangeList(this.CallMethod(Resources.Messages.hJ(), new JsonObject { [Resources.Messages.fh()] = num2 }, 15000, num, null));
				}
				catch (InvalidOperationException ex2) when (ex2.Message == ClientIdPrefix)
				{
					break;
				}
				list.AddRange(readOnlyList);
				if (readOnlyList.Count < num2)
				{
					break;
				}
			}
			return list;
		}
		finally
		{
			// Both closing calls are always attempted, and their failures are swallowed so they
			// cannot replace the result or the original exception.
			try
			{
				this.CallMethod(Resources.Messages.hj(), null, 5000, num, null);
			}
			catch (InvalidOperationException)
			{
			}
			try
			{
				this.CallMethod(Resources.Messages.hK(), null, 5000, num, null);
			}
			catch (InvalidOperationException)
			{
			}
		}
	}

	private IReadOnlyList<(DateTime Start, DateTime End)> QueryAllChannelRanges(DateTime start, DateTime end, int limit)
	{
		return this.QueryChannelRanges(Enumerable.Range(1, Math.Max(1, Channels)), start, end, limit);
	}

	private IReadOnlyList<(DateTime Start, DateTime End)> QueryChannelRanges(IEnumerable<int> channels, DateTime start, DateTime end, int limit)
	{
		string text = Guid.NewGuid().ToString(Resources.Messages.fP()).ToUpperInvariant();
		int[] array = channels.ToArray();
		List<(DateTime, DateTime)> list = new List<(DateTime, DateTime)>();
		while (list.Count < limit)
		{
			// Pages hold at most 50 ranges, and the count already collected is passed as the
			// offset of the next page.
			int num = Math.Min(50, limit - list.Count);
			IReadOnlyList<(DateTime, DateTime)> readOnlyList = Devices.DateRangeParser.ParseXmlRanges(this.SendCommandText(Resources.Messages.fW(), Resources.Messages.Hn(), Devices.DateRangeParser.BuildSearchDescriptionForIds(text, array, start, end, list.Count, num), 15000, false));
			list.AddRange(readOnlyList);
			if (readOnlyList.Count < num)
			{
				break;
			}
		}
		return list;
	}

	private IReadOnlyList<(DateTime Start, DateTime End)> GetActiveRecordRanges()
	{
		TimeRangeReader reader = new TimeRangeReader();
		reader.Owner = this;
		try
		{
			reader.Reader = GetMainExport<TimeRangeQuery>(Resources.Messages.hk());
		}
		catch (EntryPointNotFoundException)
		{
			return Array.Empty<(DateTime, DateTime)>();
		}
		// There is one result slot per channel, with a negative channel count giving none.
		// Channels that produce no span are dropped when the results are filtered.
		reader.Results = new (DateTime, DateTime)?[Math.Max(0, Channels)];
		Parallel.For(0, reader.Results.Length, new ParallelOptions
		{
			MaxDegreeOfParallelism = 8
		}, new Action<int>(reader.ReadTimes));
		return reader.Results.Where(DelegateCache.Instance.HasSpanValue).Select(DelegateCache.Instance.GetSpanValue)
			.ToArray();
	}

	private IReadOnlyList<(DateTime Start, DateTime End)>? QueryRecordRangesRaw(out bool complete)
	{
		complete = true;
		nint buffer = Marshal.AllocHGlobal(10496);
		try
		{
			Marshal.Copy(new byte[10496], 0, buffer, 10496);
			int pBytesReturned = 0;
			// A failed call, or a reply shorter than 164 bytes, counts as no ranges.
			if (GetMainExport<NativeReadBuffer>(Resources.Messages.DP()).Invoke(deviceHandle2, 74, buffer, 10496, ref pBytesReturned, 8000) == 0 || pBytesReturned < 164)
			{
				return Array.Empty<(DateTime, DateTime)>();
			}
			// The copy is clamped to the buffer size in case the reported length exceeds it.
			byte[] array = new byte[Math.Min(pBytesReturned, 10496)];
			Marshal.Copy(buffer, array, 0, array.Length);
			return Devices.DateRangeParser.ParseSectionRangesWithFlag(array, out complete);
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
		}
	}

	private IReadOnlyList<string> GetChannelNames()
	{
		JsonNode? jsonNode;
		try
		{
			jsonNode = this.CallWithSession(Resources.Messages.hL(), new JsonObject(), CallByHandle)?[Resources.Messages.dw()];
		}
		catch (InvalidOperationException)
		{
			jsonNode = this.CallMethod(Resources.Messages.hl(), null, 5000, null, null)?[Resources.Messages.dw()];
		}
		if (!(jsonNode is JsonArray node))
		{
			node = new JsonArray();
		}
		// Blank names are removed and duplicates are kept once, in their first order.
		return node.Select(DelegateCache.Instance.GetStringOrDefault).Where(DelegateCache.Instance.HasLength).Distinct()
			.ToArray();
	}

	private JsonNode? CallWithSession(string prefix, JsonObject? arguments, Func<long, JsonNode?> work)
	{
		long num = ((this.CallMethod(prefix + Resources.Messages.hM(), arguments, 5000, null, null) as JsonValue)?.TryGetValue<long>(out var value) == true && value != 0L)
			? value
			: throw new InvalidOperationException(Resources.Messages.hm() + prefix);
		try
		{
			return work(num);
		}
		finally
		{
			try
			{
				this.CallMethod(prefix + Resources.Messages.hN(), null, 5000, num, null);
			}
			catch (InvalidOperationException)
			{
			}
		}
	}

	/// <summary>Captures a still image from the channel's recording at the given time.</summary>
	public byte[] ExportVideo(int channel, DateTimeOffset time, bool extendedWait)
	{
		CallbackRunner runner = new CallbackRunner();
		runner.Owner = this;
		runner.Index = channel;
		if (deviceHandle2 < 0 || channel < 1 || channel > Channels)
		{
			throw new InvalidOperationException(Resources.Messages.cG());
		}
		TimeSpan timeSpan = TimeSpan.FromSeconds(extendedWait ? 12 : 10);
		if (useNewApi)
		{
			runner.Buffer = FrameGrabber.OpenStill(decoderDirectory, false);
			try
			{
				NativeSetChannelData callback = new NativeSetChannelData(runner.OnCallback);
				CounterState state = default(CounterState);
				state.Input = TimeFields.FromDateTime(time.LocalDateTime);
				// Playback is requested for a one-minute window that starts at the capture time.
				state.Output = TimeFields.FromDateTime(time.AddMinutes(1.0).LocalDateTime);
				state.InputPointer = IntPtr.Zero;
				state.Flags = callback;
				state.Payload = new byte[1024];
				state.Status = 5000;
				runner.State = state;
				runner.Handle = new CounterBuffer
				{
					Bytes = new byte[1024]
				};
				long num = this.InvokeWithSession(runner.InvokeCounter);
				// A zero handle means playback did not start.
				if (num == 0L)
				{
					throw BuildSdkError(Resources.Messages.hn());
				}
				try
				{
					return runner.Buffer.WaitForJpeg(timeSpan, workDirectory);
				}
				finally
				{
					GetMainExport<NativeHandleCall>(Resources.Messages.hO()).Invoke(num);
					// The callback delegate must stay reachable until the native handle is closed,
					// or the collector could free it while native code still calls it.
					GC.KeepAlive(callback);
				}
			}
			finally
			{
				(runner.Buffer as IDisposable)?.Dispose();
			}
		}
		string path = Path.Combine(workDirectory, PathUtil.A(Resources.Messages.ho(), Resources.Messages.hP()));
		PathUtil.a(path);
		string currentDirectory = Directory.GetCurrentDirectory();
		try
		{
			// The current directory is process-wide, so other threads see the change until the
			// finally block restores it.
			Directory.SetCurrentDirectory(workDirectory);
			this.ExportViaHandle(channel, time, time.AddSeconds(6.0), path, null);
			byte[] array = (File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>());
			// The file must hold more than the 40-byte header that is fed first.
			if (array.Length <= 40)
			{
				throw new InvalidOperationException(Resources.Messages.hp());
			}
			using VideoPlayer player = VideoPlayer.Open(decoderDirectory, false);
			// The array is pinned so the pointers passed to the player stay valid for every chunk.
			GCHandle gCHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
			try
			{
				nint pInputData = gCHandle.AddrOfPinnedObject();
				player.A(1u, pInputData, 40u);
				// After the header, the rest goes in 256 KiB chunks. A 600,000-byte file is sent
				// as 40, then 262144, 262144 and 75672 bytes.
				for (int i = 40; i < array.Length; i += 262144)
				{
					player.A(2u, pInputData + i, (uint)Math.Min(262144, array.Length - i));
				}
			}
			finally
			{
				gCHandle.Free();
			}
			return player.WaitForSnapshot(timeSpan);
		}
		finally
		{
			Directory.SetCurrentDirectory(currentDirectory);
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>Returns the device's channel entries as JSON.</summary>
	public string GetDeviceInfoJson2()
	{
		EnsureInitialized();
		if (useNewApi && !CheckSupport())
		{
			return GetConfigJson();
		}
		if (useNewApi)
		{
			return InvokeWithSession<string>(FetchEntriesJson);
		}
		string s = this.SendCommandText(Resources.Messages.Di(), Resources.Messages.dp(), null, 4000, false);
		string? text = null;
		string? text2 = null;
		try
		{
			text = this.SendCommandText(Resources.Messages.Di(), Resources.Messages.dr(), null, 4000, false);
		}
		catch (InvalidOperationException)
		{
		}
		// The third list is fetched only when an entry needs it. It and the second list are
		// optional, so their failures leave them null.
		if (ChannelCodec.ParseChannels(s, null, null).Any(DelegateCache.Instance.IsOtherProtocol))
		{
			try
			{
				text2 = this.SendCommandText(Resources.Messages.Di(), Resources.Messages.hQ(), null, 4000, false);
			}
			catch (InvalidOperationException)
			{
			}
		}
		return JsonSerializer.Serialize(ChannelCodec.ParseChannels(s, text, text2));
	}

	/// <summary>Returns the device's slot list as JSON.</summary>
	public string GetChannelListJson()
	{
		// This path returns without calling EnsureInitialized.
		if (useNewApi && deviceHandle2 >= 0)
		{
			return GetDeviceSnapshotJson(8, (int[])null);
		}
		EnsureInitialized();
		return JsonSerializer.Serialize(UserMapper.ParseDevices(this.SendCommandText(Resources.Messages.Di(), Resources.Messages.dg(), null, 30000, false)));
	}

	/// <summary>Applies a slot's settings and returns an error text, or null on success.</summary>
	public string? ApplyConfig(ScheduleMode config)
	{
		SlotDocumentUpdater updater = new SlotDocumentUpdater();
		updater.Owner = this;
		updater.Device2 = config;
		EnsureInitialized();
		ClearDetectionCache();
		if (useNewApi && !CheckSupport())
		{
			return ConnectEndpoint(updater.Device2);
		}
		if (useNewApi)
		{
			InvokeWithSession<int>(updater.UpdateSlot);
			string? text = TryGetAddressConflict(updater.Device2.Slot, updater.Device2.Name);
			if (text == null || ReadChannelLabel(updater.Device2.Slot) != updater.Device2.Name.Trim())
			{
				return text;
			}
			return null;
		}
		ChannelCodec.ApplySdkConfig(updater.Device2);
		string? s = null;
		if (updater.Device2.Protocol == Resources.Messages.hq())
		{
			var (resolved, protocolText) = ResolveProtocol(updater.Device2);
			updater.Device2 = resolved;
			s = protocolText;
		}
		else if (Devices.ChannelConfigs.ParseChannelId(updater.Device2.Protocol) > 0)
		{
			s = Devices.ChannelConfigs.ResolveCustomName(updater.Device2.Protocol, GetUserList());
		}
		// Slots within the analog range are rejected for this device type.
		if (analogChannelCount > 0 && apiLevel > 0 && updater.Device2.Slot <= analogChannelCount)
		{
			throw new InvalidOperationException(Resources.Messages.hR() + updater.Device2.Slot + Resources.Messages.hr());
		}
		updater.Devices = QueryChannelMap(NoProtocols);
		int num = updater.Device2.Slot;
		if (updater.Devices.ContainsKey(num))
		{
			bool fSupported = Devices.ChannelConfigs.HasChannels(ResolveChannelName(num, 15000));
			this.SendCommandText(Resources.Messages.@do(), Devices.ChannelConfigs.FormatSlotKey(num), ChannelCodec.BuildChannelXml(updater.Device2, s, fSupported), 15000, false);
			// The stored address is read back after the write, and a mismatch is raised as an
			// error naming both addresses.
			if (QueryChannelMap(NoProtocols).TryGetValue(num, out var entry) && !entry.Address.Equals(updater.Device2.Address.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(Resources.Messages.hS() + entry.Address + Resources.Messages.hs() + num + Resources.Messages.hT() + updater.Device2.Address.Trim() + Resources.Messages.bR());
			}
		}
		else
		{
			this.SendCommandText(Resources.Messages.fW(), Resources.Messages.dp(), ChannelCodec.BuildChannelXml(updater.Device2, s, false), 15000, false);
			// The new slot is the lowest key matching the new address, falling back to the
			// requested slot when none matches.
			num = QueryChannelMap(NoProtocols).Where(updater.IsNewAddress).Select(DelegateCache.Instance.FormatKeyLabel).DefaultIfEmpty(num)
				.Min();
		}
		return TryGetAddressConflict(num, updater.Device2.Name);
	}

	/// <summary>Changes only a device's password.</summary>
	public void SetPassword(PasswordRequest request)
	{
		PasswordSlotUpdater updater = new PasswordSlotUpdater();
		updater.Owner = this;
		updater.Update = request;
		EnsureInitialized();
		ClearDetectionCache();
		if (updater.Update.Slot < 1)
		{
			throw new InvalidOperationException(Resources.Messages.cG());
		}
		if (useNewApi)
		{
			if (!CheckSupport())
			{
				throw new InvalidOperationException(Resources.Messages.ht());
			}
			InvokeWithSession<int>(updater.UpdatePassword);
			return;
		}
		string originalIsDHCPEnable = ResolveChannelName(updater.Update.Slot, 15000);
		this.SendCommandText(Resources.Messages.@do(), Devices.ChannelConfigs.FormatSlotKey(updater.Update.Slot), Devices.ChannelConfigs.SetPassword(originalIsDHCPEnable, updater.Update.Password), 15000, false);
	}

	private (ScheduleMode Config, string? Protocol) ResolveProtocol(ScheduleMode config)
	{
		(Devices.ChannelConfigs.StreamEndpoint first, Devices.ChannelConfigs.StreamEndpoint second) = ChannelCodec.GetStreamPair(config);
		IReadOnlyList<Devices.ChannelConfigs.CustomProtocol> readOnlyList = GetUserList();
		if (readOnlyList.Count == 0)
		{
			throw new InvalidOperationException(Resources.Messages.hU());
		}
		(int, bool)? tuple = ChannelCodec.FindBestProtocolMatch(readOnlyList, QueryChannelMap(readOnlyList).Values, config.Slot, first, second, config.Custom);
		if (!tuple.HasValue)
		{
			throw new InvalidOperationException(Resources.Messages.hu() + readOnlyList.Count + Resources.Messages.hV());
		}
		var (num, flag) = tuple.GetValueOrDefault();
		string text = Devices.ChannelConfigs.ResolveCustomName(Devices.ChannelConfigs.FormatChannelId(num), readOnlyList);
		string text2 = Devices.ChannelConfigs.SanitizeName(config.ProtocolName);
		// The protocol entry is rewritten only when the lookup asks for it or when a given
		// protocol name differs from the one already stored.
		if (flag || (text2.Length > 0 && !text2.Equals(text, StringComparison.Ordinal)))
		{
			string key = Devices.ChannelConfigs.FormatChannelLabel(num);
			text = Devices.ChannelConfigs.MakeUniqueName(ChannelCodec.BuildProtocolName(config), num, readOnlyList);
			this.SendCommandText(Resources.Messages.@do(), key, Devices.ChannelConfigs.ApplyStreamUrls(this.SendCommandText(Resources.Messages.Di(), key, null, 15000, false), text, first, second), 15000, false);
		}
		ScheduleMode result = config.A();
		result.Protocol = Devices.ChannelConfigs.FormatChannelId(num);
		return (result, text);
	}

	/// <summary>Returns the device's protocol list as JSON.</summary>
	public string GetUsersJson()
	{
		EnsureInitialized();
		// The new API path always returns an empty list.
		return JsonSerializer.Serialize(useNewApi ? ((IReadOnlyList<Devices.ChannelConfigs.CustomProtocol>)Array.Empty<Devices.ChannelConfigs.CustomProtocol>()) : GetUserList());
	}

	private IReadOnlyList<Devices.ChannelConfigs.CustomProtocol> GetUserList()
	{
		try
		{
			return Devices.ChannelConfigs.ParseCustomProtocols(this.SendCommandText(Resources.Messages.Di(), Resources.Messages.hQ(), null, 15000, false));
		}
		catch (InvalidOperationException ex) when (ExceptionFilter.IsNotFound(ex))
		{
			return Array.Empty<Devices.ChannelConfigs.CustomProtocol>();
		}
	}

	private string? TryGetAddressConflict(int slot, string name)
	{
		try
		{
			this.SetChannelName(slot, name);
			return null;
		}
		catch (InvalidOperationException ex)
		{
			return BuildSlotError(new SingleItemList<int>(slot), ex.Message == Resources.Messages.FW());
		}
	}

	private static string? BuildSlotError(IReadOnlyCollection<int> slots, bool occupied)
	{
		// An empty slot collection gives null, meaning no error.
		if (slots.Count == 0)
		{
			return null;
		}
		if (!occupied)
		{
			return Resources.Messages.hv() + string.Join(Resources.Messages.dc(), slots.Order().Select(DelegateCache.Instance.FormatIntText)) + Resources.Messages.bR();
		}
		return Resources.Messages.hW();
	}
}
