/*
 * Reads named device and channel properties through a native camera SDK and returns each one as a
 * JSON object. ReadEntries checks the connection, splits the input into property names and maps
 * each name to the result of ReadProperty. ReadProperty turns the caller's line number into a
 * zero-based channel and then matches the name against a chain of branches. Each branch fills
 * caller-allocated byte buffers or one-element arrays through native calls on nativeHandle. A
 * negative return code becomes an SdkError, and a name that no branch matches throws the
 * not-supported error.
 */
using System.Text.Json.Nodes;
using d;
using DeviceControl;
using Resources;

namespace CaltaRio.Sdk;

public sealed partial class CameraSession2 : IPlaybackSource, IDisposable
{
	private Dictionary<string, JsonObject> ReadEntries(string input, int line)
	{
		EnsureConnected();
		// A null result from SplitNames means the input could not be split, so the whole request
		// is rejected before any native call.
		string[] names = ByteHelpers.SplitNames(input) ?? throw CreateNotSupportedError();

		// The channel is validated only when at least one name is outside KnownKeys. An empty name
		// list passes All, skips validation and produces an empty dictionary.
		if (!names.All(KnownKeys.Contains)) ValidateChannel(line);

		// Names are read one after another, and the first failing read aborts the whole call. A
		// repeated name makes ToDictionary throw ArgumentException.
		return names.ToDictionary(
			static name => name,
			name => ReadProperty(input, name, line));
	}

