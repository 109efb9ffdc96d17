/*
 * Declares three private immutable records nested in MediaClient, each grouping related values
 * into one unit that compares by value.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Core;
using BRABENO.Licensing;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>
    /// Options is nullable, so an instance can hold a configuration without any options element.
    /// </summary>
    private sealed record ConfigurationDocument(Uri Service, XNamespace Ns, XElement Configuration, XElement? Options);
    private sealed record AnalyticsResult(Uri Service, string Configuration, XElement Engine, XElement Detector, int Columns, int Rows);
    /// <summary>
    /// SourceId and SourceName default to empty strings when omitted, and either date bound may be
    /// null.
    /// </summary>
    private sealed record DateRangeQuery(string Token, DateTimeOffset? Earliest, DateTimeOffset? Latest, string SourceId = "", string SourceName = "");
}
