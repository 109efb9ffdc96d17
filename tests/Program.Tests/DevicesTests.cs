using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Devices;
using CamDiscovery;
using Devices;
using Display;
using Stubs.RtspDevice;
using Xunit;

namespace Program.Tests;

/// <summary>001's device folders: payload codecs, rules and regions, recording search, files, RTSP and parsers.</summary>
public class DevicesTests
{
    /// <summary>
    /// Remote channel 3 is the default, so channels read back from devices can be checked against
    /// it.
    /// </summary>
    private static CameraEndpoint Endpoint(int slot, string address, int port, string protocol, int remote = 3) =>
        new(slot, "Gate", protocol, address, port, "admin", "secret12", "", "", 0, "", 0, remote);

    // ---- Recorder and camera payloads ----

    [Fact]
    public void TiandySlotBlock_WrittenThenRead_GivesTheChannelBack()
    {
        var block = new byte[CameraConfigCodec.ConfigSize];
        var endpoint = Endpoint(2, "192.0.2.10", 3000, CameraConfigCodec.SupportedProtocols[0]);
        CameraConfigCodec.WriteCamera(block, endpoint);

        var channel = CameraConfigCodec.ReadCamera(2, block, "dev", true);

        Assert.NotNull(channel);
        // The remote channel comes back as 3, the default from Endpoint.
        Assert.Equal(("192.0.2.10", 3000, "admin", 3), (channel!.Address, channel.Port, channel.User, channel.RemoteChannel));
        Assert.True(CameraConfigCodec.IsSameCamera(channel, endpoint));
        // A missing channel never matches an endpoint.
        Assert.False(CameraConfigCodec.IsSameCamera(null, endpoint));
        // A disabled block reads as no camera.
        CameraConfigCodec.ResetCredentials(block);
        Assert.Null(CameraConfigCodec.ReadCamera(2, block, "dev", true));
    }

    [Fact]
    public void RecorderChannelXml_BuiltThenParsed_GivesTheChannelBack()
    {
        var xml = ChannelConfigs.BuildChannelXml(Endpoint(5, "192.0.2.20", 8000, CameraConfigCodec.SupportedProtocols[1]));

        var channel = Assert.Single(ChannelConfigs.ParseChannels(xml, ""));

        Assert.Equal((5, "192.0.2.20", 8000, 3), (channel.Slot, channel.Address, channel.Port, channel.RemoteChannel));
        // Built XML carries no online status, so Online reads as null.
        Assert.Null(channel.Online);
        // Slot 0, a host with a space and "!", and port 70000 above 65535 are each refused.
        Assert.Throws<ArgumentException>(() => ChannelConfigs.BuildChannelXml(Endpoint(0, "192.0.2.20", 8000, "X")));
        Assert.Throws<ArgumentException>(() => ChannelConfigs.BuildChannelXml(Endpoint(5, "bad host!", 8000, "X")));
        Assert.Throws<ArgumentException>(() => ChannelConfigs.BuildChannelXml(Endpoint(5, "192.0.2.20", 70000, "X")));
    }

    [Fact]
    public void WeekSchedule_Runs()
    {
        var grid = new int[7, ScheduleCodec.SlotsPerDay];
        // Slot 32 is 08:00, which gives 15-minute slots.
        for (var slot = 32; slot < 72; slot++) grid[1, slot] = 1; // Monday 08:00-18:00
        grid[1, 72] = 3;
        grid[1, 95] = 5;
        // Each run is (value, first slot, end slot) with the end exclusive. Slot 95 is the last of
        // the day.
        Assert.Equal([(1, 32, 72), (3, 72, 73), (5, 95, 96)], ScheduleCodec.GetRuns(grid, 1));
        Assert.Empty(ScheduleCodec.GetRuns(grid, 0));
    }

