using System.Windows.Controls;

namespace CaltaRio.App;

/// <summary>
/// A card surface of the main window and of popups: a Border of its own type, so the theme and the
/// section switching can tell the surfaces apart from the plain borders inside them.
/// </summary>
public sealed class SurfaceBorder : Border
{
}
