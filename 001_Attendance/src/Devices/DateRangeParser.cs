/*
 * Extracts start/end date ranges from several reply shapes: fixed 164-byte binary sections, JSON
 * nodes, XML elements and flat lists of Unix timestamps. It also builds the request strings and
 * JSON that go with those replies. The search methods find the overall recorded span by calling a
 * caller-supplied find(from, to, limit) callback many times. RunInParallel and RunParallelFor fan
 * those calls out, and each worker writes only its own array slot or captured variable. Results
 * are combined only after the parallel call has returned. The binary and JSON-object parsers keep
 * a pair only when its end is strictly after its start.
 */
using Resources;
using App.Devices;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;

namespace Devices;

public static class DateRangeParser
{
	public static readonly DateTime DefaultStartDate = new DateTime(2000, 1, 1);

	public static readonly DateTime EarliestUnixDate = new DateTime(1970, 1, 2);

	public static readonly DateTime LatestSupportedDate = new DateTime(2037, 12, 31, 23, 59, 59);

	private const string DisplayDateFormat = "dd-MM-yyyy HH:mm:ss";

	/// <summary>
	/// Byte length of one binary section. ParseSectionRangesWithFlag steps by the literal 164
	/// rather than this constant, so the two must change together.
	/// </summary>
	public const int SectionSize = 164;

	public const int ShortSectionSize = 88;

	public const int CompactSectionSize = 68;

	public const string SearchEndpoint = "ContentMgmt/search";

	/// <summary>
	/// Same value as the literal 500 passed to find in FindLatestAvailableRange and
	/// BisectLatestEnd.
	/// </summary>
	private const int MaxRecords = 500;

	/// <summary>
	/// Same result as ParseSectionRangesWithFlag, with the readable-date flag discarded.
	/// </summary>
	public static IReadOnlyList<(DateTime Start, DateTime End)> ParseSectionRanges(ReadOnlySpan<byte> aa)
	{
		bool ab;
		return ParseSectionRangesWithFlag(aa, out ab);
	}

