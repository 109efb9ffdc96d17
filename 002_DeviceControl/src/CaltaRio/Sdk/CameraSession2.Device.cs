using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Xml.Linq;
using CaltaRio.Core;
using DeviceControl;
using b;
using c;
using C;
using d;
using D;

namespace CaltaRio.Sdk;

public sealed partial class CameraSession2 : IPlaybackSource, IDisposable
{
	public string GetChannelsJson2()
	{
		EnsureConnected();
		List<global::Display.DiskRecord> list = new List<global::Display.DiskRecord>();
		// Channel indexes here run from 0, while GetLineupJson and GetDeviceInfoJson2 count from
		// 1.
		for (int i = 0; i < Channels; i++)
		{
			global::Display.DiskRecord summary = global::Display.SnapshotCodec.ReadDiskEntry(i, Read(240, i, 200));
			if (summary != null)
			{
				list.Add(summary);
			}
		}
		return JsonSerializer.Serialize(list);
	}

	public string GetLineupJson(bool refresh)
	{
		EnsureConnected();
		JsonArray jsonArray = new JsonArray();
		// Channels are counted from 1 here.
		for (int j = 1; j <= Channels; j++)
		{
			try
			{
				jsonArray.Add(new JsonObject
				{
					[Resources.Messages.lz()] = ReadSlotNode(Resources.Messages.Dp(), j),
					[Resources.Messages.MA()] = ReadSlotNode(Resources.Messages.EJ(), j)
				});
			}
			catch (InvalidOperationException)
			{
				jsonArray.Add(null);
			}
		}
		return JsonSerializer.Serialize(global::Display.SnapshotCodec.BuildDiscoveryNode(jsonArray, Channels));
	}

	private JsonNode? ReadSlotNode(string section, int channel)
	{
		return global::Display.CameraConfigConverter.BuildPayload(section, ReadEntries(section, channel))[global::Display.CameraConfigConverter.GetSuffixKey(section)]?.DeepClone();
	}

	public bool TakePendingFlag()
	{
		return false;
	}

	public string GetStatus()
	{
		byte[] data = ReadDeviceBlock();
		var (num, _, _) = DeviceBlockCodec.ParseDeviceList(data);
		// If the slot block cannot be read, a zeroed 44-byte block is used so status can still be
		// reported.
		return JsonSerializer.Serialize(DeviceBlockCodec.ParseDevice(data, ReadSlotBlock(num) ?? new byte[44]));
	}

