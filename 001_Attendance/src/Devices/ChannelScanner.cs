/*
 * Finds the channel number inside an RTSP stream URL, swaps other numbers into it, and probes a
 * recorder to learn which channels carry video. MatchChannel tries five URL patterns in turn and
 * records where the digits sit; FindChannel and ReplaceChannelInUrl reuse that position.
 * ProbeAsync describes the given URL and then each other channel from 1 to 64 over one
 * RtspSession. If all 64 claim video, SearchChannelsAsync re-checks them in parallel batches of
 * eight, each on its own session, by waiting for real media frames. RtspSession keeps one TCP
 * connection, a request counter and an authorization callback, and reconnects lazily after Close.
 */
namespace Devices;

using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;


/// <summary>Builds and reads the channel ids of an RTSP recorder's streams and probes which of its channels answer with video.</summary>
public static partial class ChannelScanner
{
	public const int MaxChannels = 64;

	private const string ChannelIdPrefix = "rtsp-ch:";

	public const string RecorderName = "rtsp-recorder";

	/// <summary>
	/// Per-request verdict. Video means ClassifyResponse found the media line and Missing covers
	/// any other answer. Refused means a 401 survived the authorization retry. Silent means two
	/// attempts ended in a transport error, a timeout or a malformed reply.
	/// </summary>
	internal enum Answer
	{
		Video,
		Missing,
		Refused,
		Silent
	}

	/// <summary>
	/// Overall result of ProbeAsync: WrongPassword comes from a Refused first answer and NoAnswer
	/// from a Silent one. Otherwise it is Found or NoChannels, depending on whether any channel was
	/// collected.
	/// </summary>
	public enum Outcome
	{
		Found,
		WrongPassword,
		NoAnswer,
		NoChannels
	}

	/// <summary>
	/// Start and Length locate the channel digits in the trimmed URL. Width is the zero-padding
	/// width to keep: the digit count when the digits begin with 0, and 1 otherwise.
	/// </summary>
	private sealed record ChannelMatch(int Start, int Length, int Channel, int Width);

	public sealed record ScanResult(Outcome Outcome, IReadOnlyList<int> Channels);


