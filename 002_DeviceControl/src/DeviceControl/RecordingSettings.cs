namespace DeviceControl;

/// <summary>The device status block as read (GetDeviceStatusJson): its eleven 32-bit fields in order, the ninth a float.</summary>
internal sealed record RecordingSettings<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(T1 Size, T2 Mode, T3 Field3, T4 Field4, T5 Field5, T6 Field6, T7 Field7, T8 Field8, T9 Field9, T10 Field10, T11 Field11);
