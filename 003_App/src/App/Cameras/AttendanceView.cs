/*
 * Shows and edits attendance data in six tabs: enrolled people with their faces, shifts, one
 * record per person and day, monthly totals, leave beside holidays, and manual punches. The roster
 * (shifts, assignments, leave, holidays, punches) and the face profiles are read from the data
 * folder when the view is first loaded. Each edit builds the next roster or profile list and
 * writes it through SaveRoster or SaveProfiles; only after that write does the view swap its
 * in-memory state and refill the lists through RefreshRoster. Daily records are built off the UI
 * thread from the event store's face detections, the profiles and the roster, then cached
 * unfiltered and narrowed into the grid by group and search text. The monthly tab builds a whole
 * month of daily records and sums them per person. Faces are added from photo files or a camera
 * frame through the shared detector, and a daily or monthly report can be saved as an HTML page
 * that also embeds its rows as data.
 */
using CaltaRio.App;
using CaltaRio.Core;
using CaltaRio.Sdk;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Localization;
using Microsoft.Win32;
using Support;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Attendance;
using CaltaRio.Dialogs;
using Core;
using DailyRecord = Attendance.DailyAttendance;
using Holiday = Attendance.NamedDay;
using LeaveRecord = Attendance.LedgerEntry;
using MonthlySummary = Attendance.AttendanceSummary;
using Person = Attendance.FaceProfile;
using PunchRecord = Attendance.AuditRecord;
using ScheduleDialog = CaltaRio.Dialogs.ScheduleDialog;
using Shift = Attendance.WorkShift;

namespace App.Cameras;

/// <summary>Attendance screen: people, shifts, daily records, monthly summary, leave, holidays and manual punches.</summary>
internal sealed partial class AttendanceView : DockPanel
{
    /// <summary>"All groups" in the filter lists.</summary>
    private const string AllGroups = "Tất cả nhóm";
    /// <summary>Culture for hours, credits and leave days.</summary>
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo(StringTable.StringAt1035());
    /// <summary>All remaining width.</summary>
    private static readonly DataGridLength Fill = new(1, DataGridLengthUnitType.Star);
    /// <summary>
    /// Holds the six tabs in construction order; OnTabChanged compares the selected tab's header
    /// text with the daily and monthly header texts to decide what to rebuild.
    /// </summary>
    private readonly TabControl tabs;
    /// <summary>
    /// Each collection is the ItemsSource of one grid and is filled in place through Refill, so the
    /// grid's binding stays attached to the same instance.
    /// </summary>
    private readonly ObservableCollection<PersonRow> people;
    private readonly ObservableCollection<ShiftRow> shifts;
    private readonly ObservableCollection<DailyRecordRow> daily;
    private readonly ObservableCollection<MonthlySummaryRow> monthly;
    private readonly ObservableCollection<LeaveRow> leaves;
    private readonly ObservableCollection<HolidayRow> holidays;
    private readonly ObservableCollection<PunchRow> punches;
    /// <summary>
    /// Read-only grids whose columns are added by hand in the Build*Tab methods; the export reads
    /// the daily and monthly grids' column headers in that same order.
    /// </summary>
    private readonly DataGrid rosterGrid;
    private readonly DataGrid shiftsGrid;
    private readonly DataGrid dailyGrid;
    private readonly DataGrid monthlyGrid;
    private readonly DataGrid leavesGrid;
    private readonly DataGrid holidaysGrid;
    private readonly DataGrid punchesGrid;
    /// <summary>
    /// One status line per tab; the holidays panel makes its own status line in BuildLeaveTab, so
    /// there is no field for it.
    /// </summary>
    private readonly TextBlock rosterStatus;
    private readonly TextBlock shiftsStatus;
    private readonly TextBlock dailyStatus;
    private readonly TextBlock monthlyStatus;
    private readonly TextBlock leavesStatus;
    private readonly TextBlock punchesStatus;
    /// <summary>Roster tab: camera channel a face photo is captured from.</summary>
    private readonly ComboBox cameraBox;
    /// <summary>Roster tab: shift of the selected person.</summary>
    private readonly ComboBox rosterShift;
    /// <summary>Daily tab: first day of the range.</summary>
    private readonly DatePickerButton dailyFrom;
    /// <summary>Daily tab: last day of the range.</summary>
    private readonly DatePickerButton dailyTo;
    /// <summary>Holidays: day of the new holiday.</summary>
    private readonly DatePickerButton holidayDate;
    /// <summary>Daily tab: group filter.</summary>
    private readonly ComboBox dailyGroup;
    /// <summary>Monthly tab: group filter.</summary>
    private readonly ComboBox monthlyGroup;
    /// <summary>Monthly tab: month, the last 24 listed newest first.</summary>
    private readonly ComboBox monthPicker;
    /// <summary>Daily tab: search text.</summary>
    private readonly TextBox dailySearch;
    /// <summary>Holidays: name of the new holiday.</summary>
    private readonly TextBox holidayName;
    /// <summary>
    /// Buttons are created in the constructor before any tab is built, because each Build*Tab
    /// method places them in its toolbar and attaches their Click handlers.
    /// </summary>
    private readonly Button addPersonButton;
    private readonly Button loadPhotosButton;
    private readonly Button captureButton;
    private readonly Button assignShiftButton;
    private readonly Button editPersonButton;
    private readonly Button deletePersonButton;
    private readonly Button addShiftButton;
    private readonly Button editShiftButton;
    private readonly Button deleteShiftButton;
    private readonly Button defaultShiftButton;
    private readonly Button reloadDailyButton;
    private readonly Button punchButton;
    private readonly Button exportDailyButton;
    private readonly Button syncMonthButton;
    private readonly Button exportMonthButton;
    private readonly Button addLeaveButton;
    private readonly Button deleteLeaveButton;
    private readonly Button addHolidayButton;
    private readonly Button deleteHolidayButton;
    private readonly Button punchTodayButton;
    private readonly Button reloadPunchesButton;
    /// <summary>Modal dialogs belong to this window.</summary>
    private readonly Window owner;
    private readonly RetentionMonitor retention;
    /// <summary>Cameras currently configured.</summary>
    private readonly Func<IReadOnlyList<CameraConfig>> getCameras;
    /// <summary>Display name of a camera channel.</summary>
    private readonly Func<CameraConfig, int, string> channelName;
    /// <summary>
    /// Set on the first Loaded event so that later Loaded events, which WPF raises again whenever
    /// the view is re-attached to a visual tree, do not read the stores again.
    /// </summary>
    private bool loaded;
    /// <summary>Shifts, assignments, leave, holidays and manual punches, kept in the data folder.</summary>
    private readonly RosterStore rosterStore = new(StoragePaths.Data);
    /// <summary>The enrolled people with their faces, kept in the data folder.</summary>
    private readonly FaceProfileStore profileStore = new(StoragePaths.Data);
    /// <summary>
    /// Created in the constructor with this view; it reads the roster field at each call, so it
    /// always sees the roster last saved or loaded.
    /// </summary>
    private readonly ShiftAssignments shiftAssignments;
    /// <summary>
    /// Replaced only by Reload or by SaveRoster after a successful write, so the screen never shows
    /// a roster state that was not stored.
    /// </summary>
    private Employee roster = Employee.Default;
    /// <summary>
    /// Empty until the first Reload; SaveProfiles replaces the whole list after a successful write,
    /// and NameOf, the dialogs and the daily builder read it.
    /// </summary>
    private IReadOnlyList<Person> profiles = [];
    /// <summary>The daily range as last built, before the group and search filters.</summary>
    private IReadOnlyList<DailyRecord> dailyRecords = [];
    /// <summary>The chosen month as last built, before the group filter.</summary>
    private IReadOnlyList<MonthlySummary> monthlySummaries = [];