	public void ApplySettings(string json)
	{
		EnsureConnected();
		ModeRequest request = JsonSerializer.Deserialize<ModeRequest>(json) ?? throw new ArgumentException(Resources.Messages.Ma());
		if (request.Enabled.Count > 0)
		{
			throw CreateNotSupportedError();
		}
		var settings = DeviceBlockCodec.ParseDeviceList(ReadDeviceBlock());
		// The only mode key accepted is the device's current value written as an invariant-culture
		// number. Any other key is an error rather than being ignored.
		string expectedKey = settings.Item1.ToString(CultureInfo.InvariantCulture);
		if (request.Modes.Keys.Any((string key) => key != expectedKey))
		{
			throw new ArgumentException(Resources.Messages.MB());
		}
		if (!request.Modes.TryGetValue(expectedKey, out var value))
		{
			return;
		}
		byte[] data = ReadSlotBlock(settings.Item1) ?? throw new InvalidOperationException(Resources.Messages.Mb());
		// Nothing is written when the device already reports the requested value.
		if (DeviceBlockCodec.ParseModeFromBytes(data) == value)
		{
			return;
		}
		string mode = DeviceBlockCodec.FindMatchingEntry(settings.Item3, value) ?? throw new ArgumentException(Resources.Messages.MC());
		byte[] obj = DeviceBlockCodec.BuildRecord(settings.Item1, DeviceBlockCodec.ReadSequence(data), mode);
		int num = SetDevConfig(nativeHandle, 183, int.MaxValue, obj, obj.Length);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mc(), num);
		}
		if (!WaitUntil(() => DeviceBlockCodec.ParseModeFromBytes(ReadSlotBlock(settings.Item1) ?? throw new InvalidOperationException(Resources.Messages.Mb())) == value))
		{
			throw new InvalidOperationException(Resources.Messages.MD());
		}
	}

	private byte[] ReadDeviceBlock()
	{
		EnsureConnected();
		byte[] array = new byte[1072];
		StoreInt(array, 0, array.Length);
		int returned = 0;
		int num = GetDevConfig(nativeHandle, 184, int.MaxValue, array, array.Length, ref returned);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Md(), num);
		}
		return array;
	}

	private byte[]? ReadSlotBlock(int slot)
	{
		EnsureConnected();
		byte[] obj = new byte[44];
		StoreInt(obj, 0, obj.Length);
		// The slot number goes at byte offset 4 of the 44-byte request buffer.
		StoreInt(obj, 4, slot);
		int returned = 0;
		if (GetDevConfig(nativeHandle, 183, int.MaxValue, obj, obj.Length, ref returned) >= 0)
		{
			return obj;
		}
		return null;
	}

	public string GetChannelsJson()
	{
		throw CreateNotSupportedError();
	}

	public void ApplyEnabledChannels(string json)
	{
		throw CreateNotSupportedError();
	}

	public string GetDeviceInfoJson()
	{
		EnsureConnected();
		if (TryRequest<XElement>(DelegateCache.Instance.ToXmlElement, out var element, false))
		{
			bool? enabled = BoolParser.ReadBoolElement(element, Resources.Messages.ME());
			if (enabled.HasValue)
			{
				bool value = enabled.GetValueOrDefault();
				return JsonSerializer.Serialize(BoolParser.CreateProfile(ReadSerialNumber(), value));
			}
		}
		return JsonSerializer.Serialize(StatusCodec.CreateDeviceStatus(ReadSerialNumber(), ReadStatusBlock()));
	}

	public void ApplyConfig(string json)
	{
		EnsureConnected();
		ConfigRequest request = JsonSerializer.Deserialize<ConfigRequest>(json) ?? throw new ArgumentException(Resources.Messages.Me());
		// A true result means the request was handled through that path, so the status block path
		// is skipped.
		if (WaitForBoolState(Resources.Messages.ME(), request.Enabled, Resources.Messages.MF(), false))
		{
			return;
		}
		byte[] bytes = ReadStatusBlock() ?? throw CreateNotSupportedError();
		global::Display.P2pChannels.ChannelInfo state = RunStateCodec.FindChannelByName(bytes, Resources.Messages.ME()) ?? throw CreateNotSupportedError();
		// The app state is written only when it differs, and then polled until the device reports
		// the new state.
		if (state.Running != request.Enabled)
		{
			byte[] obj = RunStateCodec.SetChannelRunning(bytes, state.Index, request.Enabled);
			int num = SetPlatformApp(nativeHandle, 0, obj, obj.Length);
			if (num < 0)
			{
				throw SdkError(Resources.Messages.Mf(), num);
			}
			if (!WaitUntil(() => ReadStatusBlock() is { } block && RunStateCodec.FindChannelByName(block, Resources.Messages.ME()) is { } current && current.Running == request.Enabled))
			{
				throw new InvalidOperationException(Resources.Messages.MF());
			}
		}
	}

	private byte[]? ReadStatusBlock()
	{
		byte[] array = new byte[2932];
		if (GetPlatformApp(nativeHandle, 1, array, array.Length) >= 0)
		{
			return array;
		}
		return null;
	}

	private string ReadSerialNumber()
	{
		byte[] array = new byte[64];
		byte[] array2 = new byte[64];
		byte[] array3 = new byte[64];
		ushort[] array4 = new ushort[1];
		ushort[] array5 = new ushort[1];
		int num = GetDeviceID(nativeHandle, array, array2, array4, array3, array5);
		// The third buffer is zeroed right after the call, so its contents do not stay in memory.
		Array.Fill(array3, (byte)0);
		string text = ((num >= 0) ? CString(array, 0, 64) : Resources.Messages.U());
		// Falls back to the stored device serial when the device returns an empty id.
		return (text.Length > 0) ? text : Device.Serial;
	}

	public void WriteUnsupported(string value)
	{
		throw CreateNotSupportedError();
	}

	public string GetDeviceStatusJson()
	{
		return JsonSerializer.Serialize(new global::D.StatusJson.ProtocolOptions(RedAlarmConfigurable: false, AlarmToneEnabled: false, Resources.Messages.MG(), BlindEnabled: false));
	}

	public string RunProbeScan(string target, Action<int>? progress)
	{
		throw CreateNotSupportedError();
	}

	public string GetSamplesJson(DateTimeOffset start, DateTimeOffset end, int limit = 200)
	{
		EnsureConnected();
		List<global::Devices.AuditEntry> list = new List<global::Devices.AuditEntry>();
		// Pages through the log at most 10 times, 20 records per query, with i passed as the page
		// index. The loop stops early once limit records have been collected.
		for (int i = 0; i < 10 && list.Count < limit; i++)
		{
			int num = NetLogQuery(nativeHandle, global::Display.SnapshotCodec.EncodeStamp(start.LocalDateTime, end.LocalDateTime, i, 20));
			if (num < 0)
			{
				throw SdkError(Resources.Messages.Mg(), num);
			}
			int num2 = WaitForStableCount();
			for (int j = 0; j < num2 && list.Count < limit; j++)
			{
				byte[] array = new byte[164];
				int num3 = NetLogGetLogfile(nativeHandle, j, array);
				if (num3 < 0)
				{
					throw SdkError(Resources.Messages.fN(), num3);
				}
				global::Devices.AuditEntry record = global::Display.SnapshotCodec.ReadSnapshotStamp(array);
				if (record != null)
				{
					list.Add(record);
				}
			}
			// A page with fewer than 20 records is taken to be the last one, so no further query
			// is sent.
			if (num2 < 20)
			{
				break;
			}
		}
		// Records are sorted newest first before trimming to limit, so page order does not decide
		// which records are kept.
		return JsonSerializer.Serialize(list.OrderByDescending(DelegateCache.Instance.GetTime).Take(limit).ToArray());
	}

	/// <summary>
	/// Waits for the device's log count to settle. It polls every 500 ms for up to 10 s and returns
	/// the total only once it is non-zero and has stayed unchanged for more than 2 s. A failed
	/// count query returns 0. On timeout it returns the last total seen, and the clamp turns the
	/// initial -1 into 0 if nothing was ever read.
	/// </summary>
	private int WaitForStableCount()
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		(int, int) last = (-1, -1);
		TimeSpan changedAt = TimeSpan.Zero;
		while (stopwatch.Elapsed < TimeSpan.FromSeconds(10.0))
		{
			int count = 0;
			int total = 0;
			if (NetLogGetLogCount(nativeHandle, ref count, ref total) < 0)
			{
				return 0;
			}
			if (count != last.Item1 || total != last.Item2)
			{
				last = (count, total);
				changedAt = stopwatch.Elapsed;
			}
			if (total > 0 && stopwatch.Elapsed - changedAt > TimeSpan.FromSeconds(2.0))
			{
				return total;
			}
			Thread.Sleep(500);
		}
		return Math.Max(0, last.Item2);
	}

	public void Reboot()
	{
		EnsureConnected();
		int num = Reboot(nativeHandle);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Jv(), num);
		}
	}

	public void SetStreaming(bool enabled)
	{
		EnsureConnected();
		int num = DefaultParaEx(nativeHandle, enabled ? (-65537) : (-1));
		if (num < 0)
		{
			throw SdkError(Resources.Messages.MH(), num);
		}
	}

	public void StartUnsupported(string value, Action<int> progress)
	{
		throw CreateNotSupportedError();
	}

	/// <summary>
	/// The slot text must parse as an integer and exist in the disk table before DiskFormat runs.
	/// It then polls every 2 s for up to 10 minutes until the slot status reaches 2 or more.
	/// Progress is only ever reported as 0 and 100.
	/// </summary>
	public void RunFirmwareUpdate(string slotText, Action<int> progress)
	{
		EnsureConnected();
		if (!int.TryParse(slotText.Trim(), out var result))
		{
			throw new ArgumentException(Resources.Messages.Mh());
		}
		_ = global::Display.SnapshotCodec.FindVolume(ReadChannelTable(), result) ?? throw new InvalidOperationException(Resources.Messages.MI());
		progress(0);
		int num = DiskFormat(nativeHandle, result, 0);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mi(), num);
		}
		Stopwatch stopwatch = Stopwatch.StartNew();
		while (stopwatch.Elapsed < TimeSpan.FromMinutes(10.0))
		{
			var state = global::Display.SnapshotCodec.FindVolume(ReadChannelTable(), result);
			if (state.HasValue && state.GetValueOrDefault().Status >= 2)
			{
				progress(100);
				return;
			}
			Thread.Sleep(2000);
		}
		throw new InvalidOperationException(Resources.Messages.MJ());
	}

	private byte[] ReadChannelTable()
	{
		EnsureConnected();
		byte[] array = new byte[5104];
		int num = NetFileGetDiskInfoEx(nativeHandle, array, 5104);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mj(), num);
		}
		return array;
	}

	public string GetDeviceInfoJson2()
	{
		EnsureConnected();
		List<RecordEntry> list = new List<RecordEntry>();
		for (int i = 1; i <= Channels; i++)
		{
			RecordEntry entry = ReadSlotInfo(i);
			if (entry != null)
			{
				list.Add(entry);
			}
		}
		return JsonSerializer.Serialize(list);
	}

	public string GetUsersJson()
	{
		EnsureConnected();
		return Resources.Messages.CS();
	}

	public string GetChannelListJson()
	{
		EnsureConnected();
		return JsonSerializer.Serialize(SchedulesCodec.ToChannelSchedules(RecordStreamFor(TimeSpan.FromSeconds(12.0))));
	}

	public string ApplyConfig(ScheduleMode config)
	{
		EnsureConnected();
		ValidateChannel(config.Slot);
		SlotWriter.ValidateEndpoint(CameraTransport.GeoVision, config);
		// Read-modify-write of the whole 872-byte slot buffer, so fields this call does not touch
		// keep their device values.
		byte[] array = ReadSlotData(ToZeroBased(config.Slot));
		RecordStore.WriteCamera(array, config);
		WriteSlotData(ToZeroBased(config.Slot), array);
		// The write is confirmed by reading the slot back, because a non-negative return alone is
		// not relied on.
		if (!WaitUntil(() => global::Display.CameraConfigCodec.IsEnabled(ReadSlotData(ToZeroBased(config.Slot))) == config.IsEnabled))
		{
			throw new InvalidOperationException(Resources.Messages.MK());
		}
		string text = config.Name.Trim();
		// An empty name or one already in place skips renaming and reports success with null.
		if (text.Length == 0 || GetChannelName(config.Slot) == text)
		{
			return null;
		}
		try
		{
			SetChannelName(config.Slot, text);
		}
		catch (InvalidOperationException)
		{
			return Resources.Messages.Mk();
		}
		// A rename that throws or does not stick yields a message rather than an exception, since
		// the slot change itself already succeeded.
		return (GetChannelName(config.Slot) == text) ? null : Resources.Messages.Mk();
	}

	public void SetPassword(PasswordRequest request)
	{
		EnsureConnected();
		ValidateChannel(request.Slot);
		byte[] array = ReadSlotData(ToZeroBased(request.Slot));
		if (!global::Display.CameraConfigCodec.IsEnabled(array))
		{
			throw new InvalidOperationException(Resources.Messages.ML());
		}
		global::Display.CameraConfigCodec.WriteSerial(array, request.Password);
		WriteSlotData(ToZeroBased(request.Slot), array);
		if (!WaitUntil(() => ReadSlotInfo(request.Slot)?.Password == request.Password))
		{
			throw new InvalidOperationException(Resources.Messages.Ml());
		}
	}

	public void StartPlayback(int slot)
	{
		EnsureConnected();
		ValidateChannel(slot);
		byte[] array = ReadSlotData(ToZeroBased(slot));
		global::Display.CameraConfigCodec.ResetCredentials(array);
		WriteSlotData(ToZeroBased(slot), array);
		if (!WaitUntil(() => !global::Display.CameraConfigCodec.IsEnabled(ReadSlotData(ToZeroBased(slot)))))
		{
			throw new InvalidOperationException(Resources.Messages.MM());
		}
	}

	public string? GetLabels(IReadOnlyList<RecordRange> ranges)
	{
		EnsureConnected();
		// Each target slot may appear only once, and empty ranges are rejected up front. This
		// happens before anything is read or written.
		if (ranges.Select(DelegateCache.Instance.GetTo).Distinct().Count() != ranges.Count || ranges.Any(DelegateCache.Instance.IsEmptyRange))
		{
			throw new ArgumentException(Resources.Messages.hX());
		}
		foreach (RecordRange item in ranges)
		{
			ValidateChannel(item.From);
			ValidateChannel(item.To);
		}
		// Every source slot is read and its new buffer built before any write. A slot that is both
		// a source and a target is therefore copied from its original contents, not from data
		// already moved into it.
		List<(RecordRange, byte[], string)> list = new List<(RecordRange, byte[], string)>();
		foreach (RecordRange item2 in ranges)
		{
			byte[] array = ReadSlotData(ToZeroBased(item2.From));
			if (!global::Display.CameraConfigCodec.IsEnabled(array))
			{
				throw new InvalidOperationException(Resources.Messages.ML());
			}
			list.Add((item2, global::Display.CameraConfigCodec.WithChannel(array, ToZeroBased(item2.To), item2.Password), GetChannelName(item2.From)));
		}
		// Source slots that no range writes into are cleared afterwards. They are collected from
		// the pre-write state.
		int[] array2 = ranges.Select(DelegateCache.Instance.GetFrom).Where((int slot) => !ranges.Any((RecordRange range) => range.To == slot)).ToArray();
		(int, byte[])[] array3 = array2.Select((int slot) =>
		{
			byte[] data = ReadSlotData(ToZeroBased(slot));
			global::Display.CameraConfigCodec.ResetCredentials(data);
			return (slot, data);
		}).ToArray();
		// The expected contents of each target are captured now, so the checks after the writes
		// compare against the original source data.
		Dictionary<int, RecordEntry> dictionary = list.ToDictionary(DelegateCache.Instance.DropName, DelegateCache.Instance.BuildEntry);
		// Targets are written first and cleared slots second. A slot that is also a target is
		// excluded from clearing, so that order never wipes moved data.
		foreach (var (range, buffer, _) in list)
		{
			WriteSlotData(ToZeroBased(range.To), buffer);
		}
		(int, byte[])[] array4 = array3;
		for (int i = 0; i < array4.Length; i++)
		{
			var (index, buffer2) = array4[i];
			WriteSlotData(ToZeroBased(index), buffer2);
		}
		foreach (var (key, value) in dictionary)
		{
			RecordEntry expectedEntry = value;
			if (!WaitUntil(() => ReadSlotInfo(key) is { } user && user.Name == expectedEntry.Name && user.IsEnabled == expectedEntry.IsEnabled && user.Password == expectedEntry.Password))
			{
				throw new InvalidOperationException($"{Resources.Messages.Mm()}{key}{Resources.Messages.bR()}");
			}
		}
		int[] array5 = array2;
		for (int i = 0; i < array5.Length; i++)
		{
			int slot = array5[i];
			if (!WaitUntil(() => ReadSlotInfo(slot) == null))
			{
				throw new InvalidOperationException($"{Resources.Messages.MN()}{slot}{Resources.Messages.bR()}");
			}
		}
		// A failed rename does not undo the moves. Only a message is returned, and null means
		// every name was applied.
		string result = null;
		foreach (var (range, _, expected) in list)
		{
			if (expected.Length != 0 && GetChannelName(range.To) != expected)
			{
				try
				{
					SetChannelName(range.To, expected);
				}
				catch (InvalidOperationException)
				{
					result = Resources.Messages.Mk();
					continue;
				}
				if (GetChannelName(range.To) != expected)
				{
					result = Resources.Messages.Mk();
				}
			}
		}
		return result;
	}

	private RecordEntry? ReadSlotInfo(int slot)
	{
		byte[] array = ReadSlotData(ToZeroBased(slot));
		if (!global::Display.CameraConfigCodec.IsEnabled(array))
		{
			return null;
		}
		int? num = GetChannelHandle(ToZeroBased(slot));
		bool? enabled = num.HasValue ? num.GetValueOrDefault() == 1 : null;
		return RecordStore.ReadCamera(slot, array, GetChannelName(slot), enabled);
	}

	private byte[] ReadSlotData(int index)
	{
		EnsureConnected();
		byte[] array = new byte[872];
		// The zero-based index is also stamped into the first 4 bytes of the buffer, alongside
		// being passed as an argument.
		BitConverter.GetBytes(index).CopyTo(array, 0);
		int num = GetDigitalChannelConfig(nativeHandle, index, 0, array, array.Length);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mn(), num);
		}
		return array;
	}

	private void WriteSlotData(int index, byte[] buffer)
	{
		EnsureConnected();
		// Restamps the index, so a buffer read from one slot can be written to another, as
		// GetLabels does.
		BitConverter.GetBytes(index).CopyTo(buffer, 0);
		int num = SetDigitalChannelConfig(nativeHandle, index, 1, buffer, buffer.Length);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.MO(), num);
		}
	}

	/// <summary>
	/// Polls the condition every 500 ms and gives up once more than 5 s have passed after a failed
	/// check. The condition always runs at least once, and an exception it throws is not caught
	/// here, so it ends the wait.
	/// </summary>
	private static bool WaitUntil(Func<bool> condition)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		while (!condition())
		{
			if (stopwatch.Elapsed > TimeSpan.FromSeconds(5.0))
			{
				return false;
			}
			Thread.Sleep(500);
		}
		return true;
	}

	public string GetStatusJson()
	{
		EnsureConnected();
		if (TryRequest<XElement>(DelegateCache.Instance.ToXmlNode, out var xElement, true))
		{
			bool? enabled = BoolParser.ReadBoolElement(xElement, Resources.Messages.Mo());
			if (enabled.HasValue)
			{
				bool value = enabled.GetValueOrDefault();
				return JsonSerializer.Serialize(new AccessResponse(value, true, Array.Empty<AccessItem>(), false));
			}
		}
		throw CreateNotSupportedError();
	}

	public void ApplyOverride(bool enabled)
	{
		EnsureConnected();
		if (!WaitForBoolState(Resources.Messages.Mo(), enabled, Resources.Messages.MP(), true))
		{
			throw CreateNotSupportedError();
		}
	}

	public void SaveChannelMapping(DeviceSetting setting)
	{
		throw CreateNotSupportedError();
	}

	public void SetTunerCount(string value)
	{
		throw CreateNotSupportedError();
	}

	public string RegisterDevice(string address, string userName, string password)
	{
		throw CreateNotSupportedError();
	}

	public string ListUsers()
	{
		EnsureConnected();
		int count = 0;
		int num = GetUserNum(nativeHandle, ref count);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mp(), num);
		}
		List<UserEntry> list = new List<UserEntry>();
		for (int i = 0; i < count; i++)
		{
			byte[] array = new byte[64];
			byte[] array2 = new byte[64];
			int rights = 0;
			int num2 = GetUserInfo(nativeHandle, i, array, array2, ref rights);
			// The second buffer is zeroed before the error check, so it is cleared on failure too.
			Array.Fill(array2, (byte)0);
			if (num2 < 0)
			{
				throw SdkError(Resources.Messages.MQ(), num2);
			}
			string text = CString(array, 0, 64);
			// Entries with an empty name are skipped, not reported.
			if (text.Length > 0)
			{
				list.Add(new UserEntry(text, text, global::Display.SnapshotCodec.DescribeCode(rights)));
			}
		}
		return JsonSerializer.Serialize(list);
	}

	public void AddUser(SensorState user)
	{
		EnsureConnected();
		UserValidator.Validate(user.Name, user.Password);
		int num = AddUser(nativeHandle, user.Name.Trim(), user.Password, global::Display.SnapshotCodec.ParseLevel(user.Role));
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mq(), num);
		}
	}

	public void RemoveUser(SensorState user)
	{
		EnsureConnected();
		string text = user.Name.Trim();
		// This name, compared case-insensitively after trimming, can never be removed.
		if (string.Equals(text, Resources.Messages.MR(), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(Resources.Messages.Mr());
		}
		int num = DelUser(nativeHandle, text);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.MS(), num);
		}
	}

	public void ChangePassword(SensorState user)
	{
		EnsureConnected();
		UserValidator.Validate(user.Name, user.Password);
		int num = ModifyPwd(nativeHandle, user.Name.Trim(), user.Password);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Ms(), num);
		}
	}

	public string ListRoles()
	{
		EnsureConnected();
		return JsonSerializer.Serialize(ChannelMapper.Roles);
	}

	public void UpdateUser(SensorState user)
	{
		throw CreateNotSupportedError();
	}

	public string? GetUserDetails(SensorState user)
	{
		EnsureConnected();
		return JsonSerializer.Serialize(ChannelMapper.GrantedChannels(ReadUserRecord(ValidateName(user.Name)), Channels));
	}

	public void SetUserRights(SensorState user)
	{
		EnsureConnected();
		var rights = user.Rights ?? throw new ArgumentException(Resources.Messages.gB());
		string text = ValidateName(user.Name);
		// The same reserved name also refuses rights changes.
		if (string.Equals(text, Resources.Messages.MR(), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(Resources.Messages.MT());
		}
		// Rights are sent in batches of 10 channel entries per call.
		foreach ((int, uint[])[] chunk in ChannelMapper.ComputeGrantUpdates(ReadUserRecord(text), rights, Channels).Chunk(10))
		{
			byte[] array4 = global::Display.SnapshotCodec.EncodeEntries(chunk);
			int num = ModifyUserAuthority(nativeHandle, text, array4, array4.Length);
			if (num < 0)
			{
				throw SdkError(Resources.Messages.Mt(), num);
			}
		}
		// Verification compares only channels that have rights, with enabled permissions sorted by
		// name, so the order the device lists them in does not matter.
		if (!WaitUntil(() => ChannelMapper.GrantedChannels(ReadUserRecord(text), Channels).Select(channel => new
		{
			a = channel.a,
			Enabled = channel.Enabled,
			b = string.Join(",", from permission in channel.b
				orderby permission.Permission.ToString()
				select permission.Permission.ToString())
		}).SequenceEqual(rights.Where(right => right.b.Any()).Select(right => new
		{
			a = right.Channel,
			Enabled = right.Channel <= Channels,
			b = string.Join(",", from permission in right.b
				where permission.Enabled
				orderby permission.Permission.ToString()
				select permission.Permission.ToString())
		}))))
		{
			throw new InvalidOperationException(Resources.Messages.MU());
		}
	}

	private byte[] ReadUserRecord(string name)
	{
		byte[] array = new byte[544];
		// The first 4 bytes carry the buffer length, 544, before the query.
		BitConverter.GetBytes(array.Length).CopyTo(array, 0);
		int num = GetUserAuthority(nativeHandle, name, array, array.Length);
		if (num < 0)
		{
			throw SdkError(Resources.Messages.Mu(), num);
		}
		return array;
	}

	private static string ValidateName(string name)
	{
		string text = name.Trim();
		// Names must be 1 to 32 characters after trimming.
		if (text.Length < 1 || text.Length > 32)
		{
			throw new ArgumentException(Resources.Messages.MV());
		}
		return text;
	}

	public string GetChannelValue(string section, int channel = 1, bool editable = false)
	{
		EnsureConnected();
		if (editable)
		{
			if (section != Resources.Messages.Dp() && section != Resources.Messages.EJ())
			{
				throw CreateNotSupportedError();
			}
			ValidateChannel(channel);
			return global::Display.CameraConfigConverter.BuildStreamInfo(ReadEntries(section, channel)).ToJsonString();
		}
		if (section == Resources.Messages.EE())
		{
			ValidateChannel(channel);
			string cachedName;
			// A cached name is returned without querying the device.
			if ((cachedName = GetCachedName(channel)) != null)
			{
				return new JsonObject
				{
					[Resources.Messages.Do()] = cachedName
				}.ToJsonString();
			}
			byte[] array = new byte[32];
			int num = GetCustomChannelName(nativeHandle, ToZeroBased(channel), 0, array);
			if (num < 0)
			{
				throw SdkError(Resources.Messages.Mv(), num);
			}
			return new JsonObject
			{
				[Resources.Messages.Do()] = CString(array, 0, array.Length)
			}.ToJsonString();
		}
		if (section == Resources.Messages.EI())
		{
			return global::Display.SnapshotCodec.BuildVolumeJson(ReadChannelTable()).ToJsonString();
		}
		if (section == Resources.Messages.MW())
		{
			return GetConfigJson();
		}
		if (section == Resources.Messages.Mw() && !CameraOnItsOwn)
		{
			ValidateChannel(channel);
			if (TryGetJsonConfig(channel, out var config))
			{
				return config.ToJsonString();
			}
		}
		Dictionary<string, JsonObject> sections = ReadEntries(section, channel);
		return global::Display.CameraConfigConverter.BuildPayload(section, sections).ToJsonString();
	}

	public IReadOnlyDictionary<string, string> GetLabels(IReadOnlyList<LabelRequest> requests)
	{
		return new Dictionary<string, string>();
	}

	public void SetDeviceConfig(string section, int channel, string json)
	{
		EnsureConnected();
		JsonNode jsonNode = JsonNodeParser.Parse(json) ?? throw new InvalidOperationException(Resources.Messages.MX());
		if (section == Resources.Messages.Mx())
		{
			throw CreateNotSupportedError();
		}
		if (section == Resources.Messages.MW())
		{
			PostJsonConfig(jsonNode.AsObject());
			return;
		}
		if (section == Resources.Messages.Mw() && !CameraOnItsOwn && AcquireSession(true) != null)
		{
			ValidateChannel(channel);
			SetJsonConfig(channel, jsonNode.AsObject());
			return;
		}
		if (section == Resources.Messages.EE())
		{
			ValidateChannel(channel);
			string text = global::Display.CameraConfigConverter.NodeToString(jsonNode[Resources.Messages.Do()]).Trim();
			// Channel names must be 1 to 31 characters after trimming.
			if (text.Length > 31 || text.Length == 0)
			{
				throw new ArgumentException(Resources.Messages.MY());
			}
			SetChannelName(channel, text);
			return;
		}
		Dictionary<string, JsonObject> editableSectionMap = ReadEntries(section, channel);
		// Deep copies of the sections are taken before edits are merged in, so ApplyConfiguration
		// receives both the before and the after state for each changed section.
		Dictionary<string, JsonObject> originalSections = editableSectionMap.ToDictionary(DelegateCache.Instance.GetKey, DelegateCache.Instance.CloneJson);
		foreach (string text2 in global::Display.CameraConfigConverter.ApplyChanges(section, jsonNode, editableSectionMap))
		{
			ApplyConfiguration(section, text2, channel, originalSections[text2], editableSectionMap[text2]);
		}
	}
}