	/// <summary>
	/// Walks the buffer in whole 164-byte sections and ignores a trailing partial one, so a
	/// 400-byte buffer is read at offsets 0 and 164 only. ab becomes true if any date parsed, even
	/// when its pair is rejected, so ab can be true while the list is empty.
	/// </summary>
	public static IReadOnlyList<(DateTime Start, DateTime End)> ParseSectionRangesWithFlag(ReadOnlySpan<byte> aa, out bool ab)
	{
		List<(DateTime Start, DateTime End)> list = new List<(DateTime, DateTime)>();
		ab = false;
		for (int ad = 0; ad + 164 <= aa.Length; ad += 164)
		{
			// Each section holds start/end pairs of 24-byte dates at offsets 0/24 and 52/76. The
			// second pair is read only when the int32 at offset 48 is non-zero.
			ReadOnlySpan<byte> readOnlySpan = aa.Slice(ad, 164);
			(int, int)[] source = new(int, int)[2] { (0, 24), (52, 76) };
			(int, int)[] array = source.Take<(int, int)>((BitConverter.ToInt32(readOnlySpan.Slice(48, 4)) != 0) ? 2 : 1).ToArray();
			for (int num = 0; num < array.Length; num++)
			{
				var (startOffset, endOffset) = array[num];
				DateTime? dateTime = ReadDate(readOnlySpan.Slice(startOffset, 24));
				DateTime? dateTime2 = ReadDate(readOnlySpan.Slice(endOffset, 24));
				// Set before the ordering check, so a lone or reversed date still counts as
				// readable.
				ab = ab || dateTime.HasValue || dateTime2.HasValue;
				if (dateTime.HasValue)
				{
					DateTime valueOrDefault = dateTime.GetValueOrDefault();
					if (dateTime2.HasValue)
					{
						DateTime valueOrDefault2 = dateTime2.GetValueOrDefault();
						if (valueOrDefault2 > valueOrDefault)
						{
							list.Add((valueOrDefault, valueOrDefault2));
						}
					}
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Reads a single pair at offsets 4 and 28, skipping the first four bytes, which needs 4 + 2×24
	/// = 52 bytes. Returns null on short input, on an invalid date, or when the end is not after
	/// the start.
	/// </summary>
	public static (DateTime Start, DateTime End)? TryParseSingleRange(ReadOnlySpan<byte> aa)
	{
		if (aa.Length < 52)
		{
			return null;
		}
		DateTime valueOrDefault;
		DateTime? dateTime = ReadDate(aa.Slice(4, 24));
		if (dateTime.HasValue)
		{
			valueOrDefault = dateTime.GetValueOrDefault();
			dateTime = ReadDate(aa.Slice(28, 24));
			if (dateTime.HasValue)
			{
				var valueOrDefault2 = dateTime.GetValueOrDefault();
				if (valueOrDefault2 > valueOrDefault)
				{
					return (valueOrDefault, valueOrDefault2);
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Decodes six int32 values in platform byte order as year, month, day, hour, minute and
	/// second. Only year 1970–2099, month 1–12 and day ≥ 1 are checked here. Other limits are left
	/// to the DateTime constructor, whose ArgumentOutOfRangeException becomes null, so day 30 of
	/// month 2 or hour 24 yields null.
	/// </summary>
	private static DateTime? ReadDate(ReadOnlySpan<byte> aa)
	{
		int[] array = new int[6];
		for (int i = 0; i < 6; i++)
		{
			array[i] = BitConverter.ToInt32(aa.Slice(i * 4, 4));
		}
		try
		{
			int num = array[0];
			if (num >= 1970 && num <= 2099 && array[1] >= 1 && array[1] <= 12 && array[2] >= 1)
			{
				return new DateTime(array[0], array[1], array[2], array[3], array[4], array[5]);
			}
			return null;
		}
		catch (ArgumentOutOfRangeException)
		{
		}
		return null;
	}

	public static IReadOnlyList<(DateTime Start, DateTime End)> ParseJsonRanges(JsonNode? aa)
	{
		List<(DateTime, DateTime)> list = new List<(DateTime, DateTime)>();
		// First shape: each array item carries its own start and end strings. Items are parsed
		// independently, and bad items are skipped.
		if (aa?[Messages.Py()] is JsonArray jsonArray)
		{
			foreach (JsonNode? node in jsonArray)
			{
				if (ParseIsoJsonDate(node?[Messages.aIy()]).HasValue)
				{
					var valueOrDefault = ParseIsoJsonDate(node?[Messages.aIy()]).GetValueOrDefault();
					if (ParseIsoJsonDate(node?[Messages.aIZ()]).HasValue)
					{
						var valueOrDefault2 = ParseIsoJsonDate(node?[Messages.aIZ()]).GetValueOrDefault();
						if (valueOrDefault2 > valueOrDefault)
						{
							list.Add((valueOrDefault, valueOrDefault2));
						}
					}
				}
			}
		}
		// Fallback used only when no item produced a range: a nested array of exactly two strings
		// read as [start, end]. An array of any other length is ignored.
		if (list.Count == 0 && aa?[Messages.aIz()]?[Messages.aiA()] is JsonArray { Count: 2 } jsonArray2)
		{
			var dateTime = ParseIsoJsonDate(jsonArray2[0]);
			if (dateTime.HasValue)
			{
				var valueOrDefault3 = dateTime.GetValueOrDefault();
				dateTime = ParseIsoJsonDate(jsonArray2[1]);
				if (dateTime.HasValue)
				{
					var valueOrDefault4 = dateTime.GetValueOrDefault();
					if (valueOrDefault4 > valueOrDefault3)
					{
						list.Add((valueOrDefault3, valueOrDefault4));
					}
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Drops empty or reversed sections, then spans from the earliest start to the latest end. Gaps
	/// are absorbed, so 08:00–09:00 and 12:00–13:00 give 08:00–13:00.
	/// </summary>
	public static (DateTime Start, DateTime End)? GetCoveringRange(IEnumerable<(DateTime Start, DateTime End)> sections)
	{
		(DateTime, DateTime)[] array = sections.Where(((DateTime Start, DateTime End) section) => section.End > section.Start).ToArray();
		if (array.Length == 0)
		{
			return null;
		}
		return (Start: array.Min<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) section) => section.Start), End: array.Max<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) section) => section.End));
	}

	/// <summary>
	/// The date keys and date format match those ParseJsonRangeList reads back through
	/// ParseExactJsonDate.
	/// </summary>
	public static JsonObject BuildRangeJson(int aa, DateTime ab, DateTime ac)
	{
		JsonObject obj = new JsonObject
		{
			[Messages.XE()] = aa,
			[Messages.aia()] = ab.ToString(Messages.aiB(), CultureInfo.InvariantCulture),
			[Messages.aib()] = ac.ToString(Messages.aiB(), CultureInfo.InvariantCulture),
			[Messages.aiC()] = new JsonArray((JsonNode)Messages.aic())
		};
		return obj;
	}

	public static IReadOnlyList<(DateTime Start, DateTime End)> ParseJsonRangeList(JsonNode? aa)
	{
		// A missing or non-array node counts as empty. Items with an unparseable date are dropped,
		// but pairs are kept as read, without an end-after-start check.
		JsonArray jsonArray = aa?[Messages.aiD()] as JsonArray ?? new JsonArray();
		return jsonArray.Select((JsonNode? node) => (Start: ParseExactJsonDate(node?[Messages.aia()]), End: ParseExactJsonDate(node?[Messages.aib()])))
			.Where(pair => pair.Start.HasValue && pair.End.HasValue)
			.Select(pair => (pair.Start.Value, pair.End.Value))
			.ToArray();
	}

	/// <summary>
	/// Covers channels 1 through ab; an ab below 1 still covers channel 1.
	/// </summary>
	public static string BuildSearchDescription(string aa, int ab, DateTime ac, DateTime ad, int ae, int af)
	{
		return BuildSearchDescriptionForIds(aa, Enumerable.Range(1, Math.Max(1, ab)), ac, ad, ae, af);
	}

	public static string BuildSearchDescriptionForIds(string aa, IEnumerable<int> ab, DateTime ac, DateTime ad, int ae, int af)
	{
		// Channel i is written as i*100+1, so channels 1 and 2 become 101 and 201.
		string channels = string.Concat(ab.Select((int i) => $"{Messages.aVG()}{i * 100 + 1}{Messages.aVg()}"));
		// af is raised to at least 1 and ae to at least 0 before insertion.
		return Messages.aid() + aa + Messages.aiE() + Messages.aie() + channels + Messages.aiF() + FormatDateForApi(ac) + Messages.aif() + FormatDateForApi(ad) + Messages.aiG() + Messages.aig() + Math.Max(1, af) + Messages.aiH() + Math.Max(0, ae) + Messages.aih() + Messages.aiI();
	}

	/// <summary>
	/// XDocument.Parse throws on malformed text. Elements are matched by local name, so namespaces
	/// are ignored, and elements lacking either date are dropped.
	/// </summary>
	public static IReadOnlyList<(DateTime Start, DateTime End)> ParseXmlRanges(string aa)
	{
		XDocument xDocument = XDocument.Parse(aa);
		return (from element in xDocument.Descendants()
			where element.Name.LocalName == Messages.aUR()
			select ReadXmlDatePair(element) into pair
			where pair.Start.HasValue && pair.End.HasValue
			select (pair.Start.Value, pair.End.Value)).ToArray();
	}

	private static (DateTime? Start, DateTime? End) ReadXmlDatePair(XElement element)
	{
		// Uses the first matching descendant and reads both dates from its direct children. If
		// that descendant is absent, both dates are null and the pair is dropped.
		XElement? field = element.Descendants().FirstOrDefault((XElement node) => node.Name.LocalName == Messages.aVh());
		return (ParseTrimmedDate(ReadChildValue(Messages.aVH())), ParseTrimmedDate(ReadChildValue(Messages.aHC())));

		string? ReadChildValue(string name)
		{
			return field?.Elements().FirstOrDefault((XElement node) => node.Name.LocalName == name)?.Value;
		}
	}

	/// <summary>
	/// In parallel, it reads the earliest time from aa and queries two windows around now = ac().
	/// The first is now±10 min with limit 500; the second runs from now+10 min to ab with limit 1.
	/// If only the near window has data, its latest end is used. If anything lies past now+10 min,
	/// [now+10, ab] is bisected. Otherwise, when the earliest time is before now−10 min, [earliest,
	/// now−10] is bisected. The result is null unless the earliest time precedes the found end.
	/// </summary>
	public static (DateTime Start, DateTime End)? FindLatestAvailableRange(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> find, Func<DateTime?> aa, DateTime ab, Func<DateTime> ac, int ad)
	{
		DateTime? first = null;
		DateTime ae = default(DateTime);
		DateTime ai = default(DateTime);
		IReadOnlyList<(DateTime, DateTime)> second = Array.Empty<(DateTime, DateTime)>();
		IReadOnlyList<(DateTime, DateTime)> third = Array.Empty<(DateTime, DateTime)>();
		RunInParallel(delegate
		{
			first = aa();
		}, delegate
		{
			DateTime dateTime = ac();
			DateTime dateTime2 = dateTime.AddMinutes(-10.0);
			DateTime dateTime3 = dateTime.AddMinutes(10.0);
			// ae and ai are written here and read after RunInParallel returns. This is valid only
			// because Parallel.Invoke waits for both branches.
			ae = dateTime3;
			ai = dateTime2;
			RunInParallel(delegate
			{
				second = find(ai, ae, 500);
			}, delegate
			{
				third = find(ae, ab, 1);
			});
		});
		DateTime valueOrDefault;
		if (!first.HasValue)
		{
			return null;
		}
		valueOrDefault = first.GetValueOrDefault();
		DateTime? dateTime4 = (((third.Count == 0 && second.Count > 0) ? new DateTime?(second.Max<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) pair) => pair.End)) : ((third.Count > 0) ? BisectLatestEnd(find, ae, ab, ad) : ((valueOrDefault < ai) ? BisectLatestEnd(find, valueOrDefault, ai, ad) : default(DateTime?)))));
		if (dateTime4.HasValue)
		{
			var valueOrDefault2 = dateTime4.GetValueOrDefault();
			if (valueOrDefault < valueOrDefault2)
			{
				return (valueOrDefault, valueOrDefault2);
			}
		}
		return null;
	}

	/// <summary>
	/// Calls ab for indices 1 through aa, at most ac at a time, and returns the smallest non-null
	/// result. The nullable Min skips nulls and gives null when all results are null or aa ≤ 0.
	/// </summary>
	public static DateTime? FindEarliestSampled(int aa, Func<int, DateTime?> ab, int ac)
	{
		DateTime?[] array = new DateTime?[Math.Max(0, aa)];
		RunParallelFor(array.Length, ac, delegate(int index)
		{
			array[index] = ab(index + 1);
		});
		return array.Min();
	}

	/// <summary>
	/// Walks backward from the first record in [aa, ab]. Each round asks for up to ac records from
	/// aa to one second before the current earliest start. For example, with ac = 100 and a first
	/// start of 10:00, a full round with minimum 09:00 moves the start to 09:00. A following round
	/// of 40 records ends the walk. ae is false only when ad rounds pass without ending; null is
	/// then returned.
	/// </summary>
	public static DateTime? FindEarliestStart(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> find, DateTime aa, DateTime ab, int ac, int ad, out bool ae)
	{
		ae = true;
		IReadOnlyList<(DateTime Start, DateTime End)> firstList = find(aa, ab, 1);
		if (firstList == null || firstList.Count < 1)
		{
			return null;
		}
		DateTime dateTime4 = firstList[0].Start;
		for (int i = 0; i < ad; i++)
		{
			// Reaching aa means nothing older can be asked for.
			if (dateTime4 <= aa)
			{
				return dateTime4;
			}
			IReadOnlyList<(DateTime, DateTime)> readOnlyList = find(aa, dateTime4.AddSeconds(-1.0), ac);
			if (readOnlyList.Count > 0)
			{
				DateTime dateTime5 = readOnlyList.Min<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) pair) => pair.Start);
				dateTime4 = ((dateTime5 < dateTime4) ? dateTime5 : dateTime4);
			}
			// A round returning fewer than ac records means nothing older remains.
			if (readOnlyList.Count < ac)
			{
				return dateTime4;
			}
		}
		ae = false;
		return null;
	}

