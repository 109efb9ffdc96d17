using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;

namespace CaltaRio.App;

/// <summary>
/// The main window's config section: the built-in guide of GuideBuilder (its home page above its chapter
/// tabs) and the pages the main window hosts there (<see cref="MainWindow.HostedPages"/>: the licence
/// section and the AI page) as the body, and the chapters and pages as the navigation; Show opens a
/// page by its name or a chapter by its tab text. The main window shows the body and the navigation in
/// the section's two surfaces.
/// </summary>
internal sealed class ConfigWindow : Window
{
    private readonly MainWindow owner;

    private readonly ContentControl body = new();

    private UIElement? guide;

    public ConfigWindow(MainWindow owner)
    {
        this.owner = owner;
        Title = owner.Title;
    }

    /// <summary>The body, showing the guide's home page with its chapter tiles, then the chapter tabs.</summary>
    public UIElement CreateBody()
    {
        body.Content = Guide;
        return body;
    }

    /// <summary>The hosted pages and the chapters by name; picking one opens it.</summary>
    public UIElement CreateNavigation()
    {
        var list = new ListBox
        {
            ItemsSource = owner.HostedPages.Select(page => page.Name).Concat(GuideBuilder.GuideTabs).ToArray(),
            Margin = new Thickness(6)
        };
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is string name) Show(name);
        };
        return list;
    }

    /// <summary>Opens the hosted page named <paramref name="name"/>, else the guide chapter whose tab shows it.</summary>
    public void Show(string name)
    {
        foreach ((string page, System.Func<UIElement> open) in owner.HostedPages)
        {
            if (page == name)
            {
                body.Content = open();
                return;
            }
        }
        body.Content = Guide;
        GuideBuilder.SelectTab(name);
    }

    private UIElement Guide
    {
        get
        {
            if (guide == null)
            {
                var page = new StackPanel { Margin = new Thickness(12) };
                page.Children.Add(GuideBuilder.BuildHomePage());
                page.Children.Add(GuideBuilder.BuildGuideTabs());
                guide = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            }
            return guide;
        }
    }
}
