// Names the main window uses for the live-group and PTZ records the tree already holds (004 and 001):
// a group member is 004's LiveGroupMember, a PTZ preset entry is the token/name pair the camera control
// lists (001's NamedToken), so the window, the group catalog and the PTZ client share one record; a recorded span is 001's CamDiscovery.TimeRange;
// the channels a batch may open are the licence cap's (AccessCheck.CameraCap).
global using CameraChannel = CaltaRio.Core.LiveGroupMember;
global using CameraEntry = CamDiscovery.NamedToken;
global using TimeRange = CamDiscovery.TimeRange;
global using ChannelGroupState = App.Licensing.AccessCheck.CameraCap;
