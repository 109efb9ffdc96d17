/*
 * Gives WPF item containers, combo boxes and data grid column headers an accessible automation
 * name when the app has not set one. RegisterHandlers hooks class-level event handlers, so it must
 * run before the elements it should name raise those events. Containers whose items are themselves
 * elements get a name joined from the visible text in their header or content, and are recorded in
 * a weak table so later passes may refresh that name. Containers holding data items get a one-way
 * binding whose converter calls GetItemText. GetItemText and the combo box handler share the same
 * ordered property-name list, read by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Support
{
    internal static class AutomationNameHelper
    {
        /// <summary>
        /// Property names tried in this order; the first public, non-indexed string property with a
        /// non-empty value supplies the name.
        /// </summary>
        private static readonly string[] NameCandidates =
        [
            Localization.StringTable.StringAt213(),
            Localization.StringTable.NameCandidate2(),
            Localization.StringTable.NameCandidate3(),
            Localization.StringTable.StringAt218(),
            Localization.StringTable.NameCandidate5(),
            Localization.StringTable.NameCandidate6(),
            Localization.StringTable.StringAt224(),
            Localization.StringTable.NameCandidate8()
        ];

        /// <summary>
        /// One resolver per runtime type, so reflection over a type happens once; under contention
        /// GetOrAdd may run the factory more than once but keeps a single result.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<object, string>> ItemNameResolvers = new();
        /// <summary>
        /// Holds elements this helper named itself, so their name may be rewritten although its
        /// value source is no longer Default.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, object> AutomaticNames = new();

        /// <summary>
        /// Loaded names a container when it first appears; SizeChanged runs the same logic again,
        /// catching content that changed after load.
        /// </summary>
        public static void RegisterHandlers()
        {
            foreach (var type in new[] { typeof(ListBoxItem), typeof(TreeViewItem), typeof(DataGridRow), typeof(ComboBoxItem) })
            {
                EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, new RoutedEventHandler(ApplyItemName));
                EventManager.RegisterClassHandler(type, FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(ApplyItemName));
            }

            EventManager.RegisterClassHandler(typeof(ComboBox), Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler(AssignTextSearchPath));

            EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler(ApplyHeaderName));
        }

        private static void ApplyHeaderName(object sender, SizeChangedEventArgs e)
        {
            if (sender is not DataGridColumnHeader header || header.Content is not Control content)
                return;
            // Any name from a local value, style or template wins; only headers still at the
            // default are filled in.
            if (DependencyPropertyHelper.GetValueSource(header, AutomationProperties.NameProperty).BaseValueSource
                != BaseValueSource.Default)
                return;

            var contentName = AutomationProperties.GetName(content);
            // An empty content name falls back to a select-all label for check box headers, else a
            // generic string.
            AutomationProperties.SetName(header, contentName.Length > 0 ? contentName
                : content is CheckBox ? Localization.StringTable.SelectAll() : Localization.StringTable.StringAt2());
        }

        private static void ApplyItemName(object sender, RoutedEventArgs e)
        {
            // A bound name, whether from this helper's own binding or the app, is left alone.
            if (sender is not FrameworkElement element || BindingOperations.IsDataBound(element, AutomationProperties.NameProperty))
                return;

            var hasAutomaticName = AutomaticNames.TryGetValue(element, out _);
            // An app-set name stops here, but one written by an earlier pass of this method is
            // recomputed.
            if (!hasAutomaticName && DependencyPropertyHelper.GetValueSource(element, AutomationProperties.NameProperty).BaseValueSource != BaseValueSource.Default)
                return;

            // DataGridRow exposes its item directly; other containers are mapped back through
            // their owning ItemsControl.
            var item = element is DataGridRow row
                ? row.Item
                : ItemsControl.ItemsControlFromItemContainer(element)?.ItemContainerGenerator.ItemFromContainer(element);

            if (item is UIElement)
            {
                var header = ((element as HeaderedItemsControl)?.Header ?? (element as ContentControl)?.Content) as DependencyObject;
                // A TextBlock header skips this branch and then stops at the check below, since
                // the item is an element.
                if (header != null && header is not TextBlock)
                {
                    // For a header StackPanel holding TextBlocks "Save" and "File", the name is
                    // both texts joined by the separator string.
                    var name = string.Join(Localization.StringTable.StringAt11(), VisibleTexts(header));
                    if (name.Length == 0) return;
                    // ConditionalWeakTable.Add throws on an existing key, hence only on the first
                    // pass.
                    if (!hasAutomaticName) AutomaticNames.Add(element, name);
                    if (AutomationProperties.GetName(element) != name) AutomationProperties.SetName(element, name);
                    return;
                }
            }

            // UnsetValue is what ItemFromContainer returns when the container is not one of the
            // generator's.
            if (item is null || item is UIElement || ReferenceEquals(item, DependencyProperty.UnsetValue))
                return;

            // No Path, so the binding reads the DataContext, which for a generated container is
            // its item.
            element.SetBinding(AutomationProperties.NameProperty, new Binding
            {
                Mode = BindingMode.OneWay,
                Converter = AutomationNameConverter.Instance
            });
        }

        private static void AssignTextSearchPath(object sender, SelectionChangedEventArgs e)
        {
            // Skips SelectionChanged events that bubble up from nested elements.
            if (sender is not ComboBox comboBox || !ReferenceEquals(e.OriginalSource, comboBox))
                return;
            if (!string.IsNullOrEmpty(TextSearch.GetTextPath(comboBox)) || !string.IsNullOrEmpty(comboBox.DisplayMemberPath))
                return;
            // Only data objects without their own ToString get a TextPath, so keyboard text search
            // matches the first candidate property.
            if (comboBox.SelectedItem is not null and not string and not UIElement
                && !HasCustomToString(comboBox.SelectedItem.GetType()))
            {
                // The first candidate property that exists is used, even if its value is empty.
                var property = GetNameProperties(comboBox.SelectedItem.GetType()).FirstOrDefault();
                if (property != null) TextSearch.SetTextPath(comboBox, property.Name);
            }
        }

        private static IEnumerable<string> VisibleTexts(DependencyObject root)
        {
            // Hidden or collapsed subtrees add no text, and a branch stops at its first text
            // found.
            if (root is UIElement element && element.Visibility != Visibility.Visible)
                yield break;
            if (root is TextBlock { Text: { Length: > 0 } text })
            {
                yield return text.Trim();
                yield break;
            }
            if (root is ContentControl { Content: string contentText } && contentText.Length > 0)
            {
                yield return contentText.Trim();
                yield break;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            // Before its template is applied a panel has no visual children, so its logical
            // Children are walked instead.
            if (count == 0 && root is Panel panel)
            {
                foreach (var child in panel.Children.OfType<DependencyObject>())
                    foreach (var childText in VisibleTexts(child)) yield return childText;
                yield break;
            }
            for (var i = 0; i < count; i++)
                foreach (var childText in VisibleTexts(VisualTreeHelper.GetChild(root, i))) yield return childText;
        }

        private sealed class AutomationNameConverter : IValueConverter
        {
            public static readonly AutomationNameConverter Instance = new();
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => GetItemText(value);
            /// <summary>
            /// The binding is one-way, so nothing is written back.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
        }
        
        public static string GetItemText(object item)
        {
            if (item == null) return Localization.StringTable.StringAt2();
            if (item is string text) return text;
            return ItemNameResolvers.GetOrAdd(item.GetType(), static type =>
            {
                var properties = GetNameProperties(type).ToArray();
                var hasCustomToString = HasCustomToString(type);
                return entry =>
                {
                    foreach (var property in properties)
                        if (property.GetValue(entry) is string value && value.Length > 0) return value;

                    // Compiler-generated overrides, such as those of records, are excluded by
                    // HasCustomToString, so they fall back to the generic string.
                    return hasCustomToString ? entry.ToString() ?? Localization.StringTable.StringAt2() : Localization.StringTable.StringAt2();
                };
            })(item);
        }

        private static PropertyInfo[] GetNameProperties(Type type) =>
            NameCandidates.Select(name => type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public))
                .Where(p => p is { PropertyType: { } propertyType } && propertyType == typeof(string)
                            && p.GetIndexParameters().Length == 0)
                .ToArray()!;

        private static bool HasCustomToString(Type type) =>
            type.GetMethod(nameof(ToString), Type.EmptyTypes) is { } method && method.DeclaringType != typeof(object)
            && method.DeclaringType != typeof(ValueType) && method.GetCustomAttribute<CompilerGeneratedAttribute>() == null;
    }
}
