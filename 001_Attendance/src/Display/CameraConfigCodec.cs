/*
 * Maps one camera slot in a fixed byte layout to and from CameraChannel and CameraEndpoint values,
 * reading and writing integers four bytes at a time through BitConverter and text as
 * zero-terminated ASCII fields. IsEnabled and ReadCamera decide whether a slot counts as
 * configured. WriteCamera fills a caller-owned buffer in place, while WithChannel changes a copy.
 * Protocol names are stored as integer codes through ProtocolFromCode and ProtocolToCode. The
 * password field is only written or compared and is never returned by ReadCamera.
 */
using System.Net;
using System.Text;
using Devices;

namespace Display;

/// <summary>
/// Reads and writes one camera slot of a recorder configuration block: enable flag, address,
/// port, credentials, protocol code and stream URL.
/// </summary>
public static class CameraConfigCodec
{
    public const int ConfigSize = 872;
    public const string TiandyProtocol = "TIANDY";
    public const string OnvifProtocol = "ONVIF";
    public const int DefaultPort = 3000;
    public const int HttpPort = 80;

    private const int RtspPort = 554;

    private const int ChannelOffset = 0;
    private const int EnabledOffset = 4;
    private const int AddressKindOffset = 8;
    private const int RemoteChannelOffset = 12;
    private const int PortOffset = 16;
    private const int ReservedOffset = 20;
    private const int StreamFlagOffset = 24;
    private const int AddressOffset = 32;
    /// <summary>
    /// Text fields hold one byte less than their length. WriteText rejects 33 characters or more
    /// here, so an address has at most 32 characters and ends in a zero byte inside the field.
    /// </summary>
    private const int AddressLength = 33;
    private const int UserOffset = 131;
    private const int UserLength = 17;
    private const int PasswordOffset = 148;
    private const int PasswordLength = 17;
    private const int ProtocolOffset = 184;
    private const int StreamUrlOffset = 188;
    private const int StreamUrlLength = 256;

    private const int TiandyCode = 0;
    private const int OnvifCode = 1;
    private const int RtspCode = 3;

    private const int Disabled = 0;
    private const int Enabled = 1;

    public static readonly string[] SupportedProtocols =
    [
        Resources.Messages.TiandyProtocolName(),
        Resources.Messages.OnvifProtocolName(),
        Resources.Messages.RtspProtocolName(),
    ];

    /// <summary>
    /// Tiandy maps to 3000 and RTSP maps to 554. ONVIF and any unrecognised name fall through to
    /// 80.
    /// </summary>
    public static int GetPortForProtocol(string protocol)
    {
        if (protocol == Resources.Messages.TiandyProtocolName())
        {
            return DefaultPort;
        }

        return protocol == Resources.Messages.RtspProtocolName() ? RtspPort : HttpPort;
    }

    /// <summary>
    /// A slot counts as enabled only when its flag equals 1 and its trimmed address is neither
    /// empty nor the unset marker that ResetCredentials writes. A flag of 1 with a blank address
    /// still reads as disabled.
    /// </summary>
    public static bool IsEnabled(byte[] config)
    {
        var enabled = BitConverter.ToInt32(config, EnabledOffset) == Enabled;
        if (enabled)
        {
            var address = ReadTrimmed(config, AddressOffset, AddressLength);
            enabled = !(address.Length == 0 || address == Resources.Messages.UnsetAddress());
        }

        return enabled;
    }

    /// <summary>
    /// Returns null for a disabled slot or for a protocol code other than 0, 1 or 3, so a stored
    /// code of 2 hides the camera. The remote channel is stored zero-based and reported one-based,
    /// so a stored 0 becomes 1. The stream URL is filled only for RTSP, with user info removed.
    /// </summary>
    public static CameraChannel? ReadCamera(int index, byte[] config, string deviceId, bool? online)
    {
        if (!IsEnabled(config))
        {
            return null;
        }

        var protocol = ProtocolFromCode(BitConverter.ToInt32(config, ProtocolOffset));
        if (protocol == null)
        {
            return null;
        }

        var stream = protocol == Resources.Messages.RtspProtocolName()
            ? StripCredentials(ReadTrimmed(config, StreamUrlOffset, StreamUrlLength))
            : Resources.Messages.EmptyText();

        return new CameraChannel(
            index,
            deviceId,
            protocol,
            ReadTrimmed(config, AddressOffset, AddressLength),
            BitConverter.ToInt32(config, PortOffset),
            ReadTrimmed(config, UserOffset, UserLength),
            online,
            Resources.Messages.EmptyText(),
            BitConverter.ToInt32(config, RemoteChannelOffset) + 1,
            stream,
            Resources.Messages.EmptyText(),
            0);
    }

    /// <summary>
    /// Writes in place, field by field. An exception from ProtocolToCode or WriteText therefore
    /// leaves the fields written before it already changed. A RemoteChannel of 0 or less, an empty
    /// password, or a non-RTSP protocol leaves the matching stored bytes as they were.
    /// </summary>
    public static void WriteCamera(byte[] config, CameraEndpoint endpoint)
    {
        var address = endpoint.Address.Trim();
        WriteInt(config, EnabledOffset, Enabled);
        // Stores 0 for an address that parses as an IP literal and 1 for anything else, such as a
        // host name.
        WriteInt(config, AddressKindOffset, !IPAddress.TryParse(address, out _) ? 1 : 0);
        WriteInt(config, ProtocolOffset, ProtocolToCode(endpoint.Protocol));
        WriteInt(config, PortOffset, endpoint.Port);
        if (endpoint.RemoteChannel > 0)
        {
            WriteInt(config, RemoteChannelOffset, endpoint.RemoteChannel - 1);
        }

        WriteInt(config, ReservedOffset, 0);
        WriteInt(config, StreamFlagOffset, 1);
        WriteText(config, AddressOffset, AddressLength, address);
        WriteText(config, UserOffset, UserLength, endpoint.User.Trim());
        if (endpoint.Password.Length > 0)
        {
            // Skipped for an empty password because WriteSerial throws on empty input, so the
            // stored password stays unchanged.
            WriteSerial(config, endpoint.Password);
        }

        if (endpoint.Protocol == Resources.Messages.RtspProtocolName())
        {
            WriteText(config, StreamUrlOffset, StreamUrlLength, endpoint.MainStream.Trim());
        }
    }