    [Fact]
    public void SlotPlan_MovesLeavingSlotsFirstThenAdds()
    {
        var nvr = Guid.NewGuid();
        RecorderSlot Slot(int n) => new(nvr, n);
        var desired = new HashSet<RecorderSlot> { Slot(1), Slot(2), Slot(3) };
        // Each key is the slot a camera is in now, and each value the slot it should move to. Slot
        // 3 stays put and gives no move.
        var running = new Dictionary<RecorderSlot, RecorderSlot> { [Slot(5)] = Slot(2), [Slot(2)] = Slot(1), [Slot(3)] = Slot(3) };

        // Slot 5 leaves the plan, so it moves first; slot 1 is filled by the move from slot 2.
        Assert.Equal([new SlotTransition(Slot(5), Slot(2)), new SlotTransition(Slot(2), Slot(1))],
            SlotPlanner.PlanSlotMoves(desired, running));
        desired.Add(Slot(4));
        // A desired slot that nothing moves into is added last, with a null target.
        Assert.Equal(new SlotTransition(Slot(4), null), SlotPlanner.PlanSlotMoves(desired, running)[^1]);
        running[Slot(6)] = Slot(2);
        // Two cameras moving into slot 2 are refused.
        Assert.Throws<ArgumentException>(() => SlotPlanner.PlanSlotMoves(desired, running));
        // A move into a slot outside the desired set is refused.
        Assert.Throws<ArgumentException>(() => SlotPlanner.PlanSlotMoves(new HashSet<RecorderSlot>(), new Dictionary<RecorderSlot, RecorderSlot> { [Slot(1)] = Slot(2) }));
    }

    [Fact]
    public void SnapshotStamp_EncodesBothTimesAndClampsTheCount()
    {
        var stamp = SnapshotCodec.EncodeStamp(new DateTime(2026, 3, 4, 5, 6, 7), new DateTime(2026, 3, 4, 6, 0, 0), 9, 99);
        Assert.Equal((new DateTime(2026, 3, 4, 5, 6, 7), new DateTime(2026, 3, 4, 6, 0, 0)), (SnapshotCodec.ParseTimestamp(stamp, 12), SnapshotCodec.ParseTimestamp(stamp, 24)));
        // The count 99 is clamped to 20; the 9 is kept as written.
        Assert.Equal((20, 9), (BitConverter.ToInt32(stamp, 36), BitConverter.ToInt32(stamp, 40)));
        // Offset 0 holds no valid timestamp, so parsing gives null.
        Assert.Null(SnapshotCodec.ParseTimestamp(stamp, 0));
    }

    [Fact]
    public void P2pTable_RunningFlagsSetAndRead()
    {
        var table = new byte[P2pChannels.MinPayloadLength];
        // Each channel's name starts at its index times ChannelNameLength.
        Encoding.UTF8.GetBytes("p2p").CopyTo(table, 2 * P2pChannels.ChannelNameLength);
        Encoding.UTF8.GetBytes("cloud").CopyTo(table, 5 * P2pChannels.ChannelNameLength);

        var updated = P2pChannels.SetChannelRunning(table, 5, true);

        Assert.Equal([new P2pChannels.ChannelInfo(2, "p2p", false), new P2pChannels.ChannelInfo(5, "cloud", true)], P2pChannels.ParseChannels(updated));
        // The name lookup ignores case. The original table still reads as not running, so
        // SetChannelRunning did not change it.
        Assert.False(P2pChannels.FindChannelByName(table, "CLOUD")!.Value.Running);
        // A table shorter than MinPayloadLength gives no channels.
        Assert.Empty(P2pChannels.ParseChannels(new byte[100]));
    }

    [Fact]
    public void OnvifUsers_ParsedAndFreeIdFound()
    {
        var users = UserXml.ParseUsers("<Users><User><Username>1</Username><Level>Administrator</Level></User><User><Username>3</Username></User><User><Username></Username></User></Users>");

        // A user with an empty name is skipped.
        Assert.Equal(["1", "3"], users.Select(u => u.Id));
        // The lowest id not in use is returned.
        Assert.Equal("2", UserXml.FindFreeUserId(users));
        // With ids 1 to 32 all taken, no free id is left, so it throws.
        Assert.Throws<InvalidOperationException>(() => UserXml.FindFreeUserId(Enumerable.Range(1, 32).Select(i => new DeviceUser(i.ToString(), "", "")).ToArray()));
    }

    // ---- Rules, regions, masks ----