	/// <summary>
	/// Splits [aa, ab] at the cuts strictly inside it and queries every sub-interval at once with
	/// limit 1. Returns the first hit in time order. With aa &lt; c &lt; ab, the intervals are [aa,
	/// c] and [c, ab]. When aa equals ab there is no interval, and the result is null.
	/// </summary>
	public static (DateTime Start, DateTime End)? FindFirstGapAcrossCuts(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> find, DateTime aa, DateTime ab, params DateTime[] cuts)
	{
		DateTime[] cuts2 = (from value in cuts
			where value > aa && value < ab
			select value).Append(aa).Append(ab)
			.Distinct()
			.OrderBy((DateTime value) => value)
			.ToArray();
		(DateTime, DateTime)?[] array = new(DateTime, DateTime)?[cuts2.Length - 1];
		RunParallelFor(array.Length, array.Length, delegate(int i)
		{
			IReadOnlyList<(DateTime Start, DateTime End)> found = find(cuts2[i], cuts2[i + 1], 1);
			array[i] = (found != null && found.Count >= 1) ? new (DateTime, DateTime)?(found[0]) : null;
		});
		return array.FirstOrDefault(((DateTime Start, DateTime End)? pair) => pair.HasValue);
	}

	/// <summary>
	/// FindFirstGapAcrossCuts sorts the cuts and discards any outside its interval, so neither the
	/// order nor the fixed first point needs care here.
	/// </summary>
	public static DateTime[] GetBackwardProbePoints(DateTime aa)
	{
		return new DateTime[3]
		{
			new DateTime(2000, 1, 1),
			aa.AddYears(-2),
			aa.AddDays(-60.0)
		};
	}