	/// <summary>
	/// The lazy group leaves the last two digits to 0[1-9], so .../Channels/101 yields channel 1
	/// and .../Channels/1201 yields 12. The lookahead requires the end of the URL or a separator
	/// after them.
	/// </summary>
	[GeneratedRegex("/Streaming/(?:Channels|tracks)/(?<n>\\d+?)0[1-9](?=$|[/?#])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex StreamingPathPattern();


	/// <summary>
	/// A channel given as a query or path parameter, so ?channel=3 yields 3.
	/// </summary>
	[GeneratedRegex("[?&/;]channel=(?<n>\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ChannelParameterPattern();


	[GeneratedRegex("/unicast/c(?<n>\\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex UnicastPathPattern();


	[GeneratedRegex("/h26[45]Preview_(?<n>\\d+)_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex PreviewPathPattern();


	/// <summary>
	/// The loosest form is tried last; the lookahead requires a separator or the end of the URL
	/// after the digits.
	/// </summary>
	[GeneratedRegex("/ch(?<n>\\d+)(?=[/_.?]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex ChannelPathPattern();


	/// <summary>Reads the answer to a DESCRIBE request: an OK answer whose description holds a matching media line is video, anything else means that channel is missing.</summary>
	internal static Answer ClassifyResponse(int statusCode, string headers)
	{
		// Only the body is searched. One of its lines, after leading spaces, must start with the
		// resource text aVS, ignoring case; a 200 without such a line still counts as Missing.
		if (statusCode == 200 && headers.Split('\n').Any(line => line.TrimStart().StartsWith(global::Resources.Messages.aVS(), StringComparison.OrdinalIgnoreCase)))
		{
			return Answer.Video;
		}
		return Answer.Missing;
	}


	private sealed class RtspSession : IAsyncDisposable
	{
		private Uri deviceUri;

		private string user;

		private string password;

		private TimeSpan timeout;

		private TcpClient? client;

		private NetworkStream? stream;

		/// <summary>
		/// Counter for the sequence number of each request. Close does not reset it, so numbering
		/// continues on a new connection.
		/// </summary>
		private int sequence;

		/// <summary>
		/// Builds an authorization header value from method and URL. PrepareAuthorization sets it
		/// after a 401, and SendAsync then adds it to every later request.
		/// </summary>
		private Func<string, string, string>? authorization;

		public RtspSession(Uri device, string user, string password, TimeSpan each)
		{
			deviceUri = device;
			this.user = user;
			this.password = password;
			timeout = each;
		}

		public async Task<Answer> DescribeAsync(string url, CancellationToken cancellation)
		{
			// Two attempts. A transport failure, per-request timeout or malformed reply closes the
			// connection so the second attempt reconnects, and a second failure yields Silent.
			for (int attempt = 0; attempt < 2; attempt++)
			{
				try
				{
					(int status, _, string body) = await RequestAsync(global::Resources.Messages.ajd(), url, global::Resources.Messages.azy(), cancellation);
					// A 401 here has already been through the single authorization retry in
					// RequestAsync, so it is reported as Refused.
					return status == 401 ? Answer.Refused : ClassifyResponse(status, body);
				}
				catch (Exception ex) when ((ex is IOException || ex is SocketException || ex is OperationCanceledException || ex is InvalidDataException) && !cancellation.IsCancellationRequested)
				{
					Close();
					if (attempt == 1)
					{
						return Answer.Silent;
					}
				}
			}
			return Answer.Silent;
		}

		private async Task<(int Status, List<KeyValuePair<string, string>> Headers, string Body)> RequestAsync(string method, string url, string headers, CancellationToken cancellation)
		{
			(int Status, List<KeyValuePair<string, string>> Headers, string Body) response = await ExchangeAsync(method, url, headers, cancellation);
			if (response.Status != 401)
			{
				return response;
			}
			// With a header provider already in use, a new challenge is acted on only when a
			// header ajq contains azx; otherwise the 401 is returned as is.
			bool stale = authorization != null && response.Headers.Any(header => header.Key.Equals(global::Resources.Messages.ajq(), StringComparison.OrdinalIgnoreCase) && header.Value.Contains(global::Resources.Messages.azx(), StringComparison.OrdinalIgnoreCase));
			// Precedence groups this as (provider set and not stale) or preparation failed, so
			// PrepareAuthorization runs only for a first challenge or a stale one.
			if (authorization != null && !stale || !PrepareAuthorization(response.Headers))
			{
				return response;
			}
			// The request is resent once with the new header, and a second 401 is returned to the
			// caller.
			return await ExchangeAsync(method, url, headers, cancellation);
		}

		/// <summary>
		/// Goes further than DescribeAsync: after a video answer it sends two more requests and
		/// waits up to wait for an interleaved media frame on the same connection. It returns false
		/// on any failure that is not the caller's cancellation.
		/// </summary>
		public async Task<bool> HasVideoAsync(string url, TimeSpan wait, CancellationToken cancellation)
		{
			try
			{
				(int status, List<KeyValuePair<string, string>> headers, string body) = await RequestAsync(global::Resources.Messages.ajd(), url, global::Resources.Messages.azy(), cancellation);
				if (ClassifyResponse(status, body) != Answer.Video)
				{
					return false;
				}
				// Relative control paths resolve against the header ajg when it is present, else
				// against the request URL.
				string baseUrl = (headers.FirstOrDefault(header => header.Key.Equals(global::Resources.Messages.ajg(), StringComparison.OrdinalIgnoreCase)).Value ?? url).Trim();
				// Only lines after the first aVS line are searched, so a control line earlier in
				// the body is skipped.
				string control = body.Split('\n').Select(line => line.Trim()).SkipWhile(line => !line.StartsWith(global::Resources.Messages.aVS(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault(line => line.StartsWith(global::Resources.Messages.aHP(), StringComparison.OrdinalIgnoreCase))?.Substring(global::Resources.Messages.aHP().Length).Trim() ?? global::Resources.Messages.aW();
				// An empty control, or one equal to PH, means the base URL itself. One starting
				// with aHp is taken whole, and anything else is appended after the base with its
				// trailing slashes removed.
				string setupUrl = (control.Length == 0 || control == global::Resources.Messages.PH()) ? baseUrl : (control.StartsWith(global::Resources.Messages.aHp(), StringComparison.OrdinalIgnoreCase) ? control : (baseUrl.TrimEnd('/') + global::Resources.Messages.bo() + control));
				(int setupStatus, List<KeyValuePair<string, string>> setupHeaders, _) = await RequestAsync(global::Resources.Messages.ajE(), setupUrl, global::Resources.Messages.azZ(), cancellation);
				if (setupStatus != 200)
				{
					return false;
				}
				// Only the part before the first semicolon is kept as the session id.
				string session = (setupHeaders.FirstOrDefault(header => header.Key.Equals(global::Resources.Messages.ajf(), StringComparison.OrdinalIgnoreCase)).Value ?? global::Resources.Messages.aW()).Split(';')[0].Trim();
				using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
				// The wait covers both sending the next message and reading media, and the
				// caller's cancellation still stops it through the link.
				timer.CancelAfter(wait);
				// The reply to this message is not parsed; the loop below looks through everything
				// that arrives, reply text included, for a frame header.
				await SendAsync(global::Resources.Messages.aje(), baseUrl, (session.Length > 0 ? global::Resources.Messages.aUW() + session + global::Resources.Messages.aHR() : global::Resources.Messages.aW()) + global::Resources.Messages.azz(), timer.Token);
				byte[] buffer = new byte[8192];
				List<byte> received = new();
				while (true)
				{
					int read = await stream!.ReadAsync(buffer, timer.Token);
					if (read == 0)
					{
						return false;
					}
					received.AddRange(buffer.AsSpan(0, read).ToArray());
					for (int i = 0; i + 3 < received.Count; i++)
					{
						// RTSP interleaved framing: a '$' byte (36), a channel byte of 0 or 1,
						// then a nonzero 16-bit big-endian length. Bytes 24 00 05 DC, for example,
						// mark a 1500-byte frame on channel 0.
						if (received[i] == 36 && received[i + 1] <= 1 && (received[i + 2] << 8 | received[i + 3]) > 0)
						{
							return true;
						}
					}
					// Past 65536 bytes without a frame header the buffer is cut to its last four
					// bytes. This bounds memory while a header split across two reads can still be
					// found.
					if (received.Count > 65536)
					{
						received.RemoveRange(0, received.Count - 4);
					}
				}
			}
			catch (Exception ex) when ((ex is IOException || ex is SocketException || ex is OperationCanceledException || ex is InvalidDataException) && !cancellation.IsCancellationRequested)
			{
				// Timeouts from the linked timer land here as false, while the caller's own
				// cancellation is not caught and propagates.
				return false;
			}
		}

		private async Task SendAsync(string method, string url, string headers, CancellationToken cancellation)
		{
			// Connects lazily, so the first request and any request after Close open a fresh TCP
			// connection.
			if (stream == null)
			{
				client = new TcpClient();
				// Port 554, the RTSP default, is used when the URI gives no usable port.
				await client.ConnectAsync(deviceUri.Host, (deviceUri.IsDefaultPort || deviceUri.Port < 1) ? 554 : deviceUri.Port, cancellation);
				stream = client.GetStream();
			}
			// The counter is incremented before use, so the first request of a session carries 1;
			// retries and reconnects keep counting.
			StringBuilder request = new($"{method}{(global::Resources.Messages.BD())}{url}{(global::Resources.Messages.avh())}{++sequence}{(global::Resources.Messages.aHR())}{headers}{(global::Resources.Messages.auD())}");
			if (authorization != null)
			{
				// The provider is called for each request because its value depends on method and
				// URL.
				request.Append(global::Resources.Messages.aud()).Append(authorization(method, url)).Append(global::Resources.Messages.aHR());
			}
			await stream.WriteAsync(Encoding.ASCII.GetBytes(request.Append(global::Resources.Messages.aHR()).ToString()), cancellation);
		}

		private async Task<(int Status, List<KeyValuePair<string, string>> Headers, string Body)> ExchangeAsync(string method, string url, string headers, CancellationToken cancellation)
		{
			using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
			timer.CancelAfter(timeout);
			await SendAsync(method, url, headers, timer.Token);
			string[] lines = (await ReadHeaderAsync(stream!, timer.Token)).Split(global::Resources.Messages.aHR());
			string[] statusLine = lines[0].Split(' ');
			// The status line needs two or more space-separated parts, the first starting with aHS
			// and the second an integer. Anything else throws InvalidDataException, which the
			// callers treat like a transport failure.
			if (statusLine.Length < 2 || !statusLine[0].StartsWith(global::Resources.Messages.aHS(), StringComparison.Ordinal) || !int.TryParse(statusLine[1], out int status))
			{
				throw new InvalidDataException(global::Resources.Messages.BAB());
			}
			// Each line is split at its first colon only, so values containing colons stay whole.
			// Lines without a colon are dropped, and duplicate names are kept.
			List<KeyValuePair<string, string>> fields = lines.Skip(1)
				.Select(line => line.Split(':', 2))
				.Where(parts => parts.Length == 2)
				.Select(parts => new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()))
				.ToList();
			string? lengthText = fields.FirstOrDefault(field => field.Key.Equals(global::Resources.Messages.ajQ(), StringComparison.OrdinalIgnoreCase)).Value;
			// A missing or unparsable length means no body; the parsed value is clamped to the
			// range 0 to 65536.
			int length = (lengthText != null && int.TryParse(lengthText, out int parsed)) ? Math.Clamp(parsed, 0, 65536) : 0;
			byte[] body = new byte[length];
			int offset = 0;
			// Loops until exactly length bytes have arrived, since a single read may return fewer.
			while (offset < length)
			{
				int read = await stream!.ReadAsync(body.AsMemory(offset), timer.Token);
				if (read == 0)
				{
					throw new IOException(global::Resources.Messages.BAA());
				}
				offset += read;
			}
			// When a field azY contains RJ, the connection is closed after this reply so the next
			// request reconnects.
			if (fields.Any(field => field.Key.Equals(global::Resources.Messages.azY(), StringComparison.OrdinalIgnoreCase) && field.Value.Contains(global::Resources.Messages.RJ(), StringComparison.OrdinalIgnoreCase)))
			{
				Close();
			}
			return (status, fields, Encoding.UTF8.GetString(body));
		}

		private static async Task<string> ReadHeaderAsync(NetworkStream stream, CancellationToken cancellation)
		{
			List<byte> received = new(512);
			byte[] single = new byte[1];
			while (received.Count < 16384)
			{
				// Reads one byte at a time so no body bytes past the blank line are consumed;
				// ExchangeAsync reads the body from the same stream next.
				if (await stream.ReadAsync(single, cancellation) == 0)
				{
					throw new IOException(global::Resources.Messages.BAA());
				}
				received.Add(single[0]);
				int count = received.Count;
				// Stops at CR LF CR LF, the blank line that ends the header block.
				if (count >= 4 && received[count - 4] == 13 && received[count - 3] == 10 && received[count - 2] == 13 && received[count - 1] == 10)
				{
					return Encoding.ASCII.GetString(received.ToArray()).TrimEnd();
				}
			}
			// Header blocks of 16384 bytes without that blank line are rejected.
			throw new InvalidDataException(global::Resources.Messages.BAa());
		}

		private bool PrepareAuthorization(List<KeyValuePair<string, string>> headers)
		{
			// Every challenge header named ajq is handed over. A null provider means none could be
			// used, and the existing provider is left unchanged.
			Func<string, string, string>? func = DigestHeaderFactory.CreateHeaderProvider(headers.Where(header => header.Key.Equals(global::Resources.Messages.ajq(), StringComparison.OrdinalIgnoreCase)).Select(header => header.Value), user, password);
			if (func == null)
			{
				return false;
			}
			authorization = func;
			return true;
		}

		/// <summary>
		/// Disposes and clears both handles; the null stream is what makes SendAsync reconnect.
		/// </summary>
		private void Close()
		{
			stream?.Dispose();
			client?.Dispose();
			stream = null;
			client = null;
		}

		public ValueTask DisposeAsync()
		{
			Close();
			return ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// Prefixes the invariant-culture number with the resource text aja, and ParseChannelId
	/// reverses this.
	/// </summary>
	public static string FormatChannelId(int channel)
	{
		return global::Resources.Messages.aja() + channel.ToString(CultureInfo.InvariantCulture);
	}

	public static int? ParseChannelId(string? id)
	{
		// NumberStyles.None rejects signs and whitespace after the prefix, and only 1 to 64 is
		// accepted, so a suffix of 0 or 65 gives null.
		if (id == null || !id.StartsWith(global::Resources.Messages.aja(), StringComparison.Ordinal) || !int.TryParse(id.AsSpan(global::Resources.Messages.aja().Length), NumberStyles.None, CultureInfo.InvariantCulture, out var result) || result < 1 || result > 64)
		{
			return null;
		}
		return result;
	}

	/// <summary>
	/// Builds a MediaProfile for one channel, with FormatChannelId as its id and the channel number
	/// as its last argument.
	/// </summary>
	public static global::CaltaRio.Core.MediaProfile BuildDevice(int channel)
	{
		return new global::CaltaRio.Core.MediaProfile(FormatChannelId(channel), global::Resources.Messages.yo() + channel, global::Resources.Messages.YN(), 0, 0, false, global::Resources.Messages.aW(), channel);
	}

	/// <summary>
	/// Null when the URL has no recognised channel from 1 to 64.
	/// </summary>
	public static int? FindChannel(string? url)
	{
		return MatchChannel(url)?.Channel;
	}

	public static string? ReplaceChannelInUrl(string url, int channel)
	{
		if (channel < 1 || channel > 64)
		{
			return null;
		}
		ChannelMatch? match = MatchChannel(url);
		if (match == null)
		{
			return null;
		}
		// Pads to the matched width, so .../Channels/101 with channel 5 becomes .../Channels/501
		// and /ch01 with channel 7 becomes /ch07. A longer number is never truncated.
		string text = channel.ToString(CultureInfo.InvariantCulture).PadLeft(match.Width, '0');
		// The indices refer to the trimmed URL from MatchChannel, so the same trimming is applied
		// before cutting.
		return url.Trim().Substring(0, match.Start) + text + url.Trim().Substring(match.Start + match.Length);
	}

	private static ChannelMatch? MatchChannel(string? url)
	{
		string text = url?.Trim() ?? global::Resources.Messages.aW();
		// URLs that StreamCatalog.ParseAddress cannot read yield null before any pattern runs.
		if (!StreamCatalog.ParseAddress(text).HasValue)
		{
			return null;
		}
		Regex[] array = new Regex[5]
		{
			StreamingPathPattern(),
			ChannelParameterPattern(),
			UnicastPathPattern(),
			PreviewPathPattern(),
			ChannelPathPattern()
		};
		// Patterns run in array order, and each contributes only its first match. An out-of-range
		// number there moves on to the next pattern rather than to a later match of the same one.
		foreach (Regex regex in array)
		{
			Match match = regex.Match(text);
			if (match.Success)
			{
				Group group = match.Groups[global::Resources.Messages.M()];
				if (int.TryParse(group.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var result) && result >= 1 && result <= 64)
				{
					return new ChannelMatch(group.Index, group.Length, result, group.Value.StartsWith('0') ? group.Length : 1);
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Checks channels in concurrent batches of eight, each on its own session with a 4-second
	/// request timeout and 3 seconds to see media, and returns the sorted channels that streamed.
	/// </summary>
	private static async Task<List<int>> SearchChannelsAsync(string url, string user, string password, IReadOnlyList<int> channels, CancellationToken cancellation, bool stopOnGap = false)
	{
		Uri device = ParseEndpoint(url);
		(user, password) = ResolveCredentials(device, user, password);
		List<int> found = new();
		int highest = 0;
		for (int offset = 0; offset < channels.Count; offset += 8)
		{
			int[] batch = channels.Skip(offset).Take(8).ToArray();
			(int, bool)[] results = await Task.WhenAll(batch.Select(async channel =>
			{
				await using RtspSession session = new(device, user, password, TimeSpan.FromSeconds(4.0));
				return (channel, await session.HasVideoAsync(StreamCatalog.StripCredentials(ReplaceChannelInUrl(url, channel)!), TimeSpan.FromSeconds(3.0), cancellation));
			}));
			foreach ((int channel, bool _) in results.Where(result => result.Item2))
			{
				found.Add(channel);
				highest = Math.Max(highest, channel);
			}
			// With stopOnGap the search ends once the last channel of a batch is 16 or more above
			// the highest found. With channels up to 4 found, the batch ending at 24 stops it;
			// with none found, it stops after the batch ending at 16.
			if (stopOnGap && batch[batch.Length - 1] - highest >= 16)
			{
				break;
			}
		}
		found.Sort();
		return found;
	}

	public static async Task<ScanResult> ProbeAsync(string? url, string user, string password, CancellationToken cancellation, TimeSpan? timeout = null)
	{
		// A URL without a recognised channel returns NoChannels before the endpoint is validated
		// or contacted.
		ChannelMatch? match = MatchChannel(url);
		if (match == null)
		{
			return new ScanResult(Outcome.NoChannels, Array.Empty<int>());
		}
		Uri device = ParseEndpoint(url!);
		(user, password) = ResolveCredentials(device, user, password);
		await using RtspSession session = new(device, user, password, timeout ?? TimeSpan.FromSeconds(4.0));
		// The given URL is described first, on the session reused for every later channel, and its
		// answer alone decides WrongPassword or NoAnswer.
		Answer first = await session.DescribeAsync(StreamCatalog.StripCredentials(url!), cancellation);
		if (first == Answer.Refused)
		{
			return new ScanResult(Outcome.WrongPassword, Array.Empty<int>());
		}
		if (first == Answer.Silent)
		{
			return new ScanResult(Outcome.NoAnswer, Array.Empty<int>());
		}
		List<int> channels = new();
		if (first == Answer.Video)
		{
			channels.Add(match.Channel);
		}
		// Channels are tried one after another on the same connection. Missing and Silent answers
		// just skip the channel, and a Refused answer ends the loop with what was found so far.
		for (int channel = 1; channel <= 64; channel++)
		{
			if (channel == match.Channel)
			{
				continue;
			}
			Answer answer = await session.DescribeAsync(StreamCatalog.StripCredentials(ReplaceChannelInUrl(url!, channel)!), cancellation);
			if (answer == Answer.Refused)
			{
				break;
			}
			if (answer == Answer.Video)
			{
				channels.Add(channel);
			}
		}
		channels.Sort();
		// When all 64 channels claim video, the descriptions alone do not tell them apart. The
		// list is then rebuilt by SearchChannelsAsync, which requires actual media and stops on a
		// gap.
		if (channels.Count == 64)
		{
			channels = await SearchChannelsAsync(url!, user, password, Enumerable.Range(1, 64).ToArray(), cancellation, true);
		}
		return new ScanResult(channels.Count == 0 ? Outcome.NoChannels : Outcome.Found, channels);
	}

	/// <summary>
	/// The device URI of an RTSP address. The address is checked without the credentials it may
	/// carry, since ResolveCredentials reads them from the URI.
	/// </summary>
	private static Uri ParseEndpoint(string url)
	{
		global::CaltaRio.Core.EndpointPolicy.ValidateInput(StreamCatalog.StripCredentials(url), true);
		return new Uri(url.Trim());
	}

	private static (string, string) ResolveCredentials(Uri device, string user, string password)
	{
		if (device.UserInfo.Length == 0)
		{
			return (user, password);
		}
		string[] array = device.UserInfo.Split(':', 2);
		// User info in the URI overrides the credentials passed in. It is split at its first colon
		// so a password may contain colons, and both halves are percent-decoded; without a colon
		// the password is the resource text aW.
		return (Uri.UnescapeDataString(array[0]), (array.Length > 1) ? Uri.UnescapeDataString(array[1]) : global::Resources.Messages.aW());
	}
}