    [Fact]
    public void XmlRules_WrittenThenRead_GiveTheSameRules()
    {
        var spec = RuleConverters.KnownSpecs[1];
        var doc = new XElement("Root", new XElement(spec.HikList));
        var zone = new ConstraintSet(false, 4, 3, 20, RuleConverters.AreaDirections, true,
            [new DetectionZone(true, [new Point2D(0.1, 0.2), new Point2D(0.5, 0.2), new Point2D(0.3, 0.8)], "", 50)]);

        RuleConverters.WriteXmlRules(spec, doc, zone);
        var read = RuleConverters.ReadXmlRules(spec, doc, null);

        Assert.NotNull(read);
        // The rules are compared through their serialized form.
        Assert.True(RuleConverters.AreEquivalentRules(RuleConverters.SerializeRules(zone), RuleConverters.SerializeRules(read!)));
        Assert.Equal(4, read!.Slots);
        // A document without the spec's list reads as null, not as an empty set.
        Assert.Null(RuleConverters.ReadXmlRules(spec, new XElement("Root"), null));
    }

    [Fact]
    public void Rules_Validate_RejectsWrongShapes()
    {
        // Line sets take 2 points per rule and area sets 3 to 4. Each set holds at most 2 rules.
        ConstraintSet Set(bool line, params DetectionZone[] rules) => new(line, 2, line ? 2 : 3, line ? 2 : 4, [], true, rules);
        DetectionZone Rule(int points, int sensitivity = 50) => new(true, Enumerable.Range(0, points).Select(i => new Point2D(i / 10d, 0.5)).ToArray(), "", sensitivity);

        // A disabled rule with no points passes.
        RuleConverters.ValidateRules(Set(false, Rule(3), new DetectionZone(false, [], "", 0)));
        // A line rule with 3 points is refused.
        Assert.Throws<ArgumentException>(() => RuleConverters.ValidateRules(Set(true, Rule(3))));
        Assert.Throws<ArgumentException>(() => RuleConverters.ValidateRules(Set(false, Rule(5))));
        // Sensitivity 0 is refused.
        Assert.Throws<ArgumentException>(() => RuleConverters.ValidateRules(Set(false, Rule(3, 0))));
        // Three rules exceed the limit of 2.
        Assert.Throws<ArgumentException>(() => RuleConverters.ValidateRules(Set(false, Rule(3), Rule(3), Rule(3))));
        // Serialized rules are clamped into the picture and rounded to 4 decimals.
        var back = RuleConverters.DeserializeRules(RuleConverters.SerializeRules(Set(false, new DetectionZone(true, [new Point2D(0.123456, 1.3)]))));
        // 0.123456 rounds to 0.1235, and 1.3 is clamped to 1.
        Assert.Equal(new Point2D(0.1235, 1), back.Rules[0].Points[0]);
    }

    [Fact]
    public void Regions_ParseAndRescale()
    {
        // The empty entry between ";;" is skipped. Each entry reads as left, top, right, bottom.
        Assert.Equal([new ColumnEntry(0, 0, 500, 500), new ColumnEntry(100, 200, 300, 400)], RegionCodec.ParseRegions("0,0,500,500;;100,200,300,400"));
        // A right edge of 5 lies left of the left edge of 10.
        Assert.Throws<ArgumentException>(() => RegionCodec.ParseRegions("10,10,5,20"));
        // 1001 is past the 0 to 1000 range.
        Assert.Throws<ArgumentException>(() => RegionCodec.ParseRegions("0,0,1001,20"));
        // Device coordinates run from -1 to 1 with Y up; regions from 0 to 1000 with Y down.
        Assert.Equal(new ColumnEntry(100, 200, 600, 700), RegionCodec.GetBounds([(-0.8, 0.6), (0.2, -0.4), (0, 0)]));
    }

    [Fact]
    public void MotionMask_RunLengthRoundTrip()
    {
        var data = new byte[] { 1, 1, 1, 1, 0, 0, 7, 7, 7, 2 };
        Assert.Equal(data, MotionMaskCodec.RleDecode(MotionMaskCodec.RleEncode(data)));
        var grid = new bool[18, 22];
        grid[0, 0] = grid[17, 21] = grid[5, 9] = true;
        // Marks at opposite corners check that the grid is neither cut nor transposed.
        Assert.Equal(grid, MotionMaskCodec.ParseGrid(MotionMaskCodec.FormatGrid(grid)));
    }

    // ---- Recording ranges ----

