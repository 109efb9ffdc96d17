// The main window names the device, capabilities and profiles a camera reports CameraDetails; it is
// 004's CaltaRio.Core.CameraSession, the record ProbeResult.GetDetailsAsync returns.
global using CameraDetails = CaltaRio.Core.CameraSession;
