/*
 * If ButtonCancel.TryCancel on StartButton returns true the click stops there; otherwise
 * SearchAsync starts.
 */
using System.Windows;
using App.Cameras;

namespace App.Licensing;

sealed partial class MotionSearchWindow
{
    async void OnSearchClickAsync(object _sender, RoutedEventArgs _)
    {
        if (ButtonCancel.TryCancel(StartButton))
            return;

        await SearchAsync();
    }
}