    [Fact]
    public void RecordingSections_ParseAndLatestRangeBisection()
    {
        static void Date(byte[] b, int at, DateTime d)
        {
            // A date takes six Int32 values, 24 bytes in all.
            foreach (var (value, i) in new[] { d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second }.Select((v, i) => (v, i)))
                BitConverter.GetBytes(value).CopyTo(b, at + 4 * i);
        }
        var section = new byte[DateRangeParser.SectionSize * 2 + 10];
        Date(section, 0, new DateTime(2026, 1, 1)); Date(section, 24, new DateTime(2026, 1, 2));
        BitConverter.GetBytes(1).CopyTo(section, 48);
        Date(section, 52, new DateTime(2026, 1, 3)); Date(section, 76, new DateTime(2026, 1, 4));
        // A range that ends before it starts is left out.
        Date(section, 164, new DateTime(2026, 2, 5)); Date(section, 164 + 24, new DateTime(2026, 2, 1)); // end before start
        Assert.Equal([(new DateTime(2026, 1, 1), new DateTime(2026, 1, 2)), (new DateTime(2026, 1, 3), new DateTime(2026, 1, 4))],
            DateRangeParser.ParseSectionRanges(section));

        (DateTime Start, DateTime End)[] recordings = [(new DateTime(2026, 1, 1), new DateTime(2026, 1, 10, 12, 34, 56))];
        var calls = 0;
        IReadOnlyList<(DateTime Start, DateTime End)> Find(DateTime from, DateTime to, int max)
        {
            Interlocked.Increment(ref calls);
            // This fake search returns the recordings that overlap the window, capped at max.
            return recordings.Where(r => r.Start < to && r.End > from).Take(max).ToArray();
        }

        var range = DateRangeParser.FindLatestAvailableRange(Find, () => new DateTime(2026, 1, 1), new DateTime(2026, 3, 1), () => new DateTime(2026, 1, 5), 4);

        // The full recording is found, down to its seconds.
        Assert.Equal((new DateTime(2026, 1, 1), new DateTime(2026, 1, 10, 12, 34, 56)), range);
        // The calls stay bounded across a two-month window.
        Assert.InRange(calls, 3, 80);
        Assert.Equal(new DateTime(2026, 1, 1), DateRangeParser.FindEarliestStart(Find, new DateTime(2025, 1, 1), new DateTime(2026, 2, 1), 10, 5, out var done));
        Assert.True(done);
    }

    // ---- The device settings document ----

    [Fact]
    public void SettingsDocument_ReadsPathsAndRefusesUnknownKeys()
    {
        var xml = new App.Devices.CameraConfig("unknown", "<Root><Video><Width>1920</Width></Video></Root>");
        var json = new App.Devices.CameraConfig("unknown", "{\"video\":[{\"fps\":25}]}");

        Assert.True(xml.IsXml);
        // Values are read by slash-separated paths in both XML and JSON.
        Assert.Equal("1920", xml.ReadValue("Video/Width"));
        Assert.Equal("25", json.ReadValue("video/fps"));
        Assert.Empty(xml.Fields);
        // Rendering with no changes gives back the original text unchanged.
        Assert.Equal("<Root><Video><Width>1920</Width></Video></Root>", xml.Render(new Dictionary<string, string?>()));
        // The "unknown" model offers no fields, so setting any path is refused.
        Assert.Throws<ArgumentException>(() => xml.Render(new Dictionary<string, string?> { ["Video/Width"] = "1280" }));
    }

    // ---- Protected and exported files ----

    [Fact]
    public void RecorderExport_SerializedWithPassword_ReadsBackAndRefusesAWrongOne()
    {
        var export = RecorderExportFile.Build("NVR", "192.0.2.1", new DateTime(2026, 1, 1),
            [new CameraChannel(2, "Gate", "TIANDY", "192.0.2.11", 3000, "", true, "", 1, "", "", 0),
             new CameraChannel(1, "Yard", "ONVIF", "", 80, "", true, "", 1, "", "", 0)],
            [new DiscoveredCamera(2, "Maker", "Model", "192.0.2.11", "ONVIF", 80)], []);

        var bytes = RecorderExportFile.Serialize(export, "password-1");
        var back = RecorderExportFile.Deserialize(bytes, "password-1");

        // The channel with an empty address is left out.
        var camera = Assert.Single(back.Cameras);
        // Maker and model come from the discovered camera with the same slot and address.
        Assert.Equal((2, "192.0.2.11", "TIANDY", "Maker", "Model"), (camera.Slot, camera.Address, camera.Protocol, camera.Maker, camera.Model));
        Assert.ThrowsAny<Exception>(() => RecorderExportFile.Deserialize(bytes, "password-2"));
        // A password as short as "short" is refused.
        Assert.Throws<ArgumentException>(() => RecorderExportFile.Serialize(export, "short"));
        // Cameras keep a free original slot, else take the next free one; none is left for the third.
        var slots = RecorderExportFile.AssignSlots([camera, camera with { Slot = 9 }, camera with { Slot = 1 }], new HashSet<int> { 1 }, 3);
        // Slot 2 is free and kept. Slot 9 lies beyond the 3 slots, so the next free one, 3, is
        // taken. Slot 1 is taken and nothing is left, so the third gets null.
        Assert.Equal(new int?[] { 2, 3, null }, slots.Select(s => s.Slot));
    }

