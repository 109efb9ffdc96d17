/*
 * Handles the region-drawing buttons and the ways a result row is opened. FinishButton is shown
 * while _renderer reports drawing, and hidden once drawing finishes or the region is reset.
 * Resetting empties _polygon and reloads it into _renderer as its only part. Each row handler here
 * ends in PlayFromPeak.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Annotation;
using App.Cameras;
using D;

namespace App.Licensing;

sealed partial class MotionSearchWindow
{
    void OnFinished(int _)
    {
        FinishButton.Visibility = Visibility.Collapsed;
    }

    void OnDrawingChanged()
    {
        FinishButton.Visibility = _renderer.IsDrawing ?
            Visibility.Visible : Visibility.Collapsed;
    }

    void OnStartDrawing(object _sender, RoutedEventArgs _)
    {
        _renderer.ClearCurrent();
        FinishButton.Visibility = Visibility.Visible;
        _renderer.Focus();
    }

    void OnStopDrawing(object _sender, RoutedEventArgs _)
    {
        _renderer.TryCloseCurrent();
    }

    void OnReset(object _sender, RoutedEventArgs _)
    {
        _polygon.Points.Clear();
        _polygon.Closed = false;
        // This is the same load call the constructor makes, so the canvas starts over from the
        // emptied, open polygon.
        _renderer.Load(
            new SingleItemList<AnnotationCanvas.AnnotationPart>(_polygon), 0,
            Array.Empty<(bool, IReadOnlyList<NormalizedPoint>)>(), true);
        FinishButton.Visibility = Visibility.Collapsed;
    }

    void OnPictureClick(object sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it bubbling on to ancestor handlers such as the DataGrid
        // row.
        e.Handled = true;

        if ((sender as
            FrameworkElement)?.DataContext is MotionHit
            row) PlayFromPeak(row);
    }

    Task OpenHitAsync(MotionHit row)
    {
        PlayFromPeak(row);
        return Task.CompletedTask;
    }

    Task OpenHitFromGridAsync(MotionHit row)
    {
        PlayFromPeak(row);
        return Task.CompletedTask;
    }
}
