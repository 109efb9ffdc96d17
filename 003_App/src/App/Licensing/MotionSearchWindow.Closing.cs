/*
 * The window-closed handler and the registry callback both pass StartButton to
 * ButtonCancel.TryCancel.
 */
using System;
using App.Cameras;

namespace App.Licensing;

sealed partial class MotionSearchWindow
{
    bool CancelSearch() => ButtonCancel.TryCancel(StartButton);
    void OnClosed(object _, EventArgs __) => ButtonCancel.TryCancel(StartButton);
}