    [Fact]
    public void CameraSheet_FlattenedThenImported_GivesTheCamerasBack()
    {
        var export = new RecorderExport("NVR", "192.0.2.1", DateTime.UnixEpoch,
            [new CamDiscovery.CameraEntry(3, "Gate", "TIANDY", "192.0.2.12", 3000, "admin", "x", "Maker", "Model")]);
        // The header row comes first, then one row per camera.
        var rows = new List<IReadOnlyList<string>> { CameraCsvImporter.ColumnNames };
        rows.AddRange(CameraCsvImporter.Flatten(export).Select(r => r.Select(c => Convert.ToString(c, System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray()));
        // An empty trailing row must be skipped on import.
        rows.Add(new string[CameraCsvImporter.ColumnNames.Length]);

        var camera = Assert.Single(CameraCsvImporter.Import(rows.Select(r => (IReadOnlyList<string>)r.Select(c => c ?? "").ToArray()).ToArray()));

        Assert.Equal((3, "192.0.2.12", 3000, "admin", "Model"), (camera.Slot, camera.Address, camera.Port, camera.User, camera.Model));
        // A sheet whose header is not the expected columns is refused.
        Assert.Throws<InvalidDataException>(() => CameraCsvImporter.Import([["a", "b"]]));
    }

    // ---- Logs ----

    [Fact]
    public void Log_ReadRecentLines_KeepsHeaderAndNewestThatFit()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var ecdh = System.Security.Cryptography.ECDiffieHellman.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var q = ecdh.ExportParameters(false).Q;
            // The public key is passed as an uncompressed P-256 point (0x04, X, Y) in base64url
            // without padding.
            var (header, key) = RotatingLogWriter.DeriveSessionKey(
                Convert.ToBase64String([4, .. q.X!, .. q.Y!]).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
            var lines = Enumerable.Range(0, 5).Select(i => RotatingLogWriter.EncryptPayload(key, Encoding.UTF8.GetBytes("line " + i))).ToArray();
            var path = Path.Combine(folder, "log.txt");
            File.WriteAllText(path, header + "\n" + string.Join("\n", lines) + "\n");

            // The budget fits the header plus exactly two lines, each with its newline.
            var recent = RotatingLogWriter.ReadRecentLines(path, header.Length + 2 * (lines[0].Length + 1))!;

            Assert.StartsWith(header, recent);
            // The newest two lines are kept, in file order.
            Assert.True(recent.IndexOf(lines[3]) is > 0 and var at && recent.IndexOf(lines[4]) > at);
            Assert.DoesNotContain(lines[2], recent);
            // A missing file gives null.
            Assert.Null(RotatingLogWriter.ReadRecentLines(Path.Combine(folder, "none"), 100));
            File.WriteAllText(path, "not a log\n");
            // A file that does not begin with a log header gives null.
            Assert.Null(RotatingLogWriter.ReadRecentLines(path, 100));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // ---- RTSP ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ReplaySession_ProxiesAPlayerToTheCamera(bool tunnelled)
    {
        // Each packet has a 12-byte RTP header and a short payload. The second packet's timestamp
        // is 3000.
        byte[][] rtp = [[0x80, 96, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 9, 9], [0x80, 96, 0, 2, 0, 0, 0x0b, 0xb8, 0, 0, 0, 1, 8, 8, 8]];
        using var camera = new RtspDevice("v=0\r\nm=video 0 RTP/AVP 96\r\na=control:track1\r\n", rtp);
        // Tunnelled: the RTSP port refuses, so the session goes over HTTP to the web port.
        var closed = new TcpListener(System.Net.IPAddress.Loopback, 0);
        // A port is taken and released so that nothing listens on it and a connection there is
        // refused.
        closed.Start();
        var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var device = new Uri($"rtsp://127.0.0.1:{(tunnelled ? closedPort : camera.Port)}/replay");
        await using var replay = new ReplaySession(device, "", "", new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), webPort: tunnelled ? camera.Port : 0);
        replay.Start();

        using var player = new TcpClient();
        await player.ConnectAsync("127.0.0.1", replay.LocalUri.Port);
        var stream = player.GetStream();
        var local = replay.LocalUri.AbsoluteUri;
        // SETUP asks for interleaved channels 0 and 1 over TCP, so the RTP comes back on this same
        // connection.
        foreach (var request in new[] { $"DESCRIBE {local} RTSP/1.0\r\nCSeq: 1\r\n\r\n", $"SETUP {local}/track1 RTSP/1.0\r\nCSeq: 2\r\nTransport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n\r\n", $"PLAY {local} RTSP/1.0\r\nCSeq: 3\r\n\r\n" })
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request));

        // Each packet is framed as '$', channel 0 and a 16-bit length. The high byte is 0 because
        // every packet is under 256 bytes.
        var expected = rtp.SelectMany(p => (byte[])[(byte)'$', 0, 0, (byte)p.Length, .. p]).ToArray();
        var received = new byte[expected.Length];
        // The timeout makes a stalled proxy fail the test instead of hanging it.
        await stream.ReadExactlyAsync(received).AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(expected, received);
        Assert.Equal(tunnelled, replay.Tunnelled);
        Assert.Equal(2, replay.Packets);
        Assert.Equal(expected.Length, replay.Bytes);
        // The camera saw the requests on its own URL, the PLAY with the requested range.
        var seen = camera.Requests.ToArray();
        Assert.Equal(["DESCRIBE", "SETUP", "PLAY"], seen.Select(r => r.Method));
        Assert.All(seen, r => Assert.Equal(device.AbsoluteUri, r.Url));
        Assert.True(seen[2].Headers.ContainsKey("Range"));
    }

