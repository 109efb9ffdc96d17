using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using App.Recovery;
using Localization;


namespace App.Charting
{
    /// <summary>Hàng điều khiển bộ lọc dùng chung giữa Timeline và Report</summary>
    internal sealed class DateRangeFilter : WrapPanel
    {
        public event Action? DaysChanged;        // khung ngày thay đổi -> làm mới dải

        public event Action? Changed;            // mọi lựa chọn lọc thay đổi -> tải lại

        private readonly DatePickerButton  fromPicker;
        private readonly DatePickerButton  toPicker;
        private readonly TextBox           fromTimeBox;
        private readonly TextBox           toTimeBox;
        private readonly ComboBox          cameraBox;
        private readonly ComboBox          emotionBox;
        public const string AllLabel = "Tất cả";
        private static readonly Dictionary<string, string> EmotionIcons = new()
        {
            [StringTable.bY()] = "😠",
            [StringTable.bZ()] = "😨",
            [StringTable.bX()] = "😊",
            [StringTable.bW()] = "😐",
            [StringTable.bV()] = StringTable.baF(),
            [StringTable.baA()] = StringTable.aQZ(),
            [StringTable.baI()] = StringTable.aRs(),
        };

        public TextBox Search { get; } = new() { Width = 140 };

        /// <summary>Both days today, the whole day, every camera and emotion; the search box only with <paramref name="withSearch"/>.</summary>
        public DateRangeFilter(bool withSearch)
        {
            fromPicker  = new DatePickerButton(DateTime.Today);
            toPicker    = new DatePickerButton(DateTime.Today);
            fromTimeBox = new TextBox { Width = 72, Text = TimeOnly.MinValue.ToString(StringTable.lK(), CultureInfo.InvariantCulture) };
            toTimeBox   = new TextBox { Width = 72, Text = new TimeOnly(23, 59).ToString(StringTable.lK(), CultureInfo.InvariantCulture) };
            cameraBox   = new ComboBox { MinWidth = 160 };
            emotionBox  = new ComboBox { MinWidth = 120 };
            SetCameras(Array.Empty<string>());
            emotionBox.ItemsSource  = new[] { StringTable.li() }.Concat(EmotionIcons.Keys).ToArray();
            emotionBox.SelectedItem = StringTable.li();

            Children.Add(CreateLabel(StringTable.oN(), 0));
            Children.Add(fromPicker);
            Children.Add(fromTimeBox);
            Children.Add(CreateLabel(StringTable.JT(), 8));
            Children.Add(toPicker);
            Children.Add(toTimeBox);
            Children.Add(CreateLabel(StringTable.lL(), 14));
            Children.Add(cameraBox);
            Children.Add(CreateLabel(StringTable.ll(), 14));
            Children.Add(emotionBox);
            if (withSearch)
            {
                Children.Add(CreateLabel(StringTable.lM(), 14));
                Children.Add(Search);
            }

            fromPicker.DateChanged      += OnFromDateChanged;
            toPicker.DateChanged        += OnToDateChanged;
            cameraBox.SelectionChanged  += OnCameraChanged;
            emotionBox.SelectionChanged += OnEmotionChanged;
            Search.TextChanged          += OnSearchChanged;
            HookTimeBox(fromTimeBox);
            HookTimeBox(toTimeBox);
        }

