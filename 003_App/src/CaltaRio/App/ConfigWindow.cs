using System.Windows;
using System.Windows.Controls;
using App.Licensing;

namespace CaltaRio.App;

/// <summary>
/// The main window's guide section: the built-in guide of GuideBuilder (its home page above its chapter
/// tabs) as the body, and the chapter list as the navigation; Show opens a chapter by its tab text.
/// The main window shows the body and the navigation in the section's two surfaces.
/// </summary>
internal sealed class ConfigWindow : Window
{
    public ConfigWindow(MainWindow owner)
    {
        Title = owner.Title;
    }

    /// <summary>The guide's home page with its chapter tiles, then the chapter tabs.</summary>
    public UIElement CreateBody()
    {
        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(GuideBuilder.BuildHomePage());
        body.Children.Add(GuideBuilder.BuildGuideTabs());
        return new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The chapters by name; picking one opens its tab.</summary>
    public UIElement CreateNavigation()
    {
        var list = new ListBox { ItemsSource = GuideBuilder.GuideTabs, Margin = new Thickness(6) };
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is string chapter) Show(chapter);
        };
        return list;
    }

    /// <summary>Opens the guide chapter whose tab shows <paramref name="chapter"/>.</summary>
    public void Show(string chapter) => GuideBuilder.SelectTab(chapter);
}