    [Fact]
    public void ChannelScanner_ChannelIds()
    {
        Assert.Equal(3, ChannelScanner.ParseChannelId(ChannelScanner.FormatChannelId(3)));
        // 65 does not round-trip, so it is out of the channel range.
        Assert.Null(ChannelScanner.ParseChannelId(ChannelScanner.FormatChannelId(65)));
        Assert.Equal(7, ChannelScanner.BuildDevice(7).Channel);
    }

    [Fact]
    public void DhavRecording_ConvertsToTransportStreamAndWav()
    {
        static byte[] Packet(byte type, int time, byte[] extension, byte[] payload)
        {
            // The layout is a 24-byte header, the extension and the payload, then an 8-byte
            // trailer of "dhav" and the length. The header holds the length at 12, a 16-bit time
            // at 20 and the extension length at 22.
            var length = 24 + extension.Length + payload.Length + 8;
            var packet = new byte[length];
            "DHAV"u8.CopyTo(packet);
            packet[4] = type;
            BitConverter.GetBytes(length).CopyTo(packet, 12);
            packet[20] = (byte)time; packet[21] = (byte)(time >> 8);
            packet[22] = (byte)extension.Length;
            extension.CopyTo(packet, 24);
            payload.CopyTo(packet, 24 + extension.Length);
            "dhav"u8.CopyTo(packet.AsSpan(length - 8));
            BitConverter.GetBytes(length).CopyTo(packet, length - 4);
            return packet;
        }
        var video = new byte[400];
        Array.Fill<byte>(video, 0x11);
        byte[] file = [.. Packet(0xFD, 100, [0x81, 0, 2, 0], video), .. Packet(0xF0, 110, [0x83, 1, 14, 0], new byte[160]), .. Packet(0xFC, 140, [], video)];

        var info = DhavReader.ParseStreamInfo(file);
        using var ts = new MemoryStream();
        using var wav = new MemoryStream();
        var frames = DhavReader.ConvertStream(new MemoryStream(file), ts, wav, info!);

        Assert.Equal(new DhavReader.StreamInfo(27, 14, 8000, 1), info);
        // Only the two video packets count as frames.
        Assert.Equal(2, frames);
        var packets = ts.ToArray().Chunk(188).ToArray();
        Assert.All(packets, p => Assert.Equal((188, 0x47), (p.Length, p[0])));
        // PAT, PMT, then each 414-byte video PES in three packets on PID 256, the first with a PCR.
        var videoPackets = packets.Where(p => ((p[1] & 0x1f) << 8 | p[2]) == 256).ToArray();
        // Each 414-byte PES is the 400-byte frame plus a 14-byte header.
        Assert.Equal(6, videoPackets.Length);
        // 0x40 is the payload-unit-start bit in byte 1, and 0x10 in the adaptation flags is the
        // PCR flag.
        Assert.Equal(0x50, videoPackets[0][1] & 0xf0 | videoPackets[0][5]);
        // Adaptation fields are subtracted from the 184-byte payloads, then the 14-byte PES
        // header.
        Assert.Equal(video.Length, videoPackets.Take(3).Sum(p => 184 - ((p[3] & 0x20) != 0 ? p[4] + 1 : 0)) - 14);
        // The audio starts 10 units (80 samples at 8 kHz) after the first frame: silence first.
        Assert.Equal(44 + (80 + 160) * 2, wav.Length);
    }