        internal static TextBlock CreateLabel(string text, double left) => new()
        {
            Text              = text,
            VerticalAlignment = 
            System.Windows.VerticalAlignment.Center,
            Margin            = new(left, 0, 8, 0),
        };
        /// <summary>Lấy mốc giờ từ ô nhập</summary>
        private static TimeOnly? ParseTime(TextBox tb) =>
            TimeOnly.TryParseExact(tb.Text.Trim(), new[] { StringTable.lj(), StringTable.lK() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

        /// <summary>
        /// Both pickers are assumed to always hold a date; a null Date throws on the cast.
        /// </summary>
        public DateOnly From => DateOnly.FromDateTime((DateTime)fromPicker.Date!);
        public DateOnly To   => DateOnly.FromDateTime((DateTime)toPicker.Date!);

        /// <summary>The hours of the two time boxes; a box that does not read as a time leaves its end of the whole day.</summary>
        public global::Core.TimeWindow Hours => new(ParseTime(fromTimeBox) ?? global::Core.TimeWindow.WholeDay.From, ParseTime(toTimeBox) ?? global::Core.TimeWindow.WholeDay.To);

        /// <summary>Mọi ngày trong khung ngày</summary>
        public IEnumerable<DateOnly> Days => Enumerable.Range(0, To.DayNumber - From.DayNumber + 1)
                                                       .Select(From.AddDays);
        /// <summary>Camera đang chọn; <c>null</c> = tất cả camera.</summary>
        public string? Camera => cameraBox.SelectedItem as string is { } v && v != StringTable.li() ? v : null;

        /// <summary>Nạp danh sách camera (giữ lựa chọn hiện tại nếu vẫn còn trong danh sách).</summary>
        public void SetCameras(IEnumerable<string> cams)
        {
            var current = cameraBox.SelectedItem as string ?? StringTable.li();
            // The "all" entry is always first, followed by distinct names in NaturalOrder order.
            var items = new[] { StringTable.li() }.Concat(cams.Distinct().OrderBy(c => c, global::CaltaRio.Core.NaturalOrder.Instance)).ToArray();
            // An unchanged list returns early, so the combo box is not reset and no
            // selection-change reload fires.
            if (items.SequenceEqual(cameraBox.ItemsSource as IEnumerable<string> ?? Array.Empty<string>())) return;
            cameraBox.ItemsSource = items;
            // If the earlier camera has disappeared, selection falls back to "all".
            cameraBox.SelectedItem = items.Contains(current) ? current : StringTable.li();
        }

        /// <summary>Camera có nằm trong danh sách hiện tại hay không — dùng để giữ camera đang xem sau khi tải lại danh sách.</summary>
        public bool HasCamera(string camera) => (cameraBox.ItemsSource as IEnumerable<string> ?? Array.Empty<string>()).Contains(camera);

        /// <summary>Dòng tóm tắt bộ lọc dùng trên tiêu đề PDF / nhãn HTML</summary>
        public string BuildFilterText()
        {
            var ngăn = StringTable.StringAt11();
            var trả = new[]
            {
                Camera is { } cam ? StringTable.lL() + cam : StringTable.StringAt2(),
                emotionBox.SelectedItem is string emo && emo != StringTable.li() ? StringTable.ll() + emo : StringTable.StringAt2(),
                Search.Text.Trim() is { Length: > 0 } kw && Children.Contains(Search) ? StringTable.lM() + kw + StringTable.lm() : StringTable.StringAt2(),
            };
            // Empty parts are dropped, so the separator never appears doubled or at either end.
            return string.Join(ngăn, trả.Where(x => x.Length > 0));
        }

        /// <summary>Gợi ý tên tệp từ khung ngày</summary>
        public string FileRange => From == To ? From.ToString(StringTable.LY())
                                              : From.ToString(StringTable.LY()) + StringTable.lN() + To.ToString(StringTable.LY());

        /// <summary>
        /// Moving From past To drags To along; OnToDateChanged does the mirror image, so the range
        /// stays valid in both directions.
        /// </summary>
        private void OnFromDateChanged(DateTime d) { if (fromPicker.Date > toPicker.Date) toPicker.Date = fromPicker.Date; DaysChanged?.Invoke(); }
        private void OnToDateChanged(DateTime d) { if (toPicker.Date < fromPicker.Date) fromPicker.Date = toPicker.Date; DaysChanged?.Invoke(); }

        private void HookTimeBox(TextBox tb)
        {
            // Leaving the box or pressing Enter raises Changed so the time filter reloads.
            tb.LostFocus += (_,_) => Changed?.Invoke();
            tb.KeyDown   += (_, e) => { if (e.Key == Key.Return) Changed?.Invoke(); };
        }
        private void OnCameraChanged(object _, SelectionChangedEventArgs e) => Changed?.Invoke();
        private void OnEmotionChanged(object _, SelectionChangedEventArgs e) => Changed?.Invoke();
        private void OnSearchChanged(object _, TextChangedEventArgs e) => Changed?.Invoke();
    }
}
