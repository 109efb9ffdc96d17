namespace CaltaRio.Sdk;

/// <summary>A record file search (XCloudSDK_Device_FindRecordFile). Only serialised; the JSON names are the property names.</summary>
internal sealed record RecordQuery<TBegin, TEnd, TChannel, TFile, TStream, TEvent, TType>(TBegin BeginTime, TEnd EndTime, TChannel Channel, TFile FileType, TStream StreamType, TEvent Event, TType Type);