    [Fact]
    public void ProgramStream_ConvertsToTransportStreamAndWav()
    {
        static byte[] Pes(byte id, long pts, byte[] payload)
        {
            // The PTS is packed into five bytes with marker bits, as in MPEG-2 PES.
            byte[] header = [0, 0, 1, id, (byte)((8 + payload.Length) >> 8), (byte)(8 + payload.Length), 0x80, 0x80, 5,
                (byte)(0x21 | (pts >> 29) & 0x0e), (byte)(pts >> 22), (byte)(pts >> 14 | 1), (byte)(pts >> 7), (byte)(pts << 1 | 1)];
            return [.. header, .. payload];
        }
        byte[] pack = [0, 0, 1, 0xBA, 0x44, 0, 4, 0, 4, 1, 0, 0, 3, 0xF8];
        // At 90 kHz the audio PTS is 0.5 s after the first video frame, and the second frame is 40
        // ms later. The stream ends with 0xB9.
        byte[] ps = [.. pack, .. Pes(0xE0, 90000, new byte[300]), .. Pes(0xC0, 90000 + 45000, new byte[80]), .. pack, .. Pes(0xE0, 93600, new byte[50]), 0, 0, 1, 0xB9];

        using var ts = new MemoryStream();
        using var wav = new MemoryStream();

        Assert.Equal(2, MpegTsConverter.WriteTransportPackets(ps, ts, 27));
        // Two table packets, two packets for the 300-byte frame and one for the 50-byte frame.
        Assert.Equal(2 + 2 + 1, ts.Length / 188);
        Assert.True(MpegTsConverter.ExtractAudioToWav(ps, wav, 144));
        // Audio half a second after the first frame: 4000 samples of silence, then 80 decoded.
        Assert.Equal(44 + (4000 + 80) * 2, wav.Length);
        Assert.False(MpegTsConverter.ExtractAudioToWav(ps, new MemoryStream(), 8));
    }

    // ---- URLs, errors and discovery replies ----

    [Fact]
    public void StreamLinks_FormatParseAndStripCredentials()
    {
        // Surrounding spaces and user:password are both removed.
        Assert.Equal("rtsp://192.0.2.5/live", StreamCatalog.StripCredentials(" rtsp://user:pw@192.0.2.5/live "));
        Assert.Equal(("192.0.2.5", 8554, "/a/b"), StreamCatalog.ParseAddress(StreamCatalog.FormatUrl("192.0.2.5", 8554, "/a/b")));
        var config = new CaltaRio.Core.CameraConfig { Transport = CaltaRio.Core.CameraTransport.Generic, SdkHost = "192.0.2.6", RtspUrl = "rtsp://192.0.2.6/x" };
        var resolved = CameraUrls.WithResolvedUrls(config);
        // For Generic transport the device URL is empty and the RTSP URL is kept as given.
        Assert.Equal(("", "rtsp://192.0.2.6/x"), (resolved.DeviceUrl, resolved.RtspUrl));
        // Generic transport has no playback URI, so building one throws.
        Assert.Throws<InvalidOperationException>(() => CameraUrls.BuildPlaybackUri(config, 1, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(1)));
    }

