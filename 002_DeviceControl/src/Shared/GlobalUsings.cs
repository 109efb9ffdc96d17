// Names the 002 sessions use for types the tree already holds (001 and 004): each alias joins
// the one-letter-namespace name to the fuller type, so both sides use one record.
global using ConnectionSettings = CaltaRio.Core.CameraConfig;
global using DiscoveredDevice = CaltaRio.Core.DiscoveredDevice;
global using DeviceInfo = CamDiscovery.DeviceInfo;
global using ChannelInfo2 = Devices.ItemDescriptor;
global using LabelRequest = Devices.ChannelResource;
global using AddressConfig = global::Core.AddressChange;
global using MessageWindow = DeviceControl.RenderWindow;
global using ModeRequest = Display.ModeMap;
global using ConfigDocument = App.Devices.DeviceConfigMapper.ConfigDocument;
