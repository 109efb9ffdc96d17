namespace Support;

/// <summary>
/// A row that stands for a selection of channels (an "all channels" row) rather than one
/// channel; row numbering skips it.
/// </summary>
internal interface IChannelSelection
{
}