    [Fact]
    public void DiscoveryReplies_ParsedDeduplicatedAndSorted()
    {
        static byte[] Reply(string address, int port, int type, string mac)
        {
            // The reply layout puts the MAC at 4, the address at 22, the name at 38, the port at
            // 124 and the type at 132.
            var packet = new byte[DiscoveryParser.RecordLength];
            Encoding.UTF8.GetBytes(mac).CopyTo(packet, 4);
            Encoding.UTF8.GetBytes(address).CopyTo(packet, 22);
            Encoding.UTF8.GetBytes("cam").CopyTo(packet, 38);
            BitConverter.GetBytes(port).CopyTo(packet, 124);
            BitConverter.GetBytes(type).CopyTo(packet, 132);
            return packet;
        }

        // The duplicate .9, the reply with "not-ip", the one of type 0 and the 843-byte record all
        // give no entry. A port of 0 comes out as 3000.
        var devices = DiscoveryParser.ParseCameras([
            Reply("192.0.2.10", 0, 19, ""), Reply("192.0.2.9", 0, 4, "aa:bb:cc:00:00:09"), Reply("192.0.2.10", 0, 4, "aa:bb:cc:00:00:10"),
            Reply("192.0.2.9", 0, 4, "aa:bb:cc:00:00:09"), Reply("not-ip", 80, 4, ""), Reply("192.0.2.11", 0, 0, ""), new byte[843]]);

        // Tiandy and ONVIF replies of one address fold into the Tiandy entry; .9 sorts before .10.
        Assert.Equal([("192.0.2.9", 3000, "aa:bb:cc:00:00:09"), ("192.0.2.10", 3000, "aa:bb:cc:00:00:10")],
            devices.Select(d => (d.Address, d.Port, d.Mac)));
    }

    [Fact]
    public void ReleaseManifest_DownloadUrlEscapesTheFileName()
    {
        var info = new UpdateInfo("1.2.3", "a b/c.zip", new string('a', 64), 10, "", []);
        // The "/" in the file name is escaped, so it cannot add a path segment.
        Assert.EndsWith("/a%20b%2Fc.zip", ReleaseCatalog.BuildDownloadUrl(info, "https://127.0.0.1/r"));
        // Broken JSON gives a null Info rather than throwing.
        Assert.Null(ReleaseCatalog.ParseManifest("{not json").Info);
    }

    // ---- Machine profile (the settings window and the first start grade the machine) ----

    [Fact]
    public void HardwareReport_GradesTheMachineAndPrefersADiscreteCard()
    {
        const long GiB = 1L << 30;
        var integrated = new DeviceDiscovery.GpuInfo("iGPU", 2 * GiB, HardwareReport.IntelVendorId, false, 0);
        var discrete = new DeviceDiscovery.GpuInfo("dGPU", 4 * GiB, HardwareReport.NvidiaVendorId, true, 1);
        // Reported memory a little under 8 GiB still clears the floor; fewer than 4 threads does not.
        Assert.Equal(CaltaRio.Core.MachineLevel.Balanced, HardwareReport.GetMachineLevel(new HardwareSnapshot([integrated], 7 * GiB + GiB * 6 / 10, 8)));
        // Two threads give Light even with a discrete card and 32 GiB.
        Assert.Equal(CaltaRio.Core.MachineLevel.Light, HardwareReport.GetMachineLevel(new HardwareSnapshot([discrete], 32 * GiB, 2)));
        // A discrete card with 16 GiB and 8 threads gives Strong; the same machine with only the
        // integrated card gives Balanced.
        Assert.Equal(CaltaRio.Core.MachineLevel.Strong, HardwareReport.GetMachineLevel(new HardwareSnapshot([integrated, discrete], 16 * GiB, 8)));
        Assert.Equal(CaltaRio.Core.MachineLevel.Balanced, HardwareReport.GetMachineLevel(new HardwareSnapshot([integrated], 16 * GiB, 8)));
        // An entry with adapter -1 is passed over despite its 8 GiB, so the first discrete card is
        // chosen.
        Assert.Same(discrete, HardwareReport.SelectPrimaryCard(new HardwareSnapshot([integrated, discrete, discrete with { Adapter = -1, DedicatedBytes = 8 * GiB }], 16 * GiB, 8)));
        Assert.False(HardwareReport.IsUsableAdapter(HardwareReport.MicrosoftVendorId, 4 * GiB));
        // An AMD card is refused at one byte under 1 GiB.
        Assert.False(HardwareReport.IsUsableAdapter(HardwareReport.AmdVendorId, GiB - 1));
    }
}
