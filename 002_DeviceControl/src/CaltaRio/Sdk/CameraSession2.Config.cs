/*
 * Applies one requested configuration change to a connected camera device through native SDK
 * calls, and sets up the sessions that make those calls. ApplyConfiguration picks a branch by key
 * and uses HasChanged to compare the current and desired JSON objects field by field. Most
 * branches read the device's present block, patch only the changed fields and write the block
 * back. Any negative SDK result becomes an exception from SdkError. The public constructor loads
 * and starts the native runtime once per process under PlaybackLock, while workers reuse their
 * owner's login handle and only increase the shared session counter.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using DeviceControl;
using Messages = Resources.Messages;

namespace CaltaRio.Sdk;

public sealed partial class CameraSession2 : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Each branch ends in its own return, so exactly one key is handled per call, and an unknown
    /// key reaches the throw at the end. The one-based channel is converted once and used by every
    /// per-channel call. Scope only matters for the encoder stream choice and the
    /// exception-parameter index. When a branch makes several SDK calls and one fails, the calls
    /// made before it stay applied on the device.
    /// </summary>
    private void ApplyConfiguration(string scope, string key, int channel, JsonObject current, JsonObject desired)
    {
        int sdkChannel = ToZeroBased(channel);
        if (key == Messages.Hf())
        {
            // This branch writes the header every time, with no HasChanged test. WriteChecked
            // confirms the connection before SetDevConfig.
            WriteChecked(int.MaxValue, 238, global::Display.ByteLayout.BuildHeader(global::Display.CameraConfigConverter.NodeToString(desired[Messages.mJ()])), Messages.nd());
            return;
        }
        if (key == Messages.Mz())
        {
            // This is a read-modify-write of one block. Read and Write use the same first
            // argument, so the bytes patched by WriteIntByteInt are the ones the device just
            // returned.
            byte[] block = Read(7, int.MaxValue, 40);
            var (firstValue, flag, thirdValue) = PortFinder.ParseIdentity(block);
            // Unchanged fields keep the values parsed from the block, and the middle flag is
            // always written back unchanged. A request that changes only one field therefore
            // leaves the other device value as it was.
            int first = HasChanged(current, desired, Messages.mj()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mj()]) : firstValue;
            int third = HasChanged(current, desired, Messages.mk()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mk()]) : thirdValue;
            global::Display.ByteLayout.WriteIntByteInt(block, first, flag, third);
            Write(7, int.MaxValue, block);
            return;
        }
        if (key == Messages.ma())
        {
            byte[] config = Read(100, int.MaxValue, 116);
            // The name is read and trimmed even when it is unchanged, but it only touches the
            // buffer inside the HasChanged block below.
            string name = global::Display.CameraConfigConverter.NodeToString(desired[Messages.mL()]).Trim();
            if (HasChanged(current, desired, Messages.mL()))
            {
                bool isPlain = global::Display.CameraConfigConverter.IsIPv4Address(name);
                // A name goes into only one of the two text areas, chosen by the CameraConfigConverter.IsIPv4Address
                // test. The other area is set to Messages.U(), so a value left from an earlier
                // name in the other area does not remain.
                CopyStringToBuffer(config, 4, 32, isPlain ? name : Messages.U());
                CopyStringToBuffer(config, 48, 64, isPlain ? Messages.U() : name);
            }
            if (HasChanged(current, desired, Messages.ml()))
                BitConverter.GetBytes(global::Display.CameraConfigConverter.ParseInt(desired[Messages.ml()])).CopyTo(config, 36);
            if (HasChanged(current, desired, Messages.mM()))
            {
                // The same requested interval fills two fields. Offset 44 gets interval times
                // PollSeconds, and offset 40 gets interval divided by PollSeconds. Integer
                // division gives 0 whenever interval is smaller than PollSeconds, and Math.Max
                // raises that to 1.
                int interval = global::Display.CameraConfigConverter.ParseInt(desired[Messages.mM()]);
                BitConverter.GetBytes(interval * PollSeconds).CopyTo(config, 44);
                BitConverter.GetBytes(Math.Max(1, interval / PollSeconds)).CopyTo(config, 40);
            }
            Write(100, int.MaxValue, config);
            // The block is read back after the write so the checks below compare what the device
            // actually stored with what was requested. Only fields that were asked to change are
            // checked, and a mismatch throws even though the write itself reported no error.
            byte[] check = Read(100, int.MaxValue, 116);
            int readBack = global::Display.CameraConfigConverter.ConvertDuration(BitConverter.ToInt32(check, 44), BitConverter.ToInt32(check, 40));
            if (HasChanged(current, desired, Messages.ml()) && BitConverter.ToInt32(check, 36) != global::Display.CameraConfigConverter.ParseInt(desired[Messages.ml()])
                || HasChanged(current, desired, Messages.mM()) && readBack != global::Display.CameraConfigConverter.ParseInt(desired[Messages.mM()]))
                throw new InvalidOperationException(Messages.nE());
            return;
        }
        if (key == Messages.mb())
        {
            // If any one of the five address fields changed, all five are rewritten from desired
            // and not only the changed ones. The other bytes of the 156-byte structure keep the
            // values GetLanParam returned.
            if (HasChanged(current, desired, Messages.mn()) || HasChanged(current, desired, Messages.En()) || HasChanged(current, desired, Messages.mO()) || HasChanged(current, desired, Messages.mo()) || HasChanged(current, desired, Messages.mP()))
            {
                byte[] lan = new byte[156];
                // The buffer length goes into its first four bytes before the Get call, and the
                // same buffer is handed to the Set call. Both the fixed-size LAN structure and the
                // 12-byte option structure use this pattern.
                BitConverter.GetBytes(lan.Length).CopyTo(lan, 0);
                int result = GetLanParam(nativeHandle, 0, lan);
                if (result < 0) throw SdkError(Messages.mm(), result);
                // Each CopyStringToBuffer call throws before anything is sent if its text does not
                // fit in 16 bytes with a terminating zero. A bad value therefore leaves the
                // device's LAN settings untouched.
                CopyStringToBuffer(lan, 12, 16, global::Display.CameraConfigConverter.NodeToString(desired[Messages.mn()]));
                CopyStringToBuffer(lan, ExceptionTimeoutSeconds, 16, global::Display.CameraConfigConverter.NodeToString(desired[Messages.En()]));
                CopyStringToBuffer(lan, 44, 16, global::Display.CameraConfigConverter.NodeToString(desired[Messages.mO()]));
                CopyStringToBuffer(lan, PollSeconds, 16, global::Display.CameraConfigConverter.NodeToString(desired[Messages.mo()]));
                CopyStringToBuffer(lan, 76, 16, global::Display.CameraConfigConverter.NodeToString(desired[Messages.mP()]));
                result = SetLanParam(nativeHandle, 0, lan);
                if (result < 0) throw SdkError(Messages.ne(), result);
            }
            if (HasChanged(current, desired, Messages.mp()))
            {
                byte[] option = new byte[12];
                BitConverter.GetBytes(option.Length).CopyTo(option, 0);
                int result = GetLanParam(nativeHandle, 4, option);
                if (result < 0) throw SdkError(Messages.mN(), result);
                // Only the four bytes at offset 8 are replaced, with 1 or 0 from IsTruthyValue.
                // The rest of the option structure goes back exactly as it was read.
                BitConverter.GetBytes(global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.mp()]) ? 1 : 0).CopyTo(option, 8);
                result = SetLanParam(nativeHandle, 4, option);
                if (result < 0) throw SdkError(Messages.nF(), result);
            }
            return;
        }
        if (key == Messages.mc())
        {
            byte[] settings = Read(12, int.MaxValue, 32);
            var values = PortFinder.ParseQuad(settings);
            // Each of the three values is either the parsed desired value or the matching item
            // from ParseQuad. Unchanged settings are written back with their device values.
            global::Display.ByteLayout.WriteTripleInts(settings,
                HasChanged(current, desired, Messages.mQ()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mQ()]) : values.Item1,
                HasChanged(current, desired, Messages.KP()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.KP()]) : values.Item2,
                HasChanged(current, desired, Messages.mq()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mq()]) : values.Item3);
            Write(12, int.MaxValue, settings);
            return;
        }
        if (key == Messages.EF())
        {
            // Every argument comes from desired regardless of HasChanged, so the whole record is
            // sent each time this key is applied.
            int result = SetDDNSPara(nativeHandle, global::Display.CameraConfigConverter.NodeToString(desired[Messages.mr()]), global::Display.CameraConfigConverter.NodeToString(desired[Messages.gF()]), global::Display.CameraConfigConverter.NodeToString(desired[Messages.mJ()]), global::Display.CameraConfigConverter.NodeToString(desired[Messages.mS()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.ml()]), global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
            if (result < 0) throw SdkError(Messages.nf(), result);
            return;
        }
        if (key == Messages.md())
        {
            // Passing null to WriteEmailSettings for a field leaves that field as GetEmailAlarmEx
            // filled it, so only changed fields are overwritten in the 168-byte buffer.
            byte[] email = new byte[168];
            int result = GetEmailAlarmEx(nativeHandle, email, email.Length);
            if (result < 0) throw SdkError(Messages.mT(), result);
            PortFinder.WriteEmailSettings(email,
                HasChanged(current, desired, Messages.mL()) ? global::Display.CameraConfigConverter.NodeToString(desired[Messages.mL()]) : null,
                HasChanged(current, desired, Messages.ml()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.ml()]) : (int?)null,
                HasChanged(current, desired, Messages.mr()) ? global::Display.CameraConfigConverter.NodeToString(desired[Messages.mr()]) : null,
                HasChanged(current, desired, Messages.gF()) ? global::Display.CameraConfigConverter.NodeToString(desired[Messages.gF()]) : null,
                HasChanged(current, desired, Messages.mt()) ? global::Display.CameraConfigConverter.NodeToString(desired[Messages.mt()]) : null,
                HasChanged(current, desired, Messages.mU()) ? global::Display.CameraConfigConverter.NodeToString(desired[Messages.mU()]) : null);
            result = SetEmailAlarmEx(nativeHandle, email, email.Length);
            if (result < 0) throw SdkError(Messages.nG(), result);
            return;
        }
        if (key == Messages.GC())
        {
            // Single-element arrays take the three current values from GetDeviceTimerReboot. Each
            // value is then sent back unchanged unless its desired field differs.
            int[] enabled = new int[1], day = new int[1], hour = new int[1];
            int result = GetDeviceTimerReboot(nativeHandle, enabled, day, hour);
            if (result < 0) throw SdkError(Messages.mu(), result);
            result = SetDeviceTimerReboot(nativeHandle,
                HasChanged(current, desired, Messages.ms()) ? (global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0) : enabled[0],
                HasChanged(current, desired, Messages.mV()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mV()]) : day[0],
                HasChanged(current, desired, Messages.mv()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.mv()]) : hour[0]);
            if (result < 0) throw SdkError(Messages.ng(), result);
            return;
        }
        if (key == Messages.hL())
        {
            int result = NetFileSetChannelParam(nativeHandle, sdkChannel, 0, PortFinder.BuildParamBuffer(1, global::Display.CameraConfigConverter.ParseInt(desired[Messages.mw()])));
            if (result < 0) throw SdkError(Messages.nH(), result);
            return;
        }
        if (key == Messages.mF())
        {
            int result = NetFileSetRecordRule(nativeHandle, global::Display.CameraConfigConverter.ParseInt(desired[Messages.mx()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.mY()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.my()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.mZ()]));
            if (result < 0) throw SdkError(Messages.nh(), result);
            return;
        }
        if (key == Messages.mH())
        {
            int result = NetFileManualRecord(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NA()]));
            if (result < 0) throw SdkError(Messages.nI(), result);
            return;
        }
        if (key == Messages.Ef())
        {
            // A missing or non-array schedule is treated as an empty array. ElementAtOrDefault
            // then yields null for every day, and a day counts as changed when only one side has
            // an entry.
            JsonArray wanted = desired[Messages.NB()] as JsonArray ?? new JsonArray();
            JsonArray existing = current[Messages.NB()] as JsonArray ?? new JsonArray();
            for (int day = 0; day < 7; day++)
            {
                // Only days whose entry differs are sent, one NetFileSetTaskSchedule call per day.
                // With a change on day 3 only, exactly one call is made, with day 3.
                if (JsonNode.DeepEquals(wanted.ElementAtOrDefault(day), existing.ElementAtOrDefault(day))) continue;
                // The four native buffers are allocated per day and freed in finally, so they are
                // released even when the SDK call fails and SdkError throws.
                nint[] buffers = AllocateNativeBuffers();
                try
                {
                    for (int slot = 0; slot < buffers.Length; slot++)
                        WriteNativeString(buffers[slot], global::Display.CameraConfigConverter.NodeToString(wanted.ElementAtOrDefault(day)?[slot]));
                    int result = NetFileSetTaskSchedule(nativeHandle, sdkChannel, day, buffers);
                    if (result < 0) throw SdkError(Messages.ni(), result);
                }
                finally
                {
                    FreeNativeBuffers(buffers);
                }
            }
            return;
        }
        if (key == Messages.mf() || key == Messages.mh())
        {
            // The two keys share one SDK call and differ only in the type code: 1 for
            // Messages.mh() and 2 for Messages.mf().
            int osdType = key == Messages.mh() ? 1 : 2;
            int result = SetOsdType(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NC()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nc()]), osdType, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
            if (result < 0) throw SdkError(Messages.nJ(), result);
            return;
        }
        if (key == Messages.mE())
        {
            // The area is sent as a whole: if any of the four values changed, all four come from
            // desired and are packed by BuildQuadRecord. The enable flag below is handled on its
            // own, so either call can happen without the other.
            if (HasChanged(current, desired, Messages.NE()) || HasChanged(current, desired, Messages.Ne()) || HasChanged(current, desired, Messages.NF()) || HasChanged(current, desired, Messages.Nf()))
            {
                int result = SetVideoCovArea(nativeHandle, sdkChannel, global::Display.ByteLayout.BuildQuadRecord(global::Display.CameraConfigConverter.ParseInt(desired[Messages.NE()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.Ne()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.NF()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nf()])), 0);
                if (result < 0) throw SdkError(Messages.nj(), result);
            }
            if (HasChanged(current, desired, Messages.ms()))
            {
                int result = SetPrivacyProtect(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.nK(), result);
            }
            return;
        }
        if (key == Messages.mD())
        {
            byte[] video = new byte[18];
            int result = GetVideoPara(nativeHandle, sdkChannel, video);
            if (result < 0) throw SdkError(Messages.NG(), result);
            // The four values come from the bytes GetVideoPara filled. Unchanged ones are written
            // back as read, and the same 18-byte buffer goes to SetVideoPara.
            var (first, second, third, fourth) = PortFinder.ParseVideoParams(video);
            global::Display.ByteLayout.WriteUShortQuad(video,
                HasChanged(current, desired, Messages.Ng()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.Ng()]) : first,
                HasChanged(current, desired, Messages.NH()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.NH()]) : second,
                HasChanged(current, desired, Messages.Nh()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nh()]) : third,
                HasChanged(current, desired, Messages.NI()) ? global::Display.CameraConfigConverter.ParseInt(desired[Messages.NI()]) : fourth);
            result = SetVideoPara(nativeHandle, sdkChannel, video);
            if (result < 0) throw SdkError(Messages.nk(), result);
            return;
        }
        if (key == Messages.me())
        {
            int result = SetColorParam(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.fJ()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.NJ()]), global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nj()]));
            if (result < 0) throw SdkError(Messages.nL(), result);
            return;
        }
        if (key == Messages.ED())
        {
            if (HasChanged(current, desired, Messages.NL()))
            {
                // Flip and mirror are separate calls, each made only when its own field changed.
                int result = SetSensorFlip(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.NL()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.nl(), result);
            }
            if (HasChanged(current, desired, Messages.Nl()))
            {
                int result = SetSensorMirror(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.Nl()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.nM(), result);
            }
            return;
        }
        if (key == Messages.mA())
        {
            int result = SetReducenoiseState(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
            if (result < 0) throw SdkError(Messages.nm(), result);
            return;
        }
        if (key == Messages.EH())
        {
            if (HasChanged(current, desired, Messages.ms()))
            {
                int result = SetMotionDetection(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.nN(), result);
            }
            JsonArray existingRows = current[Messages.Nn()] as JsonArray ?? new JsonArray();
            JsonArray wantedRows = desired[Messages.Nn()] as JsonArray ?? new JsonArray();
            bool areaChanged = false;
            // The grid is 18 rows by 22 columns. Each row is one integer whose bit n selects
            // column n. For example, a row value of 5 (binary 101) turns on columns 0 and 2 and
            // turns off the other 20.
            for (int row = 0; row < 18; row++)
            {
                // An unchanged row is skipped entirely. A changed row sends all 22 cells, one
                // SetMotionDetetionArea call each, so cells that were on and are now off are
                // cleared too.
                if (JsonNode.DeepEquals(wantedRows.ElementAtOrDefault(row), existingRows.ElementAtOrDefault(row))) continue;
                for (int column = 0; column < 22; column++)
                {
                    // A row index beyond the end of the desired array gives false for every
                    // column, so rows dropped from desired are cleared on the device.
                    bool selected = row < wantedRows.Count && (global::Display.CameraConfigConverter.ParseInt(wantedRows[row]) >> column & 1) == 1;
                    int result = SetMotionDetetionArea(nativeHandle, sdkChannel, column, row, selected ? 1 : 0);
                    if (result < 0) throw SdkError(Messages.nn(), result);
                    areaChanged = true;
                }
            }
            // SetMotionAreaEnable is called once after all cell updates, and only when at least
            // one row was sent.
            if (areaChanged)
            {
                int result = SetMotionAreaEnable(nativeHandle, sdkChannel);
                if (result < 0) throw SdkError(Messages.nO(), result);
            }
            return;
        }
        if (key == Messages.mG())
        {
            int result = SetMotionDecLinkRec(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.No()]) ? 1 : 0);
            if (result < 0) throw SdkError(Messages.no(), result);
            return;
        }
        if (key == Messages.eA())
        {
            if (HasChanged(current, desired, Messages.ms()))
            {
                int result = SetAlarmVideoLost(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.nP(), result);
            }
            if (HasChanged(current, desired, Messages.No()))
            {
                int result = SetVideoLostLinkRec(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.No()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.np(), result);
            }
            return;
        }
        if (key == Messages.MZ())
        {
            // The main or secondary encoder stream is chosen from scope alone, and every call in
            // this branch passes the same stream value.
            int stream = scope == Messages.EJ() ? 1 : 0;
            if (HasChanged(current, desired, Messages.Nt()))
            {
                // The 12-byte payload holds its own length (12) at offset 0, the stream at offset
                // 4 and the requested value at offset 8.
                byte[] payload = new byte[12];
                BitConverter.GetBytes(12).CopyTo(payload, 0);
                BitConverter.GetBytes(stream).CopyTo(payload, 4);
                BitConverter.GetBytes(global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nt()])).CopyTo(payload, 8);
                Write(106, sdkChannel, payload);
            }
            // Each encoder setting is sent only when it changed, in this fixed order. A failure
            // part way through leaves the earlier settings applied.
            if (HasChanged(current, desired, Messages.NU()))
            {
                int result = SetVideoSize(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NU()]), stream);
                if (result < 0) throw SdkError(Messages.nQ(), result);
            }
            if (HasChanged(current, desired, Messages.NV()))
            {
                int result = SetFrameRate(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NV()]), stream);
                if (result < 0) throw SdkError(Messages.nq(), result);
            }
            if (HasChanged(current, desired, Messages.NW()))
            {
                int result = SetMaxKByteRate(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NW()]), stream);
                if (result < 0) throw SdkError(Messages.nR(), result);
            }
            if (HasChanged(current, desired, Messages.Nw()))
            {
                int result = SetEncodeMode(nativeHandle, sdkChannel, stream, global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nw()]));
                if (result < 0) throw SdkError(Messages.nr(), result);
            }
            if (HasChanged(current, desired, Messages.NX()))
            {
                int result = SetStreamType(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.ParseInt(desired[Messages.NX()]), stream);
                if (result < 0) throw SdkError(Messages.nS(), result);
            }
            return;
        }
        if (key == Messages.eB())
        {
            if (HasChanged(current, desired, Messages.ms()))
            {
                int result = SetAlmVideoCov(nativeHandle, sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.ms()]) ? 1 : 0);
                if (result < 0) throw SdkError(Messages.ns(), result);
            }
            return;
        }
        if (key == Messages.mg())
        {
            // Nothing is read or written when the link-record flag is unchanged.
            if (!HasChanged(current, desired, Messages.No())) return;
            int[] linkRecord = new int[1];
            int result = GetVideoCoverLinkRecord(nativeHandle, sdkChannel, linkRecord);
            if (result < 0) throw SdkError(Messages.NY(), result);
            // The stored record is passed to ByteLayout.SetBit together with the channel and the new
            // flag, and the result is written back. This way the link-record state for other
            // channels is not lost.
            result = SetVideoCoverLinkRecord(nativeHandle, sdkChannel, global::Display.ByteLayout.SetBit(linkRecord[0], sdkChannel, global::Display.CameraConfigConverter.IsTruthyValue(desired[Messages.No()])));
            if (result < 0) throw SdkError(Messages.nT(), result);
            return;
        }
        if (key == Messages.Mw())
        {
            // One SDK call is made for each command/value pair that CameraConfigConverter.DiffChangedFields returns from
            // current and desired. Processing stops at the first failure, so pairs already sent
            // stay applied.
            foreach (var (command, value) in global::Display.CameraConfigConverter.DiffChangedFields(current, desired))
            {
                // A device that counts as CameraOnItsOwn gets the extended call with channel 0 and
                // the value as four bytes. Any other device gets the per-channel call with the
                // plain integer.
                int result = CameraOnItsOwn
                    ? SetHDCamerEx(nativeHandle, 0, command, BitConverter.GetBytes(value), 4)
                    : SetHDCamer(nativeHandle, sdkChannel, command, value);
                if (result < 0) throw SdkError(Messages.nt(), result);
            }
            return;
        }
        if (key == Messages.mC())
        {
            if (HasChanged(current, desired, Messages.Nw()))
            {
                // The mode integer goes to SetDigitalChannelConfig as its four bytes, with the
                // byte count passed as the length.
                byte[] mode = BitConverter.GetBytes(global::Display.CameraConfigConverter.ParseInt(desired[Messages.Nw()]));
                int result = SetDigitalChannelConfig(nativeHandle, sdkChannel, 2, mode, mode.Length);
                if (result < 0) throw SdkError(Messages.nU(), result);
            }
            return;
        }
        if (key == Messages.mB())
        {
            // The branch returns unless one of the five listed fields changed. After that, the
            // whole storage record is rebuilt from desired.
            if (!HasChanged(current, desired, Messages.na()) && !HasChanged(current, desired, Messages.nB()) && !HasChanged(current, desired, Messages.nb()) && !HasChanged(current, desired, Messages.nC()) && !HasChanged(current, desired, Messages.gF()))
                return;
            string address = global::Display.CameraConfigConverter.NodeToString(desired[Messages.nB()]).Trim();
            // The address is trimmed and must be non-empty. An empty address throws before any
            // native call, so the device's stored mapping is left as it was.
            if (address.Length == 0) throw new ArgumentException(Messages.nu());
            byte[] storage = global::Display.ByteLayout.BuildLongTextRecord(address, global::Display.CameraConfigConverter.NodeToString(desired[Messages.nb()]), global::Display.CameraConfigConverter.NodeToString(desired[Messages.nC()]), global::Display.CameraConfigConverter.NodeToString(desired[Messages.gF()]));
            int result = NetFileMapStoreDevice(nativeHandle, storage);
            if (result < 0) throw SdkError(Messages.nV(), result);
            return;
        }
        if (key == Messages.mI())
        {
            // The parameter index comes from scope through ByteHelpers.ParseIndex, not from the
            // channel argument.
            int result = SetExceptionHandleParam(nativeHandle, ByteHelpers.ParseIndex(scope), global::Display.CameraConfigConverter.ParseInt(desired[Messages.nD()]));
            if (result < 0) throw SdkError(Messages.nv(), result);
            return;
        }
        throw CreateNotSupportedError();
    }

    /// <summary>
    /// True only when the session reports exactly one channel and the device kind equals
    /// Messages.eh(). This choice selects which SDK call ApplyConfiguration uses for the per-field
    /// commands.
    /// </summary>
    private bool CameraOnItsOwn => Channels == 1 && Device.Kind == Messages.eh();

    /// <summary>
    /// Reads four bytes for a command on channel 0 through GetHDCamerEx. Any non-zero value is
    /// reduced to 1, so callers only ever see 0 or 1.
    /// </summary>
    private int ReadFlag(int command)
    {
        byte[] value = new byte[4];
        int result = GetHDCamerEx(nativeHandle, 0, command, value, value.Length);
        if (result < 0) throw SdkError(Messages.nW(), result);
        return BitConverter.ToInt32(value, 0) != 0 ? 1 : 0;
    }

    /// <summary>
    /// EnsureConnected runs before SetDevConfig, so no native write starts without a connection.
    /// The caller-supplied error text labels the SdkError on a negative result.
    /// </summary>
    private void WriteChecked(int channel, int command, byte[] data, string error)
    {
        EnsureConnected();
        int result = SetDevConfig(nativeHandle, command, channel, data, data.Length);
        if (result < 0) throw SdkError(error, result);
    }

    /// <summary>
    /// A field missing from both objects compares as equal, because both lookups give null. A field
    /// present in only one object counts as changed.
    /// </summary>
    private static bool HasChanged(JsonObject current, JsonObject desired, string key)
        => !JsonNode.DeepEquals(current[key], desired[key]);

    /// <summary>
    /// Allocates four 10-byte unmanaged buffers and fills them with zeros, since AllocHGlobal does
    /// not clear memory. The caller must pass the array to FreeNativeBuffers.
    /// </summary>
    private static nint[] AllocateNativeBuffers()
    {
        nint[] buffers = new nint[4];
        for (int index = 0; index < buffers.Length; index++)
        {
            buffers[index] = Marshal.AllocHGlobal(10);
            Marshal.Copy(new byte[10], 0, buffers[index], 10);
        }
        return buffers;
    }

    private static void FreeNativeBuffers(nint[] buffers)
    {
        // Zero pointers are skipped, so an array with empty entries can still be passed here.
        foreach (nint buffer in buffers)
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// Copies exactly 10 bytes out of an unmanaged buffer, the size AllocateNativeBuffers gives
    /// each one.
    /// </summary>
    private static byte[] ReadNativeBytes(nint buffer)
    {
        byte[] data = new byte[10];
        Marshal.Copy(buffer, data, 0, data.Length);
        return data;
    }

    /// <summary>
    /// ByteLayout.WriteTimeWindow formats the text into a 10-byte managed array first. That array
    /// is then copied whole into the unmanaged buffer, so all 10 bytes are overwritten.
    /// </summary>
    private static void WriteNativeString(nint buffer, string text)
    {
        byte[] data = new byte[10];
        global::Display.ByteLayout.WriteTimeWindow(data, 0, text);
        Marshal.Copy(data, 0, buffer, data.Length);
    }

    private static void CopyStringToBuffer(byte[] buffer, int offset, int length, string text)
    {
        // The text is trimmed and UTF-8 encoded. The byte count must be below length, so one zero
        // byte always remains. With length 16, up to 15 bytes fit, 16 throw, and the message
        // reports the 15-byte limit and the rejected text.
        byte[] bytes = Encoding.UTF8.GetBytes(text.Trim());
        if (bytes.Length >= length)
            throw new ArgumentException($"{Messages.nw()}{length - 1}{Messages.nX()}{text}");
        // The whole field is cleared before the copy, so a shorter new value leaves no bytes from
        // a longer old one.
        Array.Clear(buffer, offset, length);
        bytes.CopyTo(buffer, offset);
    }

    private readonly ConcurrentDictionary<int, string> stringCache = new();
    /// <summary>
    /// Starts at -1. Workers copy whatever value the owner holds when CreateWorker is called.
    /// </summary>
    private int nativeHandle = -1;
    private string workingDirectory = Messages.U();
    private readonly object workingDirectoryLock = new();
    private string statusText = Messages.U();
    private string infoText = Messages.U();
    private readonly object infoLock = new();
    private int channelCount = 1;
    /// <summary>
    /// Every text part of the default device info except the first is Messages.U(), until a value
    /// is assigned through the private Device setter.
    /// </summary>
    private DeviceInfo deviceInfo = new(Messages.nx(), Messages.U(), Messages.U(), Messages.U(), Messages.U());
    private readonly object deviceLock = new();
    private string lastErrorText = Messages.U();
    private string versionText = Messages.U();
    private readonly object versionLock = new();

    public CameraSession2(string runtime, string dataRoot, Action<nint, int> receive)
    {
        receiver = receive;
        deviceAddress = EnsureWorkingDirectory(dataRoot);
        // PlaybackLock makes setup and the counter change atomic across threads. Only the first
        // session loads and starts the native runtime, and later ones just increment
        // sessionCounter and return.
        lock (PlaybackLock)
        {
            if (sessionCounter > 0) { sessionCounter++; return; }
            // The runtime folder is added to the DLL search path before NativeLibrary.Load, so the
            // library's dependencies in that folder can be resolved. A zero result from
            // AddDllDirectory stops setup with an exception.
            runtime = Path.GetFullPath(runtime);
            SetDefaultDllDirectories(4096u);
            if (AddDllDirectory(runtime) == IntPtr.Zero) throw new InvalidOperationException(Messages.nY());
            NativeLibrary.Load(Path.Combine(runtime, Messages.ny()));
            byte[] initConfig = new byte[12];
            SetSDKInitConfig(3, initConfig, initConfig.Length);
            // A negative StartupV4 result throws before the notify callback is registered or the
            // counter is raised.
            if (StartupV4(0, 0, 0) < 0) throw new InvalidOperationException(Messages.nZ());
            SetNotifyFunctionV4(dataCallback, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            RunSdkTimeoutCheck();
            InitializeSdkSettings();
            // The counter is raised only after every setup step succeeds. A failed setup leaves it
            // at zero, so the next constructor runs the full setup again.
            sessionCounter++;
        }
    }

    /// <summary>
    /// A worker reuses the owner's login handle, channel count and device info instead of logging
    /// in again, and hands its own frames to receive. It still increases the shared session counter.
    /// </summary>
    private CameraSession2(CameraSession2 owner, Action<nint, int>? receive = null)
    {
        // The handle, directory, channel count and device info are taken once at creation. Later
        // reassignment of these on the owner does not reach the worker.
        parent = owner;
        receiver = receive;
        deviceAddress = owner.deviceAddress;
        nativeHandle = owner.nativeHandle;
        workingDirectory = owner.workingDirectory;
        Channels = owner.Channels;
        Device = owner.Device;
        // Workers share the same counter as full sessions, so it counts both kinds.
        lock (PlaybackLock)
            sessionCounter++;
    }

    /// <summary>
    /// Each call creates a new worker over this session's login, with its own receive callback.
    /// </summary>
    public IPlaybackSource CreateWorker(Action<nint, int> receive) => new CameraSession2(this, receive);

    public int Channels { get { return channelCount; } private set { channelCount = value; } }
    /// <summary>
    /// Channel numbers seen by callers start at 1. ApplyConfiguration converts them with
    /// ToZeroBased before passing them to the SDK.
    /// </summary>
    public int StartChannel => 1;
    public int TypeCode => 0;
    public DeviceInfo Device { get { return deviceInfo; } private set { deviceInfo = value; } }
    public string Container => Messages.nz();
    /// <summary>
    /// Interlocked.Read makes the 64-bit read atomic on every platform.
    /// </summary>
    public long NativeCallbacks => Interlocked.Read(ref loginStartTicks);

    public long LiveDecodedFrames
        => pendingUserId is uint status && GetPlayingStatus(status) == 2
            ? Math.Max(1L, Interlocked.Read(ref loginStartTicks))
            : 0L;

    /// <summary>
    /// A constant -1 for every session and worker.
    /// </summary>
    public int LastDataType => -1;
}
