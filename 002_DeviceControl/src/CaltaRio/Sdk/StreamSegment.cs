namespace CaltaRio.Sdk;

/// <summary>A time span to play or download (XCloudSDK_Device_MediaRecordPlayByTime). Only serialised; the JSON names are the property names.</summary>
internal sealed record StreamSegment<TChannel, TStream, TBegin, TEnd, TFile>(TChannel Channel, TStream StreamType, TBegin BeginTime, TEnd EndTime, TFile FileName);
