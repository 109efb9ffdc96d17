// Names the main window uses for records the tree already holds (004 and 002): each alias joins the
// 003 name to that record, so the window, the catalog and the worker share one type.
global using CameraGroup = CaltaRio.Core.LiveGroup;
global using ConnectionInfo = CaltaRio.Core.DiscoveredDevice;
global using PasswordChange = D.PasswordRequest;
