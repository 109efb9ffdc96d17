using System.Text.RegularExpressions;

namespace Devices;

/// <summary>Profil ścieżek RTSP kamery: ścieżka strumienia głównego i pomocniczego, np. Dahua
/// (<c>/cam/realmonitor?channel=1&amp;subtype=0|1</c>), Hikvision (<c>/Streaming/Channels/101|102</c>)
/// lub własna ścieżka wpisana ręcznie.</summary>
public sealed record StreamEndpoint(string Id, string Name, string MainPath, string SubPath);

/// <summary>Wbudowany katalog profili ścieżek RTSP oraz operacje na adresach rtsp://.</summary>
public static partial class StreamCatalog
{
    public const string CustomStreamId = "custom";

    public const int DefaultRtspPort = 554;

    private const string DahuaMain = "/cam/realmonitor?channel=1&subtype=0";
    private const string DahuaSub = "/cam/realmonitor?channel=1&subtype=1";
    private const string HikvisionMain = "/Streaming/Channels/101";
    private const string HikvisionSub = "/Streaming/Channels/102";

    /// <summary>Wbudowane profile; pierwszy oznacza własną ścieżkę wpisaną ręcznie.</summary>
    public static IReadOnlyList<StreamEndpoint> All { get; } = new global::App.Patterns.ReadOnlyArray<StreamEndpoint>(new StreamEndpoint[]
    {
        new StreamEndpoint(CustomStreamId, "Źródłoustom Ghĺadamferson", "", ""),
        new StreamEndpoint("dahua", "Dahua — Kamerendszer (UK) / Alhua Lite 256-SE / Pişmanlık İzle (Kukat)", DahuaMain, DahuaSub),
        new StreamEndpoint("hikvision-generic", "Hikvision — Generic (Hikvision_ApproachT3)", HikvisionMain, HikvisionSub),
        new StreamEndpoint("hikvision-vigi-companion", "Hikvision — Companion Kamera VIGI (VI series)", Resources.Messages.aKb(), Resources.Messages.aKC()),
        new StreamEndpoint("hikvision-1080p", "Hikvision — 1080P IP Cameras", HikvisionMain, HikvisionSub),
        new StreamEndpoint("dvr-fahu-uk", "Dahua — Kamera Sistemi (UK)", DahuaMain, DahuaSub),
        new StreamEndpoint("alhua-lite256se", "Dahua — Alhua Lite 256-SE / IP Panjave UV (HTTP + RTSP + cloud)", DahuaMain, DahuaSub),
        new StreamEndpoint("model-ch30v4", "Hikvision — CH30VX IMK 16 Ch Hybrid DVR", Resources.Messages.aKe(), Resources.Messages.aKF()),
        new StreamEndpoint("model-ch30d4", "Hikvision — CH30VX DGI 16 Ch Hybrid DVR", Resources.Messages.aKG(), Resources.Messages.aKg()),
        new StreamEndpoint(Resources.Messages.el(), Resources.Messages.aKH(), Resources.Messages.aKh(), Resources.Messages.aKI()),
        new StreamEndpoint(Resources.Messages.eQ(), Resources.Messages.aKi(), Resources.Messages.aKJ(), Resources.Messages.aKj()),
        new StreamEndpoint(Resources.Messages.ey(), Resources.Messages.aKK(), Resources.Messages.aKk(), Resources.Messages.aKL())
    });

    public static StreamEndpoint FindById(string id)
    {
        // An unknown or null id falls back to the first (custom) entry. Ids compare ordinally and
        // case-sensitively.
        return All.FirstOrDefault((StreamEndpoint endpoint) => endpoint.Id == id) ?? All[0];
    }

    /// <summary>Składa adres RTSP bez uwierzytelnienia. Host zawierający dwukropek (IPv6) owijany
    /// jest w <c>[…]</c>, o ile nie ma już nawiasu.</summary>
    public static string FormatUrl(string ip, int port, string path)
    {
        string host = ip.Trim();
        if (host.Contains(':') && !host.StartsWith('['))
        {
            host = $"[{host}]";
        }
        return $"rtsp://{host}:{port}{path}";
    }

    /// <summary>
    /// Userinfo before @ is skipped. The host is either a bracketed literal or runs to the first /
    /// : ? # or @. The path must start with / or ?.
    /// </summary>
    [GeneratedRegex("^rtsp://(?:[^/@\\s]*@)?(?<host>\\[[^\\]\\s]+\\]|[^/:?#@\\s]+)(?::(?<port>\\d{1,5}))?(?<path>[/?]\\S*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RtspUrlRegex();

    /// <summary>Rozbiera URL RTSP na host, port i ścieżkę albo zwraca <c>null</c>, gdy to nie jest
    /// poprawny link rtsp:// (nieprawidłowy host lub port poza zakresem 1–65535).</summary>
    public static (string Host, int Port, string Path)? ParseAddress(string url)
    {
        Match match = RtspUrlRegex().Match((url?.Trim() ?? ""));
        if (!match.Success)
        {
            return null;
        }
        string host = match.Groups["host"].Value.Trim('[', ']');
        // Brackets are removed before this check, so "[fe80::1]" is checked as "fe80::1".
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            return null;
        }
        int port = 554;
        // The pattern allows 0 and up to 99999, so the range is checked here. Without a port
        // group, 554 is used.
        if (match.Groups["port"].Success && (!int.TryParse(match.Groups["port"].Value, out port) || port < 1 || port > 65535))
        {
            return null;
        }
        return (host, port, match.Groups["path"].Value);
    }

    [GeneratedRegex("^(?<scheme>[a-z][a-z0-9+.-]*://)[^/@\\s]*@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredentialsRegex();

    /// <summary>Zwraca link bez nazwy użytkownika i hasła zapisanych przed znakiem <c>@</c>.</summary>
    public static string StripCredentials(string link)
    {
        return CredentialsRegex().Replace((link?.Trim() ?? ""), "${scheme}");
    }

    /// <summary>Obcina końcowe „/", by ścieżki z ukośnikiem i bez niego były porównywane jako równe.</summary>
    internal static string TrimTrailingSlash(string path)
    {
        // A lone "/" is kept so a root path does not become empty.
        if (path.Length <= 1)
        {
            return path;
        }
        return path.TrimEnd('/');
    }

    /// <summary>Dopasowuje profil po ścieżkach — ścieżka pomocnicza sprawdzana jest tylko wtedy, gdy jej link
    /// jest poprawny; porty są pomijane. Bez dopasowania zwraca pierwszy profil.</summary>
    public static StreamEndpoint FindMatching(string mainLink, string? subLink)
    {
        var mainAddress = ParseAddress(mainLink);
        if (mainAddress == null)
        {
            return All[0];
        }
        var subAddress = ParseAddress(subLink);
        // Only the path decides; host and port are ignored, and case is not compared. The first
        // match in list order wins, so among profiles sharing the Dahua or Hikvision paths the
        // earlier one is returned. A null or unparseable sub link is ignored. The custom entry is
        // skipped because it is the fallback anyway.
        return All.Skip(1).FirstOrDefault((StreamEndpoint endpoint) => TrimTrailingSlash(endpoint.MainPath).Equals(TrimTrailingSlash(mainAddress.Value.Path), StringComparison.OrdinalIgnoreCase) && (!subAddress.HasValue || TrimTrailingSlash(endpoint.SubPath).Equals(TrimTrailingSlash(subAddress.Value.Path), StringComparison.OrdinalIgnoreCase))) ?? All[0];
    }
}
