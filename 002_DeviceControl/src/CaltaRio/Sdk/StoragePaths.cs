namespace CaltaRio.Sdk;

/// <summary>The SDK's start settings (XCloudSDK_Init): its two working paths. Only serialised; the JSON names are the property names.</summary>
internal sealed record StoragePaths<TTemp, TConfig>(TTemp TempPath, TConfig ConfigPath);
