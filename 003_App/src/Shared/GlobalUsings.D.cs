// Names 003 uses under `using D;` for types the tree already holds (001): each alias joins the
// one-letter-namespace name to that type, so both sides use one record.
global using NormalizedPoint = Devices.Point2D;