    /// <summary>
    /// The attendance screen over the configured cameras (<paramref name="getCameras"/>, each
    /// channel shown by <paramref name="channelName"/>); its dialogs belong to <paramref name="owner"/>.
    /// The roster and people are read when the view is first shown.
    /// </summary>
    public AttendanceView(Window owner, RetentionMonitor retention, Func<IReadOnlyList<CameraConfig>> getCameras, Func<CameraConfig, int, string> channelName)
    {
        this.owner = owner;
        this.retention = retention;
        this.getCameras = getCameras;
        this.channelName = channelName;
        // Made before any grid or list exists; OnRosterSelectionChanged uses it only after people
        // have been loaded.
        shiftAssignments = new ShiftAssignments(this);
        people = new ObservableCollection<PersonRow>();
        shifts = new ObservableCollection<ShiftRow>();
        daily = new ObservableCollection<DailyRecordRow>();
        monthly = new ObservableCollection<MonthlySummaryRow>();
        leaves = new ObservableCollection<LeaveRow>();
        holidays = new ObservableCollection<HolidayRow>();
        punches = new ObservableCollection<PunchRow>();
        rosterGrid = CreateGrid();
        shiftsGrid = CreateGrid();
        dailyGrid = CreateGrid();
        monthlyGrid = CreateGrid();
        leavesGrid = CreateGrid();
        holidaysGrid = CreateGrid();
        punchesGrid = CreateGrid();
        rosterStatus = Status();
        shiftsStatus = Status();
        dailyStatus = Status();
        monthlyStatus = Status();
        leavesStatus = Status();
        punchesStatus = Status();
        cameraBox = new ComboBox { MinWidth = 160 };
        rosterShift = new ComboBox { MinWidth = 140 };
        dailyGroup = new ComboBox { MinWidth = 120 };
        monthlyGroup = new ComboBox { MinWidth = 120 };
        monthPicker = new ComboBox { MinWidth = 120 };
        // Starts the daily range on the first day of the current month: on the 17th,
        // Today.AddDays(1 - 17) steps back 16 days to the 1st.
        dailyFrom = new DatePickerButton(DateTime.Today.AddDays(1 - DateTime.Today.Day));
        dailyTo = new DatePickerButton(DateTime.Today);
        holidayDate = new DatePickerButton(DateTime.Today);
        dailySearch = new TextBox { Width = 160, VerticalContentAlignment = VerticalAlignment.Center };
        holidayName = new TextBox { Width = 180, VerticalContentAlignment = VerticalAlignment.Center };
        // Local factory that gives every toolbar button the same minimum width and padding; only
        // its content text differs.
        static Button Action(string text) => new() { Content = text, MinWidth = 36, Padding = new Thickness(10, 2, 10, 2) };
        addPersonButton = Action("+");
        loadPhotosButton = Action(StringTable.OpenFolderLabel());
        captureButton = Action(StringTable.PictureHeader());
        assignShiftButton = Action(StringTable.OkLabel());
        editPersonButton = Action(StringTable.StringAt323());
        deletePersonButton = Action(StringTable.StringAt324());
        addShiftButton = Action("+");
        editShiftButton = Action(StringTable.StringAt323());
        deleteShiftButton = Action(StringTable.StringAt324());
        defaultShiftButton = Action(StringTable.StringAt4236());
        reloadDailyButton = Action(StringTable.RetryButtonText());
        punchButton = Action(StringTable.StringAt1027());
        exportDailyButton = Action(StringTable.SaveText());
        syncMonthButton = Action(StringTable.RetryButtonText());
        exportMonthButton = Action(StringTable.SaveText());
        addLeaveButton = Action("+");
        deleteLeaveButton = Action(StringTable.StringAt324());
        addHolidayButton = Action("+");
        deleteHolidayButton = Action(StringTable.StringAt324());
        punchTodayButton = Action("+");
        reloadPunchesButton = Action(StringTable.RetryButtonText());
        tabs = new TabControl();
        // Each tab pairs a header with content built now; the Build*Tab calls run here and so need
        // the buttons, grids and boxes created above.
        foreach ((string header, UIElement content) in new[]
        {
            (StringTable.StringAt941(), BuildRosterTab()), (StringTable.StringAt944(), BuildShiftsTab()), (StringTable.StringAt932(), BuildDailyTab()),
            (StringTable.StringAt933(), BuildMonthlyTab()), (StringTable.StringAt862(), BuildLeaveTab()), (StringTable.StringAt1029(), BuildPunchesTab()),
        })
        {
            // The header is stored as a plain string, which OnTabChanged reads back with "as
            // string" to compare.
            tabs.Items.Add(new TabItem { Header = header, Content = content });
        }
        // SelectionChanged is a bubbling routed event, so selection changes in the grids and combo
        // boxes inside the tabs also reach this handler; OnTabChanged filters those out by the
        // event's original source.
        tabs.SelectionChanged += OnTabChanged;
        Children.Add(tabs);
        // The stores are not read here but on Loaded, so construction does no file I/O.
        Loaded += OnLoaded;
    }

    /// <summary>The shift each person works, as the roster assigns it.</summary>
    private sealed class ShiftAssignments(AttendanceView view)
    {
        /// <summary>The person's own shift, else the default one.</summary>
        public Shift ShiftOf(string code) => view.roster.FindShift(code);
    }

