using System.Windows;
using System.Windows.Controls;
using CaltaRio.App;

namespace App.Charting;

/// <summary>
/// A small spinner beside a section header, shown while the section reads from its device or
/// while work begun through <see cref="A()"/> is running.
/// </summary>
internal sealed class BusyIndicator : Decorator
{
    private bool reading;
    private int running;

    public BusyIndicator()
    {
        Child = new ConnectingSpinner { Width = 14, Height = 14 };
        Margin = new Thickness(8, 0, 0, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Update();
    }

    /// <summary>True while the section reads its values.</summary>
    public bool Reading
    {
        get => reading;
        set
        {
            reading = value;
            Update();
        }
    }

    /// <summary>Shows the indicator until the returned handle is disposed.</summary>
    public IDisposable Begin()
    {
        running++;
        Update();
        return new Run(this);
    }

    /// <summary>A header row: the header with the indicator after it.</summary>
    public static FrameworkElement HeaderRow(UIElement header, BusyIndicator indicator)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(header);
        row.Children.Add(indicator);
        return row;
    }

    private void Update() => Visibility = reading || running > 0 ? Visibility.Visible : Visibility.Collapsed;

    private sealed class Run(BusyIndicator owner) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            owner.running--;
            owner.Update();
        }
    }
}
