// Names the 003 files use for the device records and helpers the tree already holds (001, 002 and 004):
// each alias joins the 003 name to the fuller type, so the page, the worker and the codecs share one record.
global using AccountNames = C.NameComparer;
global using CameraDevice = Devices.CameraChannel;
global using CameraProfile = CaltaRio.Core.MediaProfile;
global using CameraRecord = Display.DeviceInfo;
global using ConnectionSettings = Devices.CameraEndpoint;
global using DeviceText = Devices.ChannelConfigs;
global using ProtocolMapper = Devices.TransportRouter;
global using StreamParser = Devices.StreamCatalog;
global using StreamTemplate = Devices.StreamEndpoint;
