/*
 * Declares native struct layouts and a header-density enum nested in the window, plus two helpers.
 * One lazily searches the WPF visual tree for elements of a given type; the other probes a
 * snapshot of the managed device nodes once, while holding snapshotLock.
 */
using App.Cameras;
using App.Charting;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Support;
using ClosedXML.Excel;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;

namespace CaltaRio.App;

/// <summary>The main app window (hub shell).</summary>
public partial class MainWindow : Window, IMainView
{
    internal enum HeaderDensity
    {
        Normal,
        Full,
        SymbolButtons,
        Compact,
        Minimal
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        internal int Count2;

        internal NativeRect Start5;

        internal NativeRect End3;

        internal uint Extra;
    }

    private struct WindowPlacement
    {
        internal int Flags;

        internal int Depth;

        internal int Mode;

        internal IntPair Start6;

        internal IntPair End4;

        internal NativeRect Bounds;
    }

    private struct ProcessIoCounters
    {
        public ulong Word0;

        public ulong Word1;

        public ulong Word2;

        public ulong Word3;

        public ulong Word4;

        public ulong Word5;
    }

    private struct NativeRectSet
    {
        internal IntPair First;

        internal IntPair Second;

        internal IntPair Third;

        internal IntPair Fourth;

        internal IntPair Fifth;
    }

    private struct IntPair
    {
        internal int X2;

        internal int Y2;
    }

    private struct NativeRect
    {
        internal int Left2;

        internal int Top2;

        internal int Right2;

        internal int Bottom2;
    }

    /// <summary>
    /// Walks depth-first in pre-order: each child is yielded before its descendants, the root
    /// itself is never yielded, and matching children are still searched below. Results are
    /// produced lazily as the caller enumerates.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (int childIndex = 0; childIndex < VisualTreeHelper.GetChildrenCount(root); childIndex++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, childIndex);
            if (child is T match)
            {
                yield return match;
            }

            foreach (T descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    private async Task InitializeDevicesAsync()
    {
        await snapshotLock.WaitAsync();
        try
        {
            // Checking the flag inside the lock makes a caller that waited behind a running
            // initialization return instead of probing again.
            if (devicesInitialized)
            {
                return;
            }

            // ToArray snapshots managedNodes, so later changes to the collection do not affect
            // this run. One DeviceProbe owned by this window supplies the per-node delegate.
            await TaskExtensions2.RunAllAsync<DeviceTreeItem>(managedNodes.ToArray(), new DeviceProbe { Owner = this }.ProbeDeviceAsync, UserSettings.StartupParallel);
            // Set only after the run completes without throwing, so a failed run leaves the flag
            // false and a later call retries.
            devicesInitialized = true;
        }
        finally
        {
            // Released in finally so an exception does not leave later callers blocked.
            snapshotLock.Release();
        }
    }
}