	private JsonObject ReadProperty(string input, string name, int line)
	{
		// The channel is computed before dispatch, so a branch that never uses it still goes
		// through ToZeroBased.
		int channel = ToZeroBased(line);

		if (name == Messages.Hf())
		{
			byte[] idBytes = new byte[64];
			byte[] serialBytes = new byte[64];
			byte[] extraBytes = new byte[64];
			ushort[] firstPort = new ushort[1];
			ushort[] secondPort = new ushort[1];

			// GetDeviceID fills three 64-byte buffers and two ports. Only the first 32 bytes of
			// serialBytes reach the result.
			int code = GetDeviceID(nativeHandle, idBytes, serialBytes, firstPort, extraBytes, secondPort);
			if (code < 0) throw SdkError(Messages.mi(), code);

			return new()
				{ [Messages.mJ()] = CString(serialBytes, 0, 32) };
		}

		if (name == Messages.Mz())
		{
			(int first, byte kind, int last) = PortFinder.ParseIdentity(Read(7, int.MaxValue, 40));

			return new()
			{
				[Messages.mj()] = first,
				[Messages.mK()] = ((char)kind).ToString(),
				[Messages.mk()] = last
			};
		}

		if (name == Messages.ma())
		{
			// The 116-byte block holds two strings, at offsets 48 (64 bytes) and 4 (32 bytes),
			// which Combine joins. It also holds ints at 36, 40 and 44, and the int at 44 is
			// passed to ConvertDuration before the one at 40.
			byte[] info = Read(100, int.MaxValue, 116);

			return new()
			{
				[Messages.mL()] = ByteHelpers.Combine(CString(info, 48, 64), CString(info, 4, 32)),
				[Messages.ml()] = BitConverter.ToInt32(info, 36),
				[Messages.mM()] = global::Display.CameraConfigConverter.ConvertDuration(BitConverter.ToInt32(info, 44), BitConverter.ToInt32(info, 40))
			};
		}

		if (name == Messages.mb())
		{
			byte[] lan = new byte[156];
			// The buffer's own length, 156, is written into its first four bytes before the call.
			BitConverter.GetBytes(lan.Length).CopyTo(lan, 0);
			int code = GetLanParam(nativeHandle, 0, lan);
			if (code < 0) throw SdkError(Messages.mm(), code);

			byte[] extra = new byte[12];
			BitConverter.GetBytes(extra.Length).CopyTo(extra, 0);
			// A second query with selector 4 fills a 12-byte buffer, again length-prefixed. Its
			// int at offset 8 becomes a boolean that is true when nonzero.
			code = GetLanParam(nativeHandle, 4, extra);
			if (code < 0) throw SdkError(Messages.mN(), code);

			return new()
			{
				[Messages.mn()] = CString(lan, 12, 16),
				[Messages.En()] = CString(lan, ExceptionTimeoutSeconds, 16),
				[Messages.mO()] = CString(lan, 44, 16),
				[Messages.mo()] = CString(lan, PollSeconds, 16),
				[Messages.mP()] = CString(lan, 76, 16),
				[Messages.mp()] = BitConverter.ToInt32(extra, 8) != 0
			};
		}

		if (name == Messages.My())
		{
			// Only the first int of the 8-byte block is returned.
			return new()
				{ [Messages.ml()] = BitConverter.ToInt32(Read(150, int.MaxValue, 8), 0) };
		}

		if (name == Messages.mc())
		{
			(int first, int second, int third, int _) = PortFinder.ParseQuad(Read(12, int.MaxValue, 32));

			return new()
			{
				[Messages.mQ()] = first,
				[Messages.KP()] = second,
				[Messages.mq()] = third
			};
		}

		if (name == Messages.EF())
		{
			byte[] first = new byte[128];
			byte[] second = new byte[128];
			byte[] third = new byte[128];
			byte[] fourth = new byte[128];
			int[] kind = new int[1];
			int[] enabled = new int[1];

			// Each of the four 128-byte buffers is decoded as a string over its full length.
			int code = GetDDNSPara(nativeHandle, first, second, third, fourth, kind, enabled);
			if (code < 0) throw SdkError(Messages.mR(), code);

			return new()
			{
				[Messages.mr()] = CString(first, 0, 128),
				[Messages.gF()] = CString(second, 0, 128),
				[Messages.mJ()] = CString(third, 0, 128),
				[Messages.mS()] = CString(fourth, 0, 128),
				[Messages.ml()] = kind[0],
				[Messages.ms()] = enabled[0] != 0
			};
		}

		if (name == Messages.md())
		{
			byte[] mail = new byte[168];
			// The buffer length, 168, is passed along with the buffer, and ParseEmailSettings
			// splits the filled block into six fields.
			int code = GetEmailAlarmEx(nativeHandle, mail, mail.Length);
			if (code < 0) throw SdkError(Messages.mT(), code);

			(string server, int port, string user, string secret, string sender, string receiver) = PortFinder.ParseEmailSettings(mail);

			return new()
			{
				[Messages.mL()] = server,
				[Messages.ml()] = port,
				[Messages.mr()] = user,
				[Messages.gF()] = secret,
				[Messages.mt()] = sender,
				[Messages.mU()] = receiver
			};
		}

		if (name == Messages.GC())
		{
			int[] enabled = new int[1];
			int[] day = new int[1];
			int[] hour = new int[1];

			int code = GetDeviceTimerReboot(nativeHandle, enabled, day, hour);
			if (code < 0) throw SdkError(Messages.mu(), code);

			return new()
			{
				[Messages.ms()] = enabled[0] != 0,
				[Messages.mV()] = day[0],
				[Messages.mv()] = hour[0]
			};
		}

		if (name == Messages.hL())
		{
			// After the channel query, the result is the int at offset 8 of the parameter buffer.
			byte[] param = PortFinder.BuildParamBuffer(1, 0);
			int code = NetFileGetChannelParam(nativeHandle, channel, 0, param);
			if (code < 0) throw SdkError(Messages.mW(), code);

			return new()
				{ [Messages.mw()] = BitConverter.ToInt32(param, 8) };
		}

		if (name == Messages.mF())
		{
			int[] first = new int[1];
			int[] second = new int[1];
			int[] third = new int[1];
			int[] fourth = new int[1];

			// The record rule is read without a channel argument, so it is the same whatever line
			// was given.
			int code = NetFileGetRecordRule(nativeHandle, first, second, third, fourth);
			if (code < 0) throw SdkError(Messages.mX(), code);

			return new()
			{
				[Messages.mx()] = first[0],
				[Messages.mY()] = second[0],
				[Messages.my()] = third[0],
				[Messages.mZ()] = fourth[0]
			};
		}

		if (name == Messages.mH())
		{
			int[] state = new int[1];
			int code = NetFileGetRecordState(nativeHandle, channel, state);
			if (code < 0) throw SdkError(Messages.mz(), code);

			return new()
				{ [Messages.NA()] = state[0] };
		}

		if (name == Messages.Ef())
		{
			JsonArray days = [];

			// One schedule is read for each day index from 0 to 6, so the result always holds
			// seven inner arrays. Each inner array has one decoded string per native buffer.
			for (int day = 0; day < 7; day += 1)
			{
				nint[] buffers = AllocateNativeBuffers();
				JsonArray entries = [];
				try
				{
					int code = NetFileGetTaskSchedule(nativeHandle, channel, day, buffers);
					if (code < 0) throw SdkError(Messages.Na(), code);

					foreach (nint pointer in buffers)
						entries.Add(PortFinder.DecodeString(ReadNativeBytes(pointer), 0));
				}
				finally
				{
					// The native buffers are freed even when SdkError is thrown, so a failing day
					// does not leak that day's allocation.
					FreeNativeBuffers(buffers);
				}

				days.Add(entries);
			}

			return new()
				{ [Messages.NB()] = days };
		}

		if (name == Messages.mf() || name == Messages.mh())
		{
			// Two property names share this branch. The OSD kind passed to GetOsdType is 1 for one
			// of them and 2 for the other.
			int kind = name == Messages.mh() ? 1 : 2;

			int[] x = new int[1];
			int[] y = new int[1];
			int[] shown = new int[1];

			int code = GetOsdType(nativeHandle, channel, kind, x, y, shown);
			if (code < 0) throw SdkError(Messages.Nb(), code);

			return new()
			{
				[Messages.NC()] = x[0],
				[Messages.Nc()] = y[0],
				[Messages.ms()] = shown[0] != 0
			};
		}

		if (name == Messages.mE())
		{
			byte[] area = new byte[16];
			int code = GetVideoCovArea(nativeHandle, channel, area, 0);
			if (code < 0) throw SdkError(Messages.ND(), code);

			int[] enabled = new int[1];
			code = GetPrivacyProtect(nativeHandle, channel, enabled);
			if (code < 0) throw SdkError(Messages.Nd(), code);

			// The 16-byte area is read as four ints, and the privacy flag from the second call is
			// added to them.
			int[] values = PortFinder.ReadInts(area);
			return new()
			{
				[Messages.NE()] = values[0],
				[Messages.Ne()] = values[1],
				[Messages.NF()] = values[2],
				[Messages.Nf()] = values[3],
				[Messages.ms()] = enabled[0] != 0
			};
		}

		if (name == Messages.mD())
		{
			byte[] video = new byte[18];
			int code = GetVideoPara(nativeHandle, channel, video);
			if (code < 0) throw SdkError(Messages.NG(), code);

			(int first, int second, int third, int fourth) = PortFinder.ParseVideoParams(video);

			return new()
			{
				[Messages.Ng()] = first,
				[Messages.NH()] = second,
				[Messages.Nh()] = third,
				[Messages.NI()] = fourth
			};
		}

		if (name == Messages.me())
		{
			int[] first = new int[1];
			int[] second = new int[1];
			int[] third = new int[1];

			int code = GetColorParam(nativeHandle, channel, first, second, third);
			if (code < 0) throw SdkError(Messages.Ni(), code);

			return new()
			{
				[Messages.fJ()] = first[0],
				[Messages.NJ()] = second[0],
				[Messages.Nj()] = third[0]
			};
		}

		if (name == Messages.ED())
		{
			int[] flip = new int[1];
			int[] mirror = new int[1];

			int code = GetSensorFlip(nativeHandle, channel, flip);
			if (code < 0) throw SdkError(Messages.NK(), code);

			code = GetSensorMirror(nativeHandle, channel, mirror);
			if (code < 0) throw SdkError(Messages.Nk(), code);

			return new()
			{
				[Messages.NL()] = flip[0] != 0,
				[Messages.Nl()] = mirror[0] != 0
			};
		}

		if (name == Messages.mA())
		{
			int[] state = new int[1];
			int code = GetReducenoiseState(nativeHandle, channel, state);
			if (code < 0) throw SdkError(Messages.NM(), code);

			return new()
				{ [Messages.ms()] = state[0] != 0 };
		}

		if (name == Messages.EH())
		{
			int[] enabled = new int[1];
			int code = GetMotionDetection(nativeHandle, channel, enabled);
			if (code < 0) throw SdkError(Messages.Nm(), code);

			JsonArray rows = [];
			// The motion grid is 18 rows by 22 columns and is read one cell per native call, 396
			// calls in all. Each row is packed into an int whose bit n is set when column n is
			// active, so active columns 0 and 3 give 9.
			for (int row = 0; row < 18; row += 1)
			{
				int mask = 0;
				for (int column = 0; column < 22; column += 1)
				{
					int[] cell = new int[1];
					code = GetMotionDetetionArea(nativeHandle, channel, column, row, cell);
					if (code < 0) throw SdkError(Messages.NN(), code);

					if (cell[0] != 0) mask |= 1 << column;
				}

				rows.Add(mask);
			}

			return new()
			{
				[Messages.ms()] = enabled[0] != 0,
				[Messages.Nn()] = rows
			};
		}

		if (name == Messages.mG())
		{
			int[] linked = new int[1];
			int code = GetMotionDecLinkRec(nativeHandle, channel, linked);
			if (code < 0) throw SdkError(Messages.NO(), code);

			return new()
				{ [Messages.No()] = linked[0] != 0 };
		}

		if (name == Messages.eA())
		{
			int[] enabled = new int[1];
			int[] linked = new int[1];

			int code = GetAlarmVideoLost(nativeHandle, channel, enabled);
			if (code < 0) throw SdkError(Messages.NP(), code);

			code = GetVideoLostLinkRec(nativeHandle, channel, linked);
			if (code < 0) throw SdkError(Messages.Np(), code);

			return new()
			{
				[Messages.ms()] = enabled[0] != 0,
				[Messages.No()] = linked[0] != 0
			};
		}

		if (name == Messages.MZ())
		{
			// The stream index is 1 only when the whole input string equals one particular
			// Messages entry, and 0 otherwise.
			int stream = input == Messages.EJ() ? 1 : 0;

			byte[] config = new byte[12];
			// The 12-byte config carries its size at offset 0 and the stream index at offset 4.
			// GetDevConfig with command 106 leaves the returned value at offset 8, and the
			// returned byte count is not used.
			BitConverter.GetBytes(12).CopyTo(config, 0);
			BitConverter.GetBytes(stream).CopyTo(config, 4);
			int returned = 0;

			int code = GetDevConfig(nativeHandle, 106, channel, config, config.Length, ref returned);
			if (code < 0) throw SdkError(Messages.NQ(), code);

			int[] sizes = new int[64];
			// count starts at the capacity, 64, and SplitPairs divides the filled array into two
			// parallel arrays.
			int[] count = [sizes.Length];
			code = GetVideoSzList(nativeHandle, channel, stream, sizes, count);
			if (code < 0) throw SdkError(Messages.Nq(), code);

			(int[] sizeIds, int[] sizeValues) = ByteHelpers.SplitPairs(sizes);

			int[] size = new int[1];
			code = GetVideoSizeEx(nativeHandle, channel, size, stream);
			if (code < 0) throw SdkError(Messages.NR(), code);

			// The current size is reported as -1 when the device's value is not among the listed
			// size ids.
			int current = sizeIds.Contains(size[0]) ? size[0] : -1;

			int[] frameRate = new int[1];
			code = GetFrameRate(nativeHandle, channel, frameRate, stream);
			if (code < 0) throw SdkError(Messages.Nr(), code);

			int[] maxRate = new int[1];
			code = GetMaxKByteRate(nativeHandle, channel, maxRate, stream);
			if (code < 0) throw SdkError(Messages.NS(), code);

			int[] encodeMode = new int[1];
			code = GetEncodeMode(nativeHandle, channel, stream, encodeMode);
			if (code < 0) throw SdkError(Messages.Ns(), code);

			int[] streamType = new int[1];
			code = GetStreamType(nativeHandle, channel, streamType, stream);
			if (code < 0) throw SdkError(Messages.NT(), code);

			return new()
			{
				[Messages.Nt()] = BitConverter.ToInt32(config, 8),
				[Messages.NU()] = current,
				[Messages.Nu()] = new JsonArray(sizeIds.Select(static value => (JsonNode)value).ToArray()),
				[Messages.NV()] = frameRate[0],
				[Messages.Nv()] = new JsonArray(sizeValues.Select(static value => (JsonNode)value).ToArray()),
				[Messages.NW()] = maxRate[0],
				[Messages.Nw()] = encodeMode[0],
				[Messages.NX()] = streamType[0]
			};
		}

		if (name == Messages.eB())
		{
			int[] enabled = new int[1];
			int code = GetAlmVideoCov(nativeHandle, channel, enabled);
			if (code < 0) throw SdkError(Messages.Nx(), code);

			return new()
				{ [Messages.ms()] = enabled[0] != 0 };
		}

		if (name == Messages.mg())
		{
			int[] linked = new int[1];
			int code = GetVideoCoverLinkRecord(nativeHandle, channel, linked);
			if (code < 0) throw SdkError(Messages.NY(), code);

			// The linked value is a bit field, and only the bit at the channel's index is
			// reported.
			return new()
				{ [Messages.No()] = PortFinder.IsBitSet(linked[0], channel) };
		}

		if (name == Messages.Mw())
		{
			// When CameraOnItsOwn is set, both values come from ReadFlag and the SDK is not
			// queried.
			if (CameraOnItsOwn)
			{
				return new()
				{
					[Messages.Ny()] = ReadFlag(2),
					[Messages.NZ()] = ReadFlag(3)
				};
			}

			int[] first = new int[1];
			int[] second = new int[1];

			// A failure here throws the not-supported error instead of SdkError. Both values are
			// normalized to the ints 1 or 0, not booleans.
			if (GetHDCamer(nativeHandle, channel, 2, first) < 0) throw CreateNotSupportedError();
			if (GetHDCamer(nativeHandle, channel, 3, second) < 0) throw CreateNotSupportedError();

			return new()
			{
				[Messages.Ny()] = first[0] != 0 ? 1 : 0,
				[Messages.NZ()] = second[0] != 0 ? 1 : 0
			};
		}

		if (name == Messages.mC())
		{
			byte[] value = new byte[4];
			// Selector 2 fills a single 4-byte int.
			int code = GetDigitalChannelConfig(nativeHandle, channel, 2, value, value.Length);
			if (code < 0) throw SdkError(Messages.Nz(), code);

			return new()
				{ [Messages.Nw()] = BitConverter.ToInt32(value, 0) };
		}

		if (name == Messages.mB())
		{
			byte[] store = new byte[304];
			int code = NetFileGetMapStoreDevice(nativeHandle, store);
			if (code < 0) throw SdkError(Messages.nA(), code);

			(string first, string second, string third, string fourth, int state) = PortFinder.ParseStoreDevice(store);

			// The first flag is true only when the parsed state is exactly 1.
			return new()
			{
				[Messages.na()] = state == 1,
				[Messages.nB()] = first,
				[Messages.nb()] = second,
				[Messages.nC()] = third,
				[Messages.gF()] = fourth
			};
		}

		if (name == Messages.mI())
		{
			int[] handling = new int[1];
			// The index comes from parsing the raw input string, not from the channel computed
			// above.
			int code = GetExceptionHandleParam(nativeHandle, ByteHelpers.ParseIndex(input), handling);
			if (code < 0) throw SdkError(Messages.nc(), code);

			return new()
				{ [Messages.nD()] = handling[0] };
		}

		throw CreateNotSupportedError();
	}
}