    private static DataGrid CreateGrid()
    {
        return new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false };
    }

    /// <summary>
    /// The status text stretches after the toolbar and trims with an ellipsis when the line runs
    /// out of width.
    /// </summary>
    private static TextBlock Status()
    {
        return new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(14, 0, 0, 0) };
    }

    /// <summary>
    /// An empty Border used as a fixed-width spacer between toolbar items; 14 separates groups of
    /// tools, 8 separates items within a group.
    /// </summary>
    private static Border Gap(double width = 8)
    {
        Border gap = new();
        gap.Width = width;
        return gap;
    }

    /// <summary>
    /// A label placed before a control; the optional left margin sets it apart from the tools
    /// before it.
    /// </summary>
    private static TextBlock Caption(string text, double left = 0)
    {
        return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 8, 0) };
    }

    /// <summary>
    /// Bindings are one-way because the row records expose formatted values for display and most of
    /// them have no setter.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string path, DataGridLength width)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { Mode = BindingMode.OneWay },
            Width = width
        });
    }

    /// <summary>
    /// All status messages go through this method so each one is shown the same way by StatusText.
    /// </summary>
    private static void Show(TextBlock status, string text, StatusTone tone)
    {
        StatusText.SetStatus(status, text, tone, true);
    }

    /// <summary>Toolbar and status line on top, an optional legend at the bottom, the grid filling the rest.</summary>
    private static DockPanel BuildTab(UIElement[] tools, TextBlock status, DataGrid grid, IEnumerable source, string legend = null)
    {
        // The toolbar wraps onto further lines when the tab is too narrow for all its tools.
        WrapPanel toolbar = new();
        foreach (UIElement tool in tools)
        {
            toolbar.Children.Add(tool);
        }
        PanelLayout.TightenChildren(toolbar);
        // The header is a DockPanel so that the toolbar docks left and the status text, added
        // last, fills the rest of the line.
        DockPanel header = new() { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(toolbar, Dock.Left);
        header.Children.Add(toolbar);
        header.Children.Add(status);
        // The styles are applied before ItemsSource is set, so the first rows already appear with
        // them.
        DataGridHelper.ApplyDataGridStyles(grid, null, false, true);
        grid.ItemsSource = source;
        grid.Margin = new Thickness(0, 8, 0, 0);
        // Children are added in order: the header docked to the top, the optional legend docked to
        // the bottom, and the grid last so that it takes the remaining space as the panel's last
        // child.
        DockPanel panel = new();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        if (legend != null)
        {
            TextBlock legendBlock = new() { Text = legend, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            // A resource reference, unlike a fixed brush, keeps following the resource if it is
            // replaced later, for example by a theme change.
            legendBlock.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            DockPanel.SetDock(legendBlock, Dock.Bottom);
            panel.Children.Add(legendBlock);
        }
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>Name the operating-system account answers to, used when no account is signed in.</summary>
    private string Who => PermissionGate.Current?.Name ?? Environment.UserName;

    /// <summary>
    /// Builds the toolbar for people, photos, camera capture, shift assignment, edit and delete,
    /// with columns bound to PersonRow.
    /// </summary>
    private UIElement BuildRosterTab()
    {
        rosterShift.ToolTip = StringTable.StringAt931();
        DockPanel panel = BuildTab([addPersonButton, Gap(), loadPhotosButton, Gap(), Caption(StringTable.StringAt548(), 14), cameraBox, Gap(), captureButton, Gap(14), rosterShift, Gap(), assignShiftButton, Gap(14), editPersonButton, Gap(), deletePersonButton], rosterStatus, rosterGrid, people);
        AddColumn(rosterGrid, StringTable.StringAt939(), StringTable.StringAt940(), 100);
        AddColumn(rosterGrid, StringTable.StringAt941(), StringTable.StringAt213(), 240);
        AddColumn(rosterGrid, StringTable.StringAt942(), StringTable.StringAt943(), 160);
        AddColumn(rosterGrid, StringTable.StringAt944(), StringTable.StringAt945(), 160);
        AddColumn(rosterGrid, StringTable.StringAt946(), StringTable.StringAt947(), 120);
        AddColumn(rosterGrid, StringTable.StringAt948(), StringTable.StringAt949(), Fill);
        // The row's context menu runs the same EditPerson and DeletePerson methods as the toolbar
        // buttons, so both paths behave alike.
        DataGridHelper.AddRowMenu<PersonRow>(rosterGrid, StringTable.StringAt323(), EditPerson, StringTable.StringAt324(), null, DeletePerson, null);
        // Selecting a person preselects their current shift in the box beside the assign button.
        rosterGrid.SelectionChanged += OnRosterSelectionChanged;
        addPersonButton.Click += OnAddPersonClick;
        editPersonButton.Click += OnEditPersonClick;
        deletePersonButton.Click += OnDeletePersonClick;
        loadPhotosButton.Click += OnLoadPhotosClick;
        captureButton.Click += OnCaptureClick;
        assignShiftButton.Click += OnAssignShiftClick;
        // The shift box holds Shift objects from roster.Shifts (set in RefreshRoster), so it names
        // the property shown for each shift.
        rosterShift.DisplayMemberPath = StringTable.StringAt213();
        return panel;
    }

    /// <summary>
    /// The shift tab's toolbar adds, edits and deletes shifts and sets the default shift; its
    /// columns bind to ShiftRow.
    /// </summary>
    private UIElement BuildShiftsTab()
    {
        DockPanel panel = BuildTab([addShiftButton, Gap(), editShiftButton, Gap(), deleteShiftButton, Gap(14), defaultShiftButton], shiftsStatus, shiftsGrid, shifts);
        AddColumn(shiftsGrid, StringTable.StringAt944(), StringTable.StringAt213(), 200);
        AddColumn(shiftsGrid, StringTable.StringAt961(), StringTable.StringAt962(), 170);
        AddColumn(shiftsGrid, StringTable.StringAt963(), StringTable.StringAt964(), 140);
        AddColumn(shiftsGrid, StringTable.StringAt965(), StringTable.StringAt966(), 190);
        AddColumn(shiftsGrid, StringTable.StringAt967(), StringTable.StringAt968(), 140);
        AddColumn(shiftsGrid, StringTable.StringAt969(), StringTable.StringAt470(), Fill);
        DataGridHelper.AddRowMenu<ShiftRow>(shiftsGrid, StringTable.StringAt323(), EditShift, StringTable.StringAt324(), null, DeleteShift, null);
        addShiftButton.Click += OnAddShiftClick;
        editShiftButton.Click += OnEditShiftClick;
        deleteShiftButton.Click += OnDeleteShiftClick;
        defaultShiftButton.Click += OnSetDefaultShiftClick;
        return panel;
    }

    /// <summary>
    /// Builds the daily tab: a date range, a group filter, search, rebuild, manual punch and
    /// export, over sixteen columns bound to DailyRecordRow.
    /// </summary>
    private UIElement BuildDailyTab()
    {
        // Until RefreshRoster supplies the real groups, the filter holds only its first "all"
        // entry; index 0 always means no group filter in ApplyDailyFilter.
        dailyGroup.ItemsSource = new string[] { StringTable.StringAt952() };
        // The selection is set before the SelectionChanged handler is attached below, so building
        // the tab runs no filtering.
        dailyGroup.SelectedIndex = 0;
        DockPanel panel = BuildTab([Caption(StringTable.StringAt973()), dailyFrom, Caption(StringTable.StringAt974(), 8), dailyTo, Gap(), dailyGroup, Gap(), Caption(StringTable.StringAt975(), 6), dailySearch, Gap(), reloadDailyButton, Gap(14), punchButton, Gap(), exportDailyButton], dailyStatus, dailyGrid, daily, StringTable.StringAt976());
        AddColumn(dailyGrid, StringTable.StringAt977(), StringTable.StringAt978(), 120);
        AddColumn(dailyGrid, StringTable.StringAt939(), StringTable.StringAt940(), 80);
        AddColumn(dailyGrid, StringTable.StringAt941(), StringTable.StringAt213(), 180);
        AddColumn(dailyGrid, StringTable.StringAt942(), StringTable.StringAt943(), 110);
        AddColumn(dailyGrid, StringTable.StringAt944(), StringTable.StringAt945(), 110);
        AddColumn(dailyGrid, StringTable.StringAt979(), StringTable.StringAt980(), 80);
        AddColumn(dailyGrid, StringTable.StringAt981(), StringTable.StringAt982(), 80);
        AddColumn(dailyGrid, StringTable.StringAt983(), StringTable.StringAt984(), 95);
        AddColumn(dailyGrid, StringTable.StringAt985(), StringTable.StringAt986(), 90);
        AddColumn(dailyGrid, StringTable.StringAt987(), StringTable.StringAt988(), 75);
        AddColumn(dailyGrid, StringTable.StringAt989(), StringTable.StringAt968(), 112);
        AddColumn(dailyGrid, StringTable.StringAt990(), StringTable.StringAt991(), 60);
        AddColumn(dailyGrid, StringTable.StringAt992(), StringTable.StringAt993(), 70);
        AddColumn(dailyGrid, StringTable.StringAt172(), StringTable.StringAt994(), 260);
        AddColumn(dailyGrid, StringTable.StringAt995(), StringTable.StringAt996(), 80);
        AddColumn(dailyGrid, StringTable.StringAt548(), StringTable.StringAt997(), Fill);
        // The daily grid's row menu has one entry, which opens that record's day with a manual
        // punch.
        DataGridHelper.AddRowMenu<DailyRecordRow>(dailyGrid, StringTable.StringAt998(), ShowRecordDay, null, null, null, null);
        reloadDailyButton.Click += OnReloadDailyClick;
        dailyGroup.SelectionChanged += OnDailyGroupChanged;
        // The filter is applied on every keystroke, but it only narrows the cached dailyRecords
        // and does not rebuild them.
        dailySearch.TextChanged += OnDailySearchChanged;
        punchButton.Click += OnPunchDayClick;
        exportDailyButton.Click += OnExportDailyClick;
        return panel;
    }

    private UIElement BuildMonthlyTab()
    {
        // The first day of this month and the 23 before it, newest first: on the 17th,
        // AddDays(-16) gives the 1st, then AddMonths(-i) steps back i months.
        DateTime[] months = Enumerable.Range(0, 24).Select(i => DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-i)).ToArray();
        monthPicker.ItemsSource = months.Select(m => StringTable.StringAt4285() + m.ToString(StringTable.StringAt1049())).ToArray();
        // Selected before OnMonthChanged is attached below, so building the tab does not start
        // SyncMonth.
        monthPicker.SelectedIndex = 0;
        // The Tag keeps the dates parallel to the shown labels, so ChosenMonth maps the selected
        // index back to its month.
        monthPicker.Tag = months;
        monthlyGroup.ItemsSource = new string[] { StringTable.StringAt952() };
        monthlyGroup.SelectedIndex = 0;
        DockPanel panel = BuildTab([monthPicker, Gap(), monthlyGroup, Gap(), syncMonthButton, Gap(14), exportMonthButton], monthlyStatus, monthlyGrid, monthly, StringTable.StringAt976());
        AddColumn(monthlyGrid, StringTable.StringAt939(), StringTable.StringAt940(), 80);
        AddColumn(monthlyGrid, StringTable.StringAt941(), StringTable.StringAt213(), 170);
        AddColumn(monthlyGrid, StringTable.StringAt942(), StringTable.StringAt943(), 100);
        AddColumn(monthlyGrid, StringTable.StringAt990(), StringTable.StringAt1005(), 60);
        AddColumn(monthlyGrid, StringTable.StringAt1006(), StringTable.StringAt1007(), 65);
        AddColumn(monthlyGrid, StringTable.StringAt1008(), StringTable.StringAt984(), 80);
        AddColumn(monthlyGrid, StringTable.StringAt1009(), StringTable.StringAt986(), 80);
        AddColumn(monthlyGrid, StringTable.StringAt989(), StringTable.StringAt968(), 112);
        AddColumn(monthlyGrid, StringTable.StringAt1010(), StringTable.StringAt1011(), 55);
        AddColumn(monthlyGrid, StringTable.StringAt1012(), StringTable.StringAt1013(), 55);
        AddColumn(monthlyGrid, StringTable.StringAt1014(), StringTable.StringAt1015(), 45);
        AddColumn(monthlyGrid, StringTable.StringAt1016(), StringTable.StringAt1017(), 100);
        // One column per possible day of the month, 31 in all; each binds to the summary's symbol
        // at the zero-based index day - 1, and the FallbackValue is shown when the binding finds
        // no value for that day.
        for (int day = 1; day <= 31; day++)
        {
            monthlyGrid.Columns.Add(new DataGridTextColumn
            {
                Header = day.ToString(CultureInfo.InvariantCulture),
                Binding = new Binding($"{StringTable.StringAt1018()}{day - 1}{StringTable.StringAt1019()}") { Mode = BindingMode.OneWay, FallbackValue = StringTable.StringAt2() },
                Width = 36
            });
        }
        syncMonthButton.Click += OnSyncMonthClick;
        monthPicker.SelectionChanged += OnMonthChanged;
        monthlyGroup.SelectionChanged += OnMonthlyGroupChanged;
        exportMonthButton.Click += OnExportMonthClick;
        return panel;
    }

    /// <summary>First day of the month chosen on the monthly tab, or today when none is.</summary>
    private DateTime ChosenMonth
    {
        get
        {
            // Without the date array or a selection this returns today rather than a first day;
            // SyncMonth rebuilds day 1 from its year and month.
            if (monthPicker.Tag is not DateTime[] months || monthPicker.SelectedIndex < 0)
            {
                return DateTime.Today;
            }
            return months[monthPicker.SelectedIndex];
        }
    }

    /// <summary>Leave on the left, holidays on the right.</summary>
    private UIElement BuildLeaveTab()
    {
        // The leave panel and the holiday panel are each built by BuildTab and sit side by side in
        // one tab.
        DockPanel leavePanel = BuildTab([addLeaveButton, Gap(), deleteLeaveButton], leavesStatus, leavesGrid, leaves);
        AddColumn(leavesGrid, StringTable.StringAt977(), StringTable.StringAt978(), 100);
        AddColumn(leavesGrid, StringTable.StringAt939(), StringTable.StringAt940(), 80);
        AddColumn(leavesGrid, StringTable.StringAt941(), StringTable.StringAt213(), 170);
        AddColumn(leavesGrid, StringTable.StringAt862(), StringTable.StringAt639(), 150);
        AddColumn(leavesGrid, StringTable.StringAt1022(), StringTable.StringAt1023(), 80);
        AddColumn(leavesGrid, StringTable.StringAt860(), StringTable.StringAt1024(), 90);
        AddColumn(leavesGrid, StringTable.StringAt293(), StringTable.StringAt1025(), Fill);
        // The holiday panel's status is a local that the holiday button lambdas below capture.
        TextBlock holidaysStatus = Status();
        DockPanel holidayPanel = BuildTab([Caption(StringTable.StringAt977()), holidayDate, Gap(), Caption(StringTable.StringAt941(), 6), holidayName, Gap(), addHolidayButton, Gap(), deleteHolidayButton], holidaysStatus, holidaysGrid, holidays);
        AddColumn(holidaysGrid, StringTable.StringAt977(), StringTable.StringAt978(), 110);
        AddColumn(holidaysGrid, StringTable.StringAt1026(), StringTable.StringAt213(), Fill);
        addLeaveButton.Click += (_, _) => AddLeave();
        deleteLeaveButton.Click += (_, _) => DeleteLeave();
        addHolidayButton.Click += (_, _) => AddHoliday(holidaysStatus);
        deleteHolidayButton.Click += (_, _) => DeleteHoliday(holidaysStatus);
        // Leave takes three fifths and holidays two fifths of the width, with a 14-pixel gutter
        // between them; the leave panel stays in the default column 0.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        Grid.SetColumn(holidayPanel, 2);
        grid.Children.Add(leavePanel);
        grid.Children.Add(holidayPanel);
        return grid;
    }

    /// <summary>
    /// Builds the manual punch tab: add a punch for today and reread the stores, with six columns
    /// bound to PunchRow.
    /// </summary>
    private UIElement BuildPunchesTab()
    {
        DockPanel panel = BuildTab([punchTodayButton, Gap(), reloadPunchesButton], punchesStatus, punchesGrid, punches);
        AddColumn(punchesGrid, StringTable.StringAt1027(), StringTable.StringAt1028(), 140);
        AddColumn(punchesGrid, StringTable.StringAt939(), StringTable.StringAt940(), 80);
        AddColumn(punchesGrid, StringTable.StringAt941(), StringTable.StringAt213(), 180);
        AddColumn(punchesGrid, StringTable.StringAt1029(), StringTable.StringAt1030(), Fill);
        AddColumn(punchesGrid, StringTable.StringAt1031(), StringTable.StringAt1032(), 130);
        AddColumn(punchesGrid, StringTable.StringAt1033(), StringTable.StringAt1034(), 140);
        punchTodayButton.Click += OnPunchTodayClick;
        reloadPunchesButton.Click += OnReloadPunchesClick;
        return panel;
    }

    /// <summary>Captures a frame from the chosen camera channel and adds the face found in it to the selected person.</summary>
    private async Task CapturePhoto()
    {
        // Needs both a selected person and a loaded detector; the assignment inside the condition
        // picks up the shared detector only when a person is selected.
        var person = SelectedPerson();
        ObjectDetector2 detector = null;
        if (person == null || (detector = ObjectDetector2.Shared) == null)
        {
            // The install prompt appears only when the models are missing; when they are installed
            // but no person is selected, the method just returns.
            if (!ObjectDetector2.Installed)
            {
                PromptDetectorInstall();
            }
            return;
        }
        // The camera box holds CameraChannel entries built in Reload; with no channel chosen, a
        // neutral hint is shown.
        if (cameraBox.SelectedItem is not CameraChannel channel)
        {
            Show(rosterStatus, StringTable.StringAt4303(), StatusTone.Neutral);
            return;
        }
        using IDisposable activity = ButtonActivity.Begin(captureButton, true);
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            // await using disposes the stream once the method leaves this block, whether it
            // succeeds or fails.
            await using CameraTileStream stream = new(channel.Camera, channel.Channel, _ => Task.FromResult<byte[]>(null));
            // A null frame is turned into an exception so that it reaches the same failure message
            // path as the other errors.
            byte[] frame = await stream.FetchFrameAsync(timeout.Token, true, true) ?? throw new InvalidOperationException(StringTable.StringAt4304());
            // Decoding runs on a pool thread to keep the UI responsive; passing the token only
            // cancels the work if it has not started yet.
            BitmapSource image = await Task.Run(() => ImageOps.DecodeImage(frame), timeout.Token);
            ObjectDetector2.DetectionResult result = await detector.AnalyzeAsync(image, timeout.Token);
            // A null result means the detector found no face, which is shown as a failure and
            // leaves the person unchanged.
            if (result != null)
            {
                AddFace(person, result, StringTable.StringAt3966());
            }
            else
            {
                Show(rosterStatus, StringTable.StringAt4305(), StatusTone.Failure);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Show(rosterStatus, MainWindow.DescribeException(ex), StatusTone.Failure);
        }
    }

    /// <summary>Asks where to save the daily range or the chosen month, then writes the report.</summary>
    private async Task Export(Button button, TextBlock status, bool forMonth)
    {
        // The daily export uses the range pickers; the monthly export uses the chosen month.
        DateOnly from, to;
        if (!forMonth)
        {
            from = DateOnly.FromDateTime(dailyFrom.Date);
            to = DateOnly.FromDateTime(dailyTo.Date);
        }
        else
        {
            from = DateOnly.FromDateTime(ChosenMonth);
            // The last day of the month is the first day plus one month minus one day, so 31, 30,
            // 29 or 28 days depending on the month.
            to = DateOnly.FromDateTime(ChosenMonth).AddMonths(1).AddDays(-1);
        }
        // The title is used for the suggested file name and for the page's title and heading.
        string title = !forMonth
            ? from.ToString(StringTable.StringAt1192()) + StringTable.StringAt1222() + to.ToString(StringTable.StringAt1192())
            : StringTable.StringAt4298() + from.ToString(StringTable.StringAt1047());
        SaveFileDialog dialog = new()
        {
            Title = StringTable.StringAt4299(),
            Filter = StringTable.StringAt244(),
            FileName = StringTable.StringAt4300() + title + StringTable.StringAt76(),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog both stop here.
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }
        try
        {
            // RunAsync runs the write with a cancellation token tied to the button; true means the
            // report was written, false means it was stopped, which is shown as neutral.
            if (await ButtonCancel.RunAsync(button, StringTable.StringAt4301(), ct => WriteExportAsync(dialog.FileName, forMonth, from, to, title, ct)))
            {
                Show(status, StringTable.StringAt3843() + Path.GetFileName(dialog.FileName) + StringTable.StringAt380(), StatusTone.Success);
            }
            else
            {
                Show(status, StringTable.StringAt4302(), StatusTone.Neutral);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show(status, StringTable.StringAt42(), StatusTone.Failure);
        }
    }

    private async void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores SelectionChanged events that bubbled up from grids and combo boxes inside the
        // tabs.
        if (e.OriginalSource != tabs)
        {
            return;
        }
        string header = (tabs.SelectedItem as TabItem)?.Header as string;
        // Entering the daily tab rebuilds its records, so detections stored since the last visit
        // are included.
        if (header == StringTable.StringAt932())
        {
            await ReloadDaily();
        }
        // Entering the monthly tab likewise rebuilds the chosen month's totals.
        if (header == StringTable.StringAt933())
        {
            await SyncMonth();
        }
    }

    /// <summary>
    /// Defers the install prompt through the dispatcher, so its file dialog opens after the current
    /// handler returns.
    /// </summary>
    private void QueuePromptDetectorInstall()
    {
        Dispatcher.BeginInvoke(new Action(PromptDetectorInstall));
    }

    /// <summary>
    /// Shows the selected person's shift in the shift box, ready to be changed and assigned.
    /// </summary>
    private void OnRosterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (rosterGrid.SelectedItem is PersonRow row)
        {
            rosterShift.SelectedItem = shiftAssignments.ShiftOf(row.Code);
        }
    }

    /// <summary>
    /// Async void as an event handler; the work is done in AddPerson.
    /// </summary>
    private async void OnAddPersonClick(object sender, RoutedEventArgs e)
    {
        await AddPerson();
    }

    /// <summary>
    /// Edits the person selected in the roster, or shows a hint when no row is selected.
    /// </summary>
    private async void OnEditPersonClick(object sender, RoutedEventArgs e)
    {
        if (rosterGrid.SelectedItem is PersonRow row)
        {
            await EditPerson(row);
        }
        else
        {
            Show(rosterStatus, StringTable.StringAt4283(), StatusTone.Neutral);
        }
    }

    /// <summary>
    /// Deletes the person selected in the roster after DeletePerson's confirmation, or shows a hint
    /// when no row is selected.
    /// </summary>
    private async void OnDeletePersonClick(object sender, RoutedEventArgs e)
    {
        if (rosterGrid.SelectedItem is PersonRow row)
        {
            await DeletePerson(row);
        }
        else
        {
            Show(rosterStatus, StringTable.StringAt4283(), StatusTone.Neutral);
        }
    }

    /// <summary>
    /// Starts adding faces from photo files to the selected person.
    /// </summary>
    private async void OnLoadPhotosClick(object sender, RoutedEventArgs e)
    {
        await LoadPhotos();
    }

    /// <summary>
    /// Starts capturing a face for the selected person from the chosen camera.
    /// </summary>
    private async void OnCaptureClick(object sender, RoutedEventArgs e)
    {
        await CapturePhoto();
    }

    /// <summary>
    /// A null row makes EditShift open an empty dialog and add a new shift.
    /// </summary>
    private async void OnAddShiftClick(object sender, RoutedEventArgs e)
    {
        await EditShift(null);
    }

    /// <summary>
    /// Edits the shift selected in the grid, or shows a hint when none is selected.
    /// </summary>
    private async void OnEditShiftClick(object sender, RoutedEventArgs e)
    {
        if (shiftsGrid.SelectedItem is ShiftRow row)
        {
            await EditShift(row);
        }
        else
        {
            Show(shiftsStatus, StringTable.StringAt1038(), StatusTone.Neutral);
        }
    }

    /// <summary>
    /// Deletes the shift selected in the grid after confirmation, or shows a hint when none is
    /// selected.
    /// </summary>
    private async void OnDeleteShiftClick(object sender, RoutedEventArgs e)
    {
        if (shiftsGrid.SelectedItem is ShiftRow row)
        {
            await DeleteShift(row);
        }
        else
        {
            Show(shiftsStatus, StringTable.StringAt1038(), StatusTone.Neutral);
        }
    }

    /// <summary>
    /// Row-menu entry: opens the record's own person and day, reporting on the daily tab's status.
    /// </summary>
    private Task ShowRecordDay(DailyRecordRow row)
    {
        return ShowDayDetail(row.Code, row.Row.Day, dailyStatus);
    }

    /// <summary>
    /// Rebuilds the daily records for the range currently set in the pickers.
    /// </summary>
    private async void OnReloadDailyClick(object sender, RoutedEventArgs e)
    {
        await ReloadDaily();
    }

    /// <summary>
    /// Refilters the cached records; nothing is rebuilt.
    /// </summary>
    private void OnDailyGroupChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDailyFilter();
    }

    /// <summary>
    /// Refilters on every change of the search text.
    /// </summary>
    private void OnDailySearchChanged(object sender, TextChangedEventArgs e)
    {
        ApplyDailyFilter();
    }

    /// <summary>
    /// Uses the selected record's person and day; with no selection it opens today with no person
    /// preselected.
    /// </summary>
    private async void OnPunchDayClick(object sender, RoutedEventArgs e)
    {
        await ShowDayDetail((dailyGrid.SelectedItem as DailyRecordRow)?.Code, (dailyGrid.SelectedItem as DailyRecordRow)?.Row.Day ?? DateOnly.FromDateTime(DateTime.Today), dailyStatus);
    }

    /// <summary>
    /// When ButtonCancel.TryCancel reports that it handled the click, it ends there, so a click on
    /// a running export does not start another one.
    /// </summary>
    private async void OnExportDailyClick(object sender, RoutedEventArgs e)
    {
        if (ButtonCancel.TryCancel(exportDailyButton))
        {
            return;
        }
        await Export(exportDailyButton, dailyStatus, false);
    }

    /// <summary>
    /// Rebuilds the totals of the chosen month on demand.
    /// </summary>
    private async void OnSyncMonthClick(object sender, RoutedEventArgs e)
    {
        await SyncMonth();
    }

    /// <summary>
    /// Picking another month rebuilds its totals right away.
    /// </summary>
    private async void OnMonthChanged(object sender, SelectionChangedEventArgs e)
    {
        await SyncMonth();
    }

    /// <summary>
    /// Refilters the cached monthly summaries by group without rebuilding them.
    /// </summary>
    private void OnMonthlyGroupChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyMonthlyFilter();
    }

    /// <summary>
    /// Same cancel-or-start pattern as the daily export, for the chosen month.
    /// </summary>
    private async void OnExportMonthClick(object sender, RoutedEventArgs e)
    {
        if (ButtonCancel.TryCancel(exportMonthButton))
        {
            return;
        }
        await Export(exportMonthButton, monthlyStatus, true);
    }

    /// <summary>
    /// Opens today's punch dialog for the person selected on the roster tab, with no person
    /// preselected when none is, reporting on the punch tab's status.
    /// </summary>
    private async void OnPunchTodayClick(object sender, RoutedEventArgs e)
    {
        await ShowDayDetail((rosterGrid.SelectedItem as PersonRow)?.Code, DateOnly.FromDateTime(DateTime.Today), punchesStatus);
    }

    /// <summary>
    /// First-show handler: reads the stores once.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The stores are read once, when the view is first shown.
        if (loaded)
        {
            return;
        }
        loaded = true;
        Reload();
    }

    /// <summary>Reads the roster and the people again and refills every list.</summary>
    private void Reload()
    {
        // A failed read leaves roster and profiles as they were (at first the default roster and
        // no people) and still goes on to fill the camera list and the grids.
        try
        {
            roster = rosterStore.Load();
            profiles = profileStore.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            Show(rosterStatus, MainWindow.DescribeException(ex), StatusTone.Failure);
        }
        // One entry per configured camera, on the channel its configuration names, displayed
        // through CameraChannel.ToString.
        cameraBox.ItemsSource = getCameras().Select(camera => new CameraChannel(camera, camera.SdkChannel, channelName(camera, camera.SdkChannel))).ToArray();
        RefreshRoster();
    }

    /// <summary>Fills the roster, shift, leave, holiday and punch lists and the group filters from the current state.</summary>
    private void RefreshRoster()
    {
        // Each row's shift name comes from roster.FindShift, the same lookup ShiftAssignments
        // uses.
        Refill(people, profiles.Select(person => new PersonRow(person) { Shift = roster.FindShift(person.Code).Name }));
        // Marks the shift whose Id equals the roster's default shift, which ShiftRow.Name then
        // flags.
        Refill(shifts, roster.Shifts.Select(shift => new ShiftRow(shift) { Default = shift.Id == roster.DefaultShift }));
        // Leave is listed oldest first, with the person's name looked up by code.
        Refill(leaves, roster.Leaves.OrderBy(leave => leave.Day).Select(leave => new LeaveRow(leave) { Name = NameOf(leave.Code) }));
        Refill(holidays, roster.Holidays.OrderBy(holiday => holiday.Day).Select(holiday => new HolidayRow(holiday)));
        // Punches are listed newest first.
        Refill(punches, roster.Punches.OrderByDescending(punch => punch.At).Select(punch => new PunchRow(punch) { Name = NameOf(punch.Code) }));
        rosterShift.ItemsSource = roster.Shifts;
        // The first entry means "all groups", followed by each non-empty group sorted once, so a
        // group shared by many people is listed only once.
        string[] groups = new[] { StringTable.StringAt952() }.Concat(profiles.Select(person => person.Group).Where(group => group.Length > 0).Distinct().Order()).ToArray();
        foreach (ComboBox box in new[] { dailyGroup, monthlyGroup })
        {
            string chosen = box.SelectedItem as string;
            // Replacing the items raises SelectionChanged on each box, which refilters the cached
            // daily or monthly records.
            box.ItemsSource = groups;
            // Keeps the previously chosen group if it still exists; if it has vanished, IndexOf
            // gives -1 and Math.Max falls back to 0, no filter.
            box.SelectedIndex = Math.Max(0, Array.IndexOf(groups, chosen));
        }
    }

    /// <summary>
    /// Clears and re-adds the items instead of swapping collections, so each grid keeps its
    /// ItemsSource binding.
    /// </summary>
    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Codes are compared after Employee.NormalizeCode on both sides, so the same code in a
    /// different written form still matches; an unknown code yields the StringAt2 text.
    /// </summary>
    private string NameOf(string code)
    {
        return profiles.FirstOrDefault(person => Employee.NormalizeCode(person.Code) == Employee.NormalizeCode(code))?.Name ?? StringTable.StringAt2();
    }

    /// <summary>Saves the roster's next state; a refusal or a failed write is shown and leaves the state as it was.</summary>
    private bool SaveRoster(Func<Employee> next, TextBlock status)
    {
        // The next state is built inside the try, so a RosterException raised while building it is
        // reported the same way as one raised by the store.
        try
        {
            Employee state = next();
            // The store is written first; roster and the lists change only after the write has
            // succeeded.
            rosterStore.Save(state);
            roster = state;
            RefreshRoster();
            return true;
        }
        catch (DeviceDiscovery.RosterException ex)
        {
            // The exception's own message is shown for a refused roster change.
            Show(status, ex.Message, StatusTone.Failure);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show(status, StringTable.StringAt42(), StatusTone.Failure);
        }
        // False tells callers such as AddHoliday and ShowDayDetail not to take their follow-up
        // step.
        return false;
    }

    /// <summary>
    /// Writes the whole profile list, then swaps it in and refills every list; failures always
    /// report on the roster tab and return false.
    /// </summary>
    private bool SaveProfiles(IReadOnlyList<Person> next)
    {
        try
        {
            profileStore.Save(next);
            profiles = next;
            RefreshRoster();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Show(rosterStatus, StringTable.StringAt42(), StatusTone.Failure);
            return false;
        }
    }

    /// <summary>
    /// The Person behind the selected roster row, or null when no row is selected.
    /// </summary>
    private Person SelectedPerson()
    {
        return (rosterGrid.SelectedItem as PersonRow)?.Person;
    }

    /// <summary>
    /// Adding is editing with no existing person.
    /// </summary>
    private async Task AddPerson()
    {
        await EditPerson(null);
    }

    /// <summary>
    /// The dialog gets every profile plus the person to edit (null to add one) and returns a whole
    /// new list, which replaces the old one.
    /// </summary>
    private async Task EditPerson(PersonRow row)
    {
        PersonDialog dialog = new(StringTable.StringAt941(), profiles, row?.Person);
        if (await DialogHost.ShowOwnedDialogAsync(dialog, owner) == true && dialog.Profiles != null)
        {
            SaveProfiles(dialog.Profiles);
        }
    }

    /// <summary>Removes the person and the shift assigned to them.</summary>
    private Task DeletePerson(PersonRow row)
    {
        // The profiles are saved first without the person, matched by Id; the shift assignment is
        // cleared only if that save succeeded.
        if (MessageDialog.Confirm(owner, row.Code + StringTable.StringAt11() + row.Name, StringTable.DeleteConfirmTitle())
            && SaveProfiles(profiles.Where(person => person.Id != row.Person.Id).ToList()))
        {
            SaveRoster(() => roster.WithShiftAssigned(row.Code, null), rosterStatus);
        }
        // Runs synchronously and returns a completed task, matching EditPerson's shape for the row
        // menu.
        return Task.CompletedTask;
    }

    /// <summary>Adds the face found to the person, keeping the person's gallery within its cap; the updated person.</summary>
    private Person AddFace(Person person, ObjectDetector2.DetectionResult result, string source)
    {
        // ProfileOps.AddFace adds the embedding to the person's gallery, and UpsertProfile puts
        // the updated person into the list in place of the old one.
        Person updated = ProfileOps.AddFace(person, result.Embedding);
        if (SaveProfiles(ProfileOps.UpsertProfile(profiles, updated)))
        {
            Show(rosterStatus, person.Name + StringTable.StringAt11() + source, StatusTone.Success);
        }
        // The updated person is returned whether or not the save succeeded, so LoadPhotos keeps
        // adding to it.
        return updated;
    }

    /// <summary>Adds the face found in each chosen photo to the selected person.</summary>
    private async Task LoadPhotos()
    {
        Person person = SelectedPerson();
        if (person == null)
        {
            Show(rosterStatus, StringTable.StringAt4283(), StatusTone.Neutral);
            return;
        }
        // Unlike CapturePhoto, a missing detector always queues the install prompt here.
        ObjectDetector2 detector = ObjectDetector2.Shared;
        if (detector == null)
        {
            QueuePromptDetectorInstall();
            return;
        }
        // Multiple selection lets several photos of one person be added in a single pass.
        OpenFileDialog dialog = new() { Multiselect = true, Filter = "*.jpg;*.jpeg;*.png;*.bmp|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }
        using IDisposable activity = ButtonActivity.Begin(loadPhotosButton, true);
        foreach (string file in dialog.FileNames)
        {
            try
            {
                // Both reading and decoding run on a pool thread; each file is processed in turn.
                BitmapSource image = await Task.Run(() => ImageOps.DecodeImage(File.ReadAllBytes(file)));
                // No cancellation token is passed, so each photo's analysis runs to the end.
                ObjectDetector2.DetectionResult result = await detector.AnalyzeAsync(image, CancellationToken.None);
                if (result == null)
                {
                    Show(rosterStatus, Path.GetFileName(file) + StringTable.StringAt11() + StringTable.StringAt4305(), StatusTone.Failure);
                    continue;
                }
                // The person is replaced with the updated one, so each photo adds to the faces
                // already added; without this, each AddFace would start from the original person
                // and UpsertProfile would keep only the last photo's face.
                person = AddFace(person, result, Path.GetFileName(file));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Show(rosterStatus, Path.GetFileName(file) + StringTable.StringAt11() + MainWindow.DescribeException(ex), StatusTone.Failure);
            }
        }
    }

    /// <summary>
    /// The face models are not installed: the two model files are picked and copied where the
    /// detector loads them.
    /// </summary>
    private void PromptDetectorInstall()
    {
        // The names of the two expected model files, used to build the picker's title and filter
        // and to match each picked file to its destination.
        string[] names = { Path.GetFileName(ObjectDetector2.DetectorPath), Path.GetFileName(ObjectDetector2.EmbedderPath) };
        // The filter lists only the two model file names, so the picker offers just those files.
        OpenFileDialog dialog = new() { Multiselect = true, Title = string.Join(StringTable.StringAt11(), names), Filter = string.Join(";", names) + "|" + string.Join(";", names) };
        if (dialog.ShowDialog(owner) != true)
        {
            return;
        }
        try
        {
            foreach (string file in dialog.FileNames)
            {
                // Each picked file is mapped to its destination by its file name; any other file
                // gets no target and is skipped.
                string target = Path.GetFileName(file) == names[0] ? ObjectDetector2.DetectorPath : Path.GetFileName(file) == names[1] ? ObjectDetector2.EmbedderPath : null;
                if (target != null)
                {
                    // The destination folder may not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrites an existing model file of the same name.
                    File.Copy(file, target, true);
                }
            }
            // The tone is set by checking whether the models are now installed, so copying only
            // one of the two files shows a failure.
            Show(rosterStatus, string.Join(StringTable.StringAt11(), names), ObjectDetector2.Installed ? StatusTone.Success : StatusTone.Failure);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Show(rosterStatus, MainWindow.DescribeException(ex), StatusTone.Failure);
        }
    }

    /// <summary>Gives the selected person the shift chosen beside the roster.</summary>
    private void OnAssignShiftClick(object sender, RoutedEventArgs e)
    {
        // Both a selected person and a selected shift are required; otherwise a hint is shown and
        // nothing is saved.
        if (rosterGrid.SelectedItem is not PersonRow row || rosterShift.SelectedItem is not Shift shift)
        {
            Show(rosterStatus, StringTable.StringAt4283(), StatusTone.Neutral);
            return;
        }
        // Stores the assignment under the person's code with the shift's Id.
        SaveRoster(() => roster.WithShiftAssigned(row.Code, shift.Id), rosterStatus);
    }

    /// <summary>Edits the shift, or adds one when <paramref name="row"/> is null.</summary>
    private async Task EditShift(ShiftRow row)
    {
        // A null shift makes the dialog start empty; dialog.Shift is the result, which is null
        // when nothing was confirmed.
        ScheduleDialog dialog = new(StringTable.StringAt944(), row?.Shift);
        if (await DialogHost.ShowOwnedDialogAsync(dialog, owner) == true && dialog.Shift is { } shift)
        {
            // WithShift receives the shift returned by the dialog, for a new shift and an edited
            // one alike.
            SaveRoster(() => roster.WithShift(shift), shiftsStatus);
        }
    }

    private Task DeleteShift(ShiftRow row)
    {
        // Asks for confirmation with the shift's name before removing it by Id.
        if (MessageDialog.Confirm(owner, row.Shift.Name, StringTable.DeleteConfirmTitle()))
        {
            SaveRoster(() => roster.RemoveShift(row.Shift.Id), shiftsStatus);
        }
        return Task.CompletedTask;
    }

    /// <summary>Makes the selected shift the one everyone without their own works.</summary>
    private void OnSetDefaultShiftClick(object sender, RoutedEventArgs e)
    {
        // Requires a selected shift; otherwise a hint is shown.
        if (shiftsGrid.SelectedItem is not ShiftRow row)
        {
            Show(shiftsStatus, StringTable.StringAt1038(), StatusTone.Neutral);
            return;
        }
        // Copies the roster record with only DefaultShift changed; RefreshRoster then moves the
        // default flag in the shift list.
        SaveRoster(() => roster with { DefaultShift = row.Shift.Id }, shiftsStatus);
    }

    /// <summary>Puts a leave on the calendar for a person, one entry per day the roster counts.</summary>
    private async void AddLeave()
    {
        // The dialog lists every person by code and name, preselects the roster's selected person
        // when there is one, offers the roster's leave choices with whether each leaves the shift,
        // and starts on today.
        LeaveDialog dialog = new(StringTable.StringAt862(), profiles.Select(person => (person.Code, person.Name)), SelectedPerson()?.Code,
            Employee.choices.Select(choice => (choice.Token, choice.LeavesTheShift)), DateTime.Today);
        // The dialog's result deconstructs into person, first and last day, kind, paid, half-day
        // flag and note; when there is no result, nothing is saved.
        if (await DialogHost.ShowOwnedDialogAsync(dialog, owner) == true && dialog.Leave is var (code, from, to, kind, paid, half, note))
        {
            SaveRoster(() => roster.WithLeaveRange(code, from, to, kind, paid, half, note), leavesStatus);
        }
    }

    /// <summary>
    /// Removes the leave entry behind the selected row, comparing entries with !=.
    /// </summary>
    private void DeleteLeave()
    {
        if (leavesGrid.SelectedItem is not LeaveRow row)
        {
            Show(leavesStatus, StringTable.StringAt4283(), StatusTone.Neutral);
            return;
        }
        SaveRoster(() => roster with { Leaves = roster.Leaves.Where(leave => leave != row.Leave).ToList() }, leavesStatus);
    }

    /// <summary>
    /// Adds a named holiday on the date picked beside the name box.
    /// </summary>
    private void AddHoliday(TextBlock status)
    {
        // A name that is empty after trimming is refused with a hint.
        string name = holidayName.Text.Trim();
        if (name.Length == 0)
        {
            Show(status, StringTable.NameInvalidMessage(), StatusTone.Neutral);
            return;
        }
        Holiday holiday = new(DateOnly.FromDateTime(holidayDate.Date), name);
        // The holiday list is kept sorted by day after the new one is appended.
        if (SaveRoster(() => roster with { Holidays = roster.Holidays.Append(holiday).OrderBy(h => h.Day).ToList() }, status))
        {
            // The name box is cleared only after a successful save, so a failed save keeps the
            // typed name.
            holidayName.Clear();
        }
    }

    /// <summary>
    /// Removes the holiday behind the selected row, comparing entries with !=.
    /// </summary>
    private void DeleteHoliday(TextBlock status)
    {
        if (holidaysGrid.SelectedItem is not HolidayRow row)
        {
            Show(status, StringTable.StringAt4283(), StatusTone.Neutral);
            return;
        }
        SaveRoster(() => roster with { Holidays = roster.Holidays.Where(holiday => holiday != row.Holiday).ToList() }, status);
    }

    /// <summary>
    /// The person's day as the builder sees it (its status in the title) with a manual punch to
    /// add; the punch is kept with who made it and when, and the daily records are built again.
    /// </summary>
    private async Task ShowDayDetail(string code, DateOnly day, TextBlock status)
    {
        // Looks in the cached daily records by exact code and day; with no match the title shows
        // only the date.
        DailyRecord record = dailyRecords.FirstOrDefault(r => r.Code == code && r.Day == day);
        string title = day.ToString(StringTable.StringAt1192()) + (record == null ? StringTable.StringAt2() : StringTable.StringAt11() + record.Name + StringTable.StringAt11() + record.Status);
        // The dialog starts at midnight of the day, with the given person preselected when a code
        // is passed.
        PunchDialog dialog = new(title, profiles.Select(person => (person.Code, person.Name)), code, day.ToDateTime(TimeOnly.MinValue));
        // The punch deconstructs into person code, time and reason; when there is no result or the
        // dialog was not confirmed, nothing changes.
        if (await DialogHost.ShowOwnedDialogAsync(dialog, owner) != true || dialog.Punch is not var (punchCode, at, reason))
        {
            return;
        }
        // The code is normalised before storing, and the punch records Who and the local time it
        // was made.
        if (SaveRoster(() => roster with { Punches = roster.Punches.Append(new PunchRecord(Employee.NormalizeCode(punchCode), at, reason, Who, DateTime.Now)).ToList() }, status))
        {
            // Rebuilds the daily records so the new punch shows up there, whichever tab opened the
            // dialog.
            await ReloadDaily();
        }
    }

    /// <summary>
    /// Rereads both stores fully, then shows how many manual punches the roster holds.
    /// </summary>
    private void OnReloadPunchesClick(object sender, RoutedEventArgs e)
    {
        Reload();
        Show(punchesStatus, roster.Punches.Count.ToString(CultureInfo.InvariantCulture), StatusTone.Neutral);
    }

    /// <summary>
    /// One record per person and day of the range, built from the face detections in the event
    /// store (with the following day, for shifts past midnight), the people and the roster.
    /// </summary>
    private IReadOnlyList<DailyRecord> BuildDaily(DateOnly from, DateOnly to)
    {
        // At most EventStore.MaxEventRows detections are read, at any time of day.
        IReadOnlyList<Detection2> detections = EventStore.Open2(StoragePaths.Data).ListEvents(new EventQuery(from, to.AddDays(1), TimeWindow.Any), EventStore.MaxEventRows);
        // Runs on the thread that calls it (a pool thread from ReloadDaily, SyncMonth and
        // WriteExportAsync) and reads the profiles and roster fields as they are at that moment.
        return AttendanceBuilder.BuildDailyRecords(detections, profiles, roster, from, to, DateTime.Now);
    }

    private async Task ReloadDaily()
    {
        // The dates are read on the UI thread before Task.Run, because the pickers cannot be read
        // from a pool thread.
        DateOnly from = DateOnly.FromDateTime(dailyFrom.Date);
        DateOnly to = DateOnly.FromDateTime(dailyTo.Date);
        try
        {
            using IDisposable activity = ButtonActivity.Begin(reloadDailyButton, true);
            // The build runs off the UI thread; the await returns to the UI thread, where the
            // filter refills the bound collection.
            dailyRecords = await Task.Run(() => BuildDaily(from, to));
            ApplyDailyFilter();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Show(dailyStatus, MainWindow.DescribeException(ex), StatusTone.Failure);
        }
    }

    private void ApplyDailyFilter()
    {
        // Index 0 is the "all groups" entry, so only a later entry filters by group.
        string group = dailyGroup.SelectedIndex > 0 ? dailyGroup.SelectedItem as string : null;
        string text = dailySearch.Text.Trim();
        // The search matches part of the code or the name, ignoring case under the current
        // culture; empty search text matches every record.
        Refill(daily, dailyRecords.Where(r => (group == null || r.Group == group)
                && (text.Length == 0 || r.Code.Contains(text, StringComparison.CurrentCultureIgnoreCase) || r.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
            .Select(r => new DailyRecordRow(r)));
        // Shows the number of matching records next to the number built.
        Show(dailyStatus, $"{daily.Count}{StringTable.StringAt283()}{dailyRecords.Count}", StatusTone.Neutral);
    }

    /// <summary>The chosen month's totals per person, from the daily records of the whole month.</summary>
    private async Task SyncMonth()
    {
        // ChosenMonth is reduced to its year and month, so a fallback to today still starts on day
        // 1.
        DateOnly first = new(ChosenMonth.Year, ChosenMonth.Month, 1);
        // One month after the first day, minus one day, is the month's last day, whatever its
        // length.
        DateOnly last = first.AddMonths(1).AddDays(-1);
        try
        {
            using IDisposable activity = ButtonActivity.Begin(syncMonthButton, true);
            // Builds the daily records of the whole month, then sums them per person for that year
            // and month, all off the UI thread.
            monthlySummaries = await Task.Run(() => AttendanceBuilder.BuildMonthlySummaries(BuildDaily(first, last), first.Year, first.Month));
            ApplyMonthlyFilter();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Show(monthlyStatus, MainWindow.DescribeException(ex), StatusTone.Failure);
        }
    }

    /// <summary>
    /// Narrows the cached summaries by group and shows how many of them are listed.
    /// </summary>
    private void ApplyMonthlyFilter()
    {
        string group = monthlyGroup.SelectedIndex > 0 ? monthlyGroup.SelectedItem as string : null;
        Refill(monthly, monthlySummaries.Where(r => group == null || r.Group == group).Select(r => new MonthlySummaryRow(r)));
        Show(monthlyStatus, $"{monthly.Count}{StringTable.StringAt283()}{monthlySummaries.Count}", StatusTone.Neutral);
    }

    /// <summary>
    /// Writes the range's daily records or the month's totals as a web page: the title, one row
    /// per record under the grid's headers, and the rows as data ReportExport reads back.
    /// </summary>
    private async Task WriteExportAsync(string path, bool forMonth, DateOnly from, DateOnly to, string title, CancellationToken token)
    {
        // The headers are read from the grid, so the cells built below must keep the same order as
        // the grid's AddColumn calls: 12 fixed monthly columns plus 31 day columns, or 16 daily
        // columns.
        string[] headers = (forMonth ? monthlyGrid : dailyGrid).Columns.Select(column => column.Header as string ?? StringTable.StringAt2()).ToArray();
        // The records are rebuilt for the export's range rather than taken from the grid, so the
        // group and search filters do not apply to the file.
        List<string[]> rows = await Task.Run(() => forMonth
            ? AttendanceBuilder.BuildMonthlySummaries(BuildDaily(from, to), from.Year, from.Month).Select(r => new MonthlySummaryRow(r))
                .Select(r => new[] { r.Code, r.Name, r.Group, r.Credits, r.Present.ToString(CultureInfo.InvariantCulture), r.Late, r.Early, r.Overtime,
                    r.Absent.ToString(CultureInfo.InvariantCulture), r.Leave, r.Holidays.ToString(CultureInfo.InvariantCulture), r.Missing.ToString(CultureInfo.InvariantCulture) }
                    .Concat(Enumerable.Range(0, 31).Select(day => day < r.Symbols.Count ? r.Symbols[day] ?? StringTable.StringAt2() : StringTable.StringAt2())).ToArray()).ToList()
            : BuildDaily(from, to).Select(r => new[] { r.Day.ToString(StringTable.StringAt1312(), CultureInfo.InvariantCulture), r.Code, r.Name, r.Group, r.Shift ?? StringTable.StringAt2(),
                    r.In?.ToString(StringTable.TimeFormat(), CultureInfo.InvariantCulture) ?? StringTable.StringAt2(), r.Out?.ToString(StringTable.TimeFormat(), CultureInfo.InvariantCulture) ?? StringTable.StringAt2() }
                .Concat(new DailyRecordRow(r) is var row ? new[] { row.Late, row.Early, row.Worked, row.Overtime, row.Credit, row.Symbol ?? StringTable.StringAt2(), row.Status,
                    row.Punches.ToString(CultureInfo.InvariantCulture), row.Cameras } : []).ToArray()).ToList(), token);
        StringBuilder html = new("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>");
        // The title, every header and every cell are HTML-encoded before being written into the
        // page.
        html.Append(global::App.Charting.ReportBuilder.EncodeHtml(title)).Append("</title></head><body><h1>").Append(global::App.Charting.ReportBuilder.EncodeHtml(title)).Append("</h1><table><thead><tr>");
        foreach (string header in headers)
        {
            html.Append("<th>").Append(global::App.Charting.ReportBuilder.EncodeHtml(header)).Append("</th>");
        }
        html.Append("</tr></thead><tbody>");
        foreach (string[] cells in rows)
        {
            // Cancellation is checked once per row while the page is put together.
            token.ThrowIfCancellationRequested();
            html.Append("<tr>");
            foreach (string cell in cells)
            {
                html.Append("<td>").Append(global::App.Charting.ReportBuilder.EncodeHtml(cell)).Append("</td>");
            }
            html.Append("</tr>");
        }
        // The same rows are also serialised to JSON and embedded through ReportExport, beside the
        // visible table.
        html.Append("</tbody></table>").Append(ReportExport.EmbedInHtml(System.Text.Json.JsonSerializer.Serialize(rows))).Append("</body></html>");
        // UTF-8 without a byte-order mark, matching the charset the page declares.
        await File.WriteAllTextAsync(path, html.ToString(), new UTF8Encoding(false), token);
    }

    /// <summary>A person of the roster with the shift assigned to them.</summary>
    internal sealed record PersonRow(Person Person)
    {
        /// <summary>
        /// Set by RefreshRoster from roster.FindShift for the person's code.
        /// </summary>
        public string Shift { get; init; }

        public string Code => Person.Code;

        public string Name => Person.Name;

        public string Group => Person.Group;

        public int Faces => Person.Faces.Count;

        /// <summary>
        /// The consent time is formatted with the StringAt1312 pattern in the invariant culture.
        /// </summary>
        public string Consent => Person.ConsentAt.ToString(StringTable.StringAt1312(), CultureInfo.InvariantCulture);
    }

    /// <summary>A shift with its timetable.</summary>
    internal sealed record ShiftRow(Shift Shift)
    {
        /// <summary>
        /// Set by RefreshRoster when this shift's Id is the roster's default shift.
        /// </summary>
        public bool Default { get; init; }

        public string Name => Shift.Name + (Default ? StringTable.StringAt4236() : StringTable.StringAt2());

        public string Hours => Shift.Hours;

        public int Break => Shift.BreakMinutes;

        public string Grace => $"{Shift.LateGrace}{StringTable.StringAt268()}{Shift.EarlyGrace}";

        public int Overtime => Shift.OvertimeAfter;

        public string Days => Shift.DaysShown;
    }

    /// <summary>One person's attendance on one day.</summary>
    internal sealed record DailyRecordRow(DailyRecord Row)
    {
        /// <summary>
        /// Wraps one DailyRecord and formats its values for the daily grid and for the daily
        /// export.
        /// </summary>
        public string Code => Row.Code;

        public string Name => Row.Name;

        public string Group => Row.Group;

        public string Shift => Row.Shift;

        /// <summary>
        /// Zero or negative late minutes show as the StringAt2 text instead of a number; Early
        /// follows the same rule.
        /// </summary>
        public string Late => Row.LateMinutes <= 0 ? StringTable.StringAt2() : Row.LateMinutes.ToString(CultureInfo.InvariantCulture);

        public string Early => Row.EarlyMinutes <= 0 ? StringTable.StringAt2() : Row.EarlyMinutes.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Hours are formatted with the StringAt4245 pattern in NumberCulture, and zero hours show
        /// as the StringAt2 text.
        /// </summary>
        public string Worked => Row.WorkedHours > 0 ? Row.WorkedHours.ToString(StringTable.StringAt4245(), NumberCulture) : StringTable.StringAt2();

        public string Overtime => Row.OvertimeHours > 0 ? Row.OvertimeHours.ToString(StringTable.StringAt4245(), NumberCulture) : StringTable.StringAt2();

        /// <summary>
        /// The credit is always shown, even when it is zero.
        /// </summary>
        public string Credit => Row.Credit.ToString(StringTable.StringAt159(), NumberCulture);

        public string Symbol => Row.Symbol;

        /// <summary>
        /// A record marked Manual gets the StringAt4246 text appended to its status.
        /// </summary>
        public string Status => Row.Status + (Row.Manual ? StringTable.StringAt4246() : StringTable.StringAt2());

        public int Punches => Row.Punches;

        public string Cameras => Row.Cameras;
    }

    /// <summary>One person's totals for the month, with a symbol per day.</summary>
    internal sealed record MonthlySummaryRow(MonthlySummary Row)
    {
        /// <summary>
        /// Wraps one month's summary for a person, for the monthly grid and export.
        /// </summary>
        public string Code => Row.Code;

        public string Name => Row.Name;

        public string Group => Row.Group;

        public string Credits => Row.Credits.ToString(StringTable.StringAt159(), NumberCulture);

        public int Present => Row.DaysPresent;

        /// <summary>
        /// With any late arrivals, shows the count and the total minutes, joined by the StringAt300
        /// and StringAt4260 texts; Early is built the same way.
        /// </summary>
        public string Late => Row.LateTimes <= 0 ? StringTable.StringAt2() : $"{Row.LateTimes}{StringTable.StringAt300()}{Row.LateMinutes}{StringTable.StringAt4260()}";

        public string Early => Row.EarlyTimes <= 0 ? StringTable.StringAt2() : $"{Row.EarlyTimes}{StringTable.StringAt300()}{Row.EarlyMinutes}{StringTable.StringAt4260()}";

        public string Overtime => Row.OvertimeHours > 0 ? Row.OvertimeHours.ToString(StringTable.StringAt4245(), NumberCulture) : StringTable.StringAt2();

        public int Absent => Row.Absent;

        /// <summary>
        /// Leave days use the StringAt159 pattern in NumberCulture and are blank when there are
        /// none.
        /// </summary>
        public string Leave => Row.Leave > 0 ? Row.Leave.ToString(StringTable.StringAt159(), NumberCulture) : StringTable.StringAt2();

        public int Holidays => Row.Holidays;

        public int Missing => Row.Missing;

        public IReadOnlyList<string> Symbols => Row.Symbols;
    }

    /// <summary>One day of leave.</summary>
    internal sealed record LeaveRow(LeaveRecord Leave)
    {
        /// <summary>
        /// Set by RefreshRoster through NameOf from the entry's code.
        /// </summary>
        public string Name { get; init; }

        public string Day => Leave.Day.ToString(StringTable.StringAt1312(), CultureInfo.InvariantCulture);

        public string Code => Leave.Code;

        public string Kind => Leave.Kind;

        public string Paid => Leave.Paid ? StringTable.StringAt1767() : StringTable.StringAt1286();

        /// <summary>
        /// A part below 1 gets the StringAt4270 text; 1 or more gets the StringAt4269 text.
        /// </summary>
        public string Part => Leave.Part < 1 ? StringTable.StringAt4270() : StringTable.StringAt4269();

        public string Note => Leave.Note;
    }

    /// <summary>One holiday.</summary>
    internal sealed record HolidayRow(Holiday Holiday)
    {
        /// <summary>
        /// The holiday's day, formatted with the StringAt1312 pattern in the invariant culture.
        /// </summary>
        public string Day => Holiday.Day.ToString(StringTable.StringAt1312(), CultureInfo.InvariantCulture);

        public string Name => Holiday.Name;
    }

    /// <summary>One manual punch.</summary>
    internal sealed record PunchRow(PunchRecord Punch)
    {
        /// <summary>
        /// Set by RefreshRoster through NameOf from the punch's code.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Both the punch time and the time it was made use the StringAt15 pattern in the invariant
        /// culture.
        /// </summary>
        public string At => Punch.At.ToString(StringTable.StringAt15(), CultureInfo.InvariantCulture);

        public string Code => Punch.Code;

        public string Reason => Punch.Reason;

        public string By => Punch.By;

        public string Made => Punch.Made.ToString(StringTable.StringAt15(), CultureInfo.InvariantCulture);
    }

    /// <summary>A channel of a camera, listed by its display name.</summary>
    private sealed record CameraChannel(CameraConfig Camera, int Channel, string Name)
    {
        /// <summary>
        /// The camera combo box has no DisplayMemberPath, so it shows each entry through this
        /// ToString.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