    /// <summary>
    /// Clearing the flag and writing the unset marker makes IsEnabled fail on both of its checks.
    /// </summary>
    public static void ResetCredentials(byte[] config)
    {
        WriteInt(config, EnabledOffset, Disabled);
        WriteText(config, AddressOffset, AddressLength, Resources.Messages.UnsetAddress());
    }

    /// <summary>
    /// Works on a clone, so the caller's buffer keeps its old channel and password.
    /// </summary>
    public static byte[] WithChannel(byte[] config, int channel, string password)
    {
        var updated = (byte[])config.Clone();
        WriteInt(updated, ChannelOffset, channel);
        if (password.Length > 0)
        {
            WriteSerial(updated, password);
        }

        return updated;
    }

    public static void WriteSerial(byte[] config, string value)
    {
        if (value.Length == 0)
        {
            throw new ArgumentException(Resources.Messages.PasswordRequired());
        }

        WriteText(config, PasswordOffset, PasswordLength, value);
    }

    /// <summary>
    /// Compares the stored text up to its first zero byte, untrimmed, against the value as given.
    /// </summary>
    public static bool HasSerial(byte[] config, string value) =>
        ReadText(config, PasswordOffset, PasswordLength) == value;

    public static bool IsSameCamera(CameraChannel camera, CameraEndpoint endpoint) =>
        camera is not null && Matches(camera, endpoint.Address, endpoint.Port, endpoint.Protocol);

    public static bool IsSameCameraRecord(CameraChannel camera, CameraChannel other) =>
        camera is not null && Matches(camera, other.Address, other.Port, other.Protocol);

    /// <summary>
    /// Only the given address is trimmed, because the camera's address already comes trimmed from
    /// ReadCamera. The address compares case-insensitively; port and protocol must match exactly.
    /// </summary>
    private static bool Matches(CameraChannel camera, string address, int port, string protocol) =>
        camera.Address.Equals(address.Trim(), StringComparison.OrdinalIgnoreCase)
        && camera.Port == port
        && camera.Protocol == protocol;

    public static string? ProtocolFromCode(int code) => code switch
    {
        TiandyCode => Resources.Messages.TiandyProtocolName(),
        OnvifCode => Resources.Messages.OnvifProtocolName(),
        RtspCode => Resources.Messages.RtspProtocolName(),
        _ => null,
    };

    private static int ProtocolToCode(string protocol)
    {
        if (protocol == Resources.Messages.TiandyProtocolName())
        {
            return TiandyCode;
        }

        if (protocol == Resources.Messages.OnvifProtocolName())
        {
            return OnvifCode;
        }

        if (protocol == Resources.Messages.RtspProtocolName())
        {
            return RtspCode;
        }

        throw new ArgumentException(Resources.Messages.UnsupportedProtocol());
    }

    /// <summary>
    /// Removes user info only when an '@' follows the scheme separator and comes before the first
    /// '/'. Example: a separator at index 4 gives start 7. With '@' at 12 and '/' at 20, the result
    /// is characters 0 to 6 followed by everything from 13 on. With no separator, or an '@' only in
    /// the path, the URL comes back unchanged.
    /// </summary>
    public static string StripCredentials(string url)
    {
        var schemeIndex = url.IndexOf(Resources.Messages.SchemeSeparator(), StringComparison.Ordinal);
        if (schemeIndex < 0)
        {
            return url;
        }

        var start = schemeIndex + 3;
        var at = url.IndexOf('@', start);
        var slash = url.IndexOf('/', start);
        if (at < 0 || slash >= 0 && at >= slash)
        {
            return url;
        }

        return url.Substring(0, start) + url.Substring(at + 1);
    }

    /// <summary>
    /// Ends the text at the first zero byte within the field, or at the field's end when there is
    /// none, so a full field without a terminator is still read whole.
    /// </summary>
    private static string ReadText(byte[] buffer, int offset, int length)
    {
        var end = Array.IndexOf(buffer, (byte)0, offset, length);
        if (end < 0)
        {
            end = offset + length;
        }

        return Encoding.ASCII.GetString(buffer, offset, end - offset);
    }

    private static string ReadTrimmed(byte[] buffer, int offset, int length) =>
        ReadText(buffer, offset, length).Trim();

    private static void WriteInt(byte[] buffer, int offset, int value) =>
        BitConverter.GetBytes(value).CopyTo(buffer, offset);

    private static void WriteText(byte[] buffer, int offset, int length, string text)
    {
        if (text.Any(character => character > 127))
        {
            throw new ArgumentException(Resources.Messages.NonAsciiText());
        }

        if (text.Length >= length)
        {
            throw new ArgumentException(Resources.Messages.TextTooLong());
        }

        // Clears the whole field before copying, so a shorter value leaves no trailing bytes of a
        // longer previous one.
        Array.Clear(buffer, offset, length);
        Encoding.ASCII.GetBytes(text).CopyTo(buffer, offset);
    }
}