	public static DateTime[] GetForwardProbePoints(DateTime aa)
	{
		return new DateTime[3]
		{
			aa.AddDays(1.0),
			aa.AddDays(60.0),
			aa.AddYears(2)
		};
	}

	/// <summary>
	/// Keeps the last of ac slices (at least 2) that holds data and repeats until the window is at
	/// most one minute. It then returns the latest end among up to 500 records there. With 2 slices
	/// over 10:00–14:00, data only in 10–12 makes the next round probe 10–11 and 11–12. Returns
	/// null if a round finds data in no slice.
	/// </summary>
	private static DateTime? BisectLatestEnd(Func<DateTime, DateTime, int, IReadOnlyList<(DateTime Start, DateTime End)>> find, DateTime aa, DateTime ab, int ac)
	{
		ac = Math.Max(2, ac);
		while (ab - aa > TimeSpan.FromMinutes(1.0))
		{
			TimeSpan timeSpan = (ab - aa) / ac;
			// The last point is set to ab exactly, so tick rounding in the division cannot shorten
			// the window.
			DateTime[] array = Enumerable.Range(0, ac + 1).Select(delegate(int i)
			{
				if (i != ac)
				{
					return aa + timeSpan * i;
				}
				return ab;
			}).ToArray();
			bool[] array2 = new bool[ac];
			RunParallelFor(ac, ac, delegate(int i)
			{
				array2[i] = find(array[i], array[i + 1], 1).Count > 0;
			});
			int num = Array.LastIndexOf(array2, value: true);
			if (num < 0)
			{
				return null;
			}
			DateTime dateTime = array[num];
			DateTime dateTime2 = array[num + 1];
			ab = dateTime2;
			aa = dateTime;
		}
		IReadOnlyList<(DateTime, DateTime)> readOnlyList = find(aa, ab, 500);
		if (readOnlyList.Count <= 0)
		{
			return null;
		}
		return readOnlyList.Max<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) pair) => pair.End);
	}

	private static void RunInParallel(params Action[] work)
	{
		RunUnwrapped(delegate
		{
			Parallel.Invoke(work);
		});
	}

	private static void RunParallelFor(int aa, int ab, Action<int> ac)
	{
		RunUnwrapped(delegate
		{
			Parallel.For(0, aa, new ParallelOptions
			{
				MaxDegreeOfParallelism = Math.Max(1, ab)
			}, ac);
		});
	}

	/// <summary>
	/// Parallel methods wrap worker exceptions in AggregateException. This flattens nested
	/// aggregates and rethrows the first inner exception with its original stack. Callers can then
	/// catch the specific type, and any other inner exceptions are discarded.
	/// </summary>
	private static void RunUnwrapped(Action aa)
	{
		try
		{
			aa();
		}
		catch (AggregateException ex) when (ex.Flatten().InnerExceptions.Count > 0)
		{
			ExceptionDispatchInfo.Capture(ex.Flatten().InnerExceptions[0]).Throw();
		}
	}

	/// <summary>
	/// For each channel, ae at a time, it walks calendar months backward from ad's month, up to 36
	/// months, listing timestamps with ab. The newest month with data sets latest, and each older
	/// month with data overwrites earliest. The walk stops at the first empty month, but an empty
	/// current month is skipped once. For example, with March empty, February and January holding
	/// data and December empty, earliest comes from January and latest from February.
	/// </summary>
	public static (DateTime Start, DateTime End)? FindMonthlyCoverage(int aa, Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> ab, Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> ac, DateTime ad, int ae = 1)
	{
		(DateTime? Start, DateTime? End)[] edges = new (DateTime?, DateTime?)[Math.Max(0, aa)];
		RunParallelFor(edges.Length, ae, delegate(int index)
		{
			int channel = index + 1;
			DateTime? earliest = null;
			DateTime? latest = null;
			DateTime month = new DateTime(ad.Year, ad.Month, 1);
			for (int offset = 0; offset < 36; offset++, month = month.AddMonths(-1))
			{
				// A failure surfacing as InvalidOperationException counts as an empty month,
				// through QueryUnixTimestamps.
				DateTime[] values = QueryUnixTimestamps(ab, channel, month, month.AddMonths(1).AddSeconds(-1.0)).Select(FromUnixSeconds).ToArray();
				if (values.Length == 0)
				{
					if (earliest.HasValue || offset >= 1)
					{
						break;
					}
					continue;
				}
				earliest = values.Min();
				if (!latest.HasValue)
				{
					latest = values.Max();
				}
			}
			if (!latest.HasValue)
			{
				return;
			}
			DateTime last = latest.GetValueOrDefault();
			(DateTime Start, DateTime End)[] ranges = ToRangePairs(QueryUnixTimestamps(ac, channel, ad.AddDays(-1.0), ad)).ToArray();
			if (ranges.Length == 0)
			{
				ranges = ToRangePairs(QueryUnixTimestamps(ac, channel, last, last.AddDays(1.0).AddSeconds(-1.0))).ToArray();
			}
			edges[index] = (earliest, (ranges.Length == 0) ? default(DateTime?) : ranges.Max(((DateTime Start, DateTime End) pair) => pair.End));
		});
		// Selecting int? makes FirstOrDefault return null when no channel had data, instead of
		// index 0.
		int? firstIndex = Enumerable.Range(0, edges.Length)
			.Where((int i) => edges[i].Start.HasValue)
			.OrderBy((int i) => edges[i].Start)
			.Select((int i) => new int?(i))
			.FirstOrDefault();
		DateTime? latestEnd = edges.Select(edge => edge.End).Where((DateTime? value) => value.HasValue).Max();
		if (!firstIndex.HasValue || !latestEnd.HasValue)
		{
			return null;
		}
		int channelIndex = firstIndex.GetValueOrDefault();
		DateTime dateTime = latestEnd.GetValueOrDefault();
		DateTime start = edges[channelIndex].Start.Value;
		(DateTime, DateTime)[] array2 = ToRangePairs(QueryUnixTimestamps(ac, channelIndex + 1, start, start.AddDays(1.0).AddSeconds(-1.0))).ToArray();
		DateTime dateTime2 = ((array2.Length != 0) ? array2.Min<(DateTime, DateTime), DateTime>(((DateTime Start, DateTime End) pair) => pair.Start) : start);
		if (!(dateTime2 < dateTime))
		{
			return null;
		}
		return (Start: dateTime2, End: dateTime);
	}

	public static string BuildDateRangeParameter(DateTime aa, DateTime ab)
	{
		return Messages.aii() + aa.ToString(Messages.cs(), CultureInfo.InvariantCulture) + Messages.VE() + ab.ToString(Messages.cs(), CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Drops reports with one of two excluded statuses, or with neither capacity nor status text.
	/// It then picks one message: one for none left, one when all share any of four statuses, one
	/// when all have a fifth status, and a fallback otherwise.
	/// </summary>
	public static string DescribeStatusSummary(IReadOnlyList<DiskInfo> aa)
	{
		DiskInfo[] array = aa.Where(delegate(DiskInfo report)
		{
			string status = report.Status;
			bool ignored = status == Messages.TQ() || status == Messages.XV();
			return !ignored && (report.CapacityMb > 0.0 || report.Status.Length > 0);
		}).ToArray();
		string arg = ((array.Length == 0) ? Messages.aik() : (array.All(delegate(DiskInfo report)
		{
			string status = report.Status;
			return status == Messages.Se() || status == Messages.Xq() || status == Messages.XS() || status == Messages.XU();
		}) ? Messages.aiK() : (array.All((DiskInfo report) => report.Status == Messages.Xr()) ? Messages.aij() : Messages.aiJ())));
		return Messages.aiL() + arg + Messages.ci();
	}

	internal static DateTime? ParseIsoJsonDate(JsonNode? aa)
	{
		// Null or unparseable input gives null. A string without an offset is marked local by
		// AssumeLocal.
		if (!DateTime.TryParseExact(aa?.ToString(), Messages.ail(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result))
		{
			return null;
		}
		return result;
	}

	internal static DateTime? ParseExactJsonDate(JsonNode? aa)
	{
		if (!DateTime.TryParseExact(aa?.ToString(), Messages.aiB(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result))
		{
			return null;
		}
		return result;
	}

	internal static string FormatDateForApi(DateTime aa)
	{
		return aa.ToString(Messages.aiM(), CultureInfo.InvariantCulture);
	}

	internal static DateTime? ParseTrimmedDate(string? aa)
	{
		// Trims whitespace and all trailing Z characters before the exact parse, so a UTC marker
		// is dropped and the time is read as local rather than converted.
		if (!DateTime.TryParseExact(aa?.Trim().TrimEnd('Z'), Messages.aHc(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result))
		{
			return null;
		}
		return result;
	}

	internal static DateTime FromUnixSeconds(long aa)
	{
		// Converts to the machine's local time zone, matching the AssumeLocal parsing above.
		return DateTimeOffset.FromUnixTimeSeconds(aa).LocalDateTime;
	}

	internal static IReadOnlyList<long> QueryUnixTimestamps(Func<int, DateTimeOffset, DateTimeOffset, IReadOnlyList<long>> aa, int ab, DateTime ac, DateTime ad)
	{
		try
		{
			// new DateTimeOffset uses the DateTime's Kind: Local and Unspecified get the local
			// offset, and Utc gets zero. Only InvalidOperationException is mapped to an empty
			// list.
			return aa(ab, new DateTimeOffset(ac), new DateTimeOffset(ad));
		}
		catch (InvalidOperationException)
		{
			return Array.Empty<long>();
		}
	}

	internal static IEnumerable<(DateTime Start, DateTime End)> ToRangePairs(IReadOnlyList<long> aa)
	{
		// Reads values in groups of three, using the first two of each group as start and end. A
		// final group of two still yields a pair, so [s1,e1,x1,s2,e2] gives (s1,e1) and (s2,e2).
		for (int i = 0; i + 1 < aa.Count; i += 3)
		{
			yield return (Start: FromUnixSeconds(aa[i]), End: FromUnixSeconds(aa[i + 1]));
		}
	}
}
