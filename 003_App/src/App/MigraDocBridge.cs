using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Fields;

namespace App;

/// <summary>
/// The two MigraDoc calls the report builders make that MigraDocCore spells otherwise:
/// Color.FromRgb (MigraDocCore has the byte constructor) and AddBookmark with its placement flag.
/// </summary>
internal static class MigraDocBridge
{
    extension(Color)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new Color(r, g, b);
    }

    /// <summary>MigraDocCore always places the bookmark where it is added, which is the start of the
    /// paragraph when it is added first, as AddHeading does.</summary>
    public static BookmarkField AddBookmark(this Paragraph paragraph, string name, bool prepend) => paragraph.AddBookmark(name);
}
