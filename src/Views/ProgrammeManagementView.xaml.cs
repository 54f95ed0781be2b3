/*
 * Draws a timeline of active projects from the MainViewModel in DataContext, optionally narrowed
 * to one programme, and lets the user add, edit, delete, print and preview programmes. Changing
 * DataContext moves the subscriptions to the new view model and its Projects and Programmes
 * collections, and each of those triggers RefreshProgrammeChart. RefreshProgrammeChart rebuilds
 * the filter options, the DateHeaders columns and one ProgrammeProjectRow per active project, with
 * pixel offsets and widths for an on-schedule bar and an over-schedule bar. Two suppression flags
 * stop programmatic selection changes from re-entering the chart refresh or writing back to the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Views;

/// <summary>
/// Shows the active-project schedule grouped by programme. Week scale is the default, with
/// an optional day scale for detailed planning.
/// </summary>
public partial class ProgrammeManagementView : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Pixel width of one day column. GetBarOffset and GetBarWidth use the same constants as
    /// PeriodWidth, so bars line up with the header columns.
    /// </summary>
    private const double DayWidthValue = 24;
    private const double WeekWidthValue = 32;
    /// <summary>
    /// Shared option whose Programme is null, meaning no programme filter. It is always the first
    /// entry of ProgrammeFilterOptions, and SetSelectedProgrammeFilter compares it by reference.
    /// </summary>
    private static readonly ProgrammeFilterOption AllProgrammesOption = new("ALL", null);
    /// <summary>
    /// Kept so DataContextChanged can detach handlers from the previous view model and its
    /// collections; otherwise changes in an old view model would still redraw this chart.
    /// </summary>
    private MainViewModel _subscribedViewModel;
    private System.Collections.ObjectModel.ObservableCollection<Project> _subscribedProjects;
    private System.Collections.ObjectModel.ObservableCollection<ProjectProgramme> _subscribedProgrammes;

    private bool _isDayScale;
    private double _chartWidth;
    private string _chartSummary = "Active project programme timeline.";
    private ProgrammeFilterOption _selectedProgrammeFilter = AllProgrammesOption;
    /// <summary>
    /// True while RefreshProgrammeFilterOptions rebuilds the option list, so the SelectionChanged
    /// that this causes returns early instead of starting a nested chart refresh.
    /// </summary>
    private bool _suppressProgrammeFilterRefresh;
    /// <summary>
    /// True while SelectRowForProject sets the list selection in code, so
    /// ProgrammeList_OnSelectionChanged does not write that selection back to the view model.
    /// </summary>
    private bool _suppressProgrammeListSelectionSync;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public System.Collections.ObjectModel.ObservableCollection<GanttDateHeader> DateHeaders { get; } =
        [];

    public System.Collections.ObjectModel.ObservableCollection<ProgrammeProjectRow> Rows { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<ProgrammeFilterOption>
        ProgrammeFilterOptions { get; } = [AllProgrammesOption];

    public ProgrammeManagementView()
    {
        InitializeComponent();
        DataContextChanged += ProgrammeManagementView_OnDataContextChanged;
    }

    /// <summary>
    /// Returns 24 on day scale and 32 on week scale; ScaleRadio_OnClick raises its change
    /// notification before it redraws.
    /// </summary>
    public double PeriodWidth => _isDayScale ? DayWidthValue : WeekWidthValue;

    public double ChartWidth
    {
        get => _chartWidth;
        private set
        {
            // Differences under a tenth of a pixel count as unchanged, so floating-point noise
            // raises no notification.
            if (Math.Abs(_chartWidth - value) < .1) return;
            _chartWidth = value;
            OnPropertyChanged(nameof(ChartWidth));
        }
    }

    /// <summary>
    /// Computed from Rows, so nothing notifies it automatically; RefreshProgrammeChart raises it
    /// after clearing Rows and again after filling them.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// False for the ALL option; edit and delete return early in that case.
    /// SetSelectedProgrammeFilter raises this whenever the filter is set.
    /// </summary>
    public bool CanManageSelectedProgramme => SelectedProgrammeFilter.Programme is not null;

    public ProgrammeFilterOption SelectedProgrammeFilter
    {
        get => _selectedProgrammeFilter;
        // A null from a binding becomes the ALL option, so this getter never returns null and
        // callers read .Programme without a check.
        set => SetSelectedProgrammeFilter(value ?? AllProgrammesOption);
    }

    public string ChartSummary
    {
        get => _chartSummary;
        private set
        {
            if (string.Equals(_chartSummary, value, StringComparison.Ordinal)) return;
            _chartSummary = value;
            OnPropertyChanged(nameof(ChartSummary));
        }
    }

    /// <summary>
    /// Projects with both a start date and calculated end date are placed on one shared
    /// project date axis. Projects without a complete range are intentionally excluded from
    /// the timeline while still being counted in the empty-state message.
    /// </summary>
    public void RefreshProgrammeChart()
    {
        // Clearing comes before every early return, so each exit path leaves no stale rows or
        // headers from the previous draw.
        DateHeaders.Clear();
        Rows.Clear();
        OnPropertyChanged(nameof(HasRows));

        if (DataContext is not MainViewModel viewModel)
        {
            ChartWidth = 0;
            ChartSummary = "Active project programme timeline.";
            return;
        }

        // Rebuilding the options can reset the filter to ALL if the selected programme no longer
        // exists, so the programme is read only after this call.
        RefreshProgrammeFilterOptions();
        var selectedProgramme = SelectedProgrammeFilter.Programme;

        // Sorted by name in the current culture, ignoring case, with Id as a tie-breaker so
        // projects with the same name keep a stable order.
        var activeProjects = viewModel.Projects
            .Where(project => project.Active)
            .Where(project => selectedProgramme is null || project.Programme == selectedProgramme)
            .OrderBy(project => project.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(project => project.Id)
            .ToList();

        // Runs before any CalculatedEndDate is read below; the range and bars use whatever end
        // dates the projects hold after this call.
        TaskScheduleCalculator.ApplyProjectCalculatedEndDates(activeProjects);

        if (activeProjects.Count == 0)
        {
            ChartWidth = 0;
            ChartSummary = selectedProgramme is null
                ? "No active projects are available."
                : $"No active projects are assigned to {selectedProgramme.Name}.";
            return;
        }

        // Only projects with both dates feed the chart range. Projects missing a date still get a
        // row below, with HasSchedule false and zero-width bars.
        var scheduledProjects = activeProjects
            .Select(project => new
            {
                Project = project,
                Start = project.StartDate,
                End = NormalizeEndDate(project.StartDate, project.CalculatedEndDate)
            })
            .Where(row => row.Start is not null && row.End is not null)
            .ToList();

        (var chartStart, var chartEnd) = ResolveChartRange(scheduledProjects.Select(row =>
            (row.Start!.Value, row.End!.Value)));

        // ChartWidth is the column count times the column width; for example, 12 week headers give
        // 12 × 32 = 384 pixels.
        BuildDateHeaders(chartStart, chartEnd);
        ChartWidth = DateHeaders.Count * PeriodWidth;
        // Both brushes are built once and shared by every row; CreateBrush uses the fixed colour
        // when the parameter is empty or cannot be parsed.
        var onScheduleBrush = CreateBrush(viewModel.Parameters.ProgrammeOnScheduleColor, "#148070");
        var overScheduleBrush = CreateBrush(viewModel.Parameters.ProgrammeOverScheduleColor, "#DC2626");

        foreach (var project in activeProjects)
        {
            var projectStart = project.StartDate;
            var projectCalculatedEnd = NormalizeEndDate(projectStart, project.CalculatedEndDate);
            var hasSchedule = projectStart.HasValue && projectCalculatedEnd.HasValue;
            // This is the planned end from StartDate and Duration. A calculated end after it
            // splits the bar; for example, start 1 Mar, 10 days gives a planned end of 10 Mar, so
            // a calculated end of 14 Mar draws 1–10 Mar as on-schedule and 11–14 Mar as
            // over-schedule.
            var projectDurationEnd = GetProjectDurationEndDate(project);
            var hasOverSchedule = hasSchedule
                                  && projectDurationEnd is not null
                                  && projectCalculatedEnd!.Value > projectDurationEnd.Value;

            // These zeros stay in place for unscheduled rows; the HasOnScheduleSegment and
            // HasOverScheduleSegment flags then hide both bars.
            double onScheduleBarOffset = 0, onScheduleBarWidth = 0;
            double overScheduleBarOffset = 0, overScheduleBarWidth = 0;

            if (hasSchedule)
            {
                var onScheduleEnd = hasOverSchedule
                    ? projectDurationEnd!.Value
                    : projectCalculatedEnd!.Value;

                onScheduleBarOffset = GetBarOffset(projectStart!.Value, chartStart);
                onScheduleBarWidth = GetBarWidth(projectStart.Value, onScheduleEnd);

                if (hasOverSchedule)
                {
                    // The over-schedule segment starts the day after the planned end, so no day is
                    // counted in both segments.
                    var overScheduleStart = projectDurationEnd!.Value.AddDays(1);
                    overScheduleBarOffset = GetBarOffset(overScheduleStart, chartStart);
                    overScheduleBarWidth = GetBarWidth(overScheduleStart, projectCalculatedEnd!.Value);
                }
            }

            Rows.Add(new ProgrammeProjectRow
            {
                Project = project,
                Name = project.Name,
                StartDate = FormatDate(projectStart),
                CalculatedEndDate = FormatDate(projectCalculatedEnd),
                ScheduleLabel = hasSchedule
                    ? $"{project.Name}: {FormatDate(projectStart)} to {FormatDate(projectCalculatedEnd)}"
                    : $"{project.Name}: start or calculated end date unavailable",
                OnScheduleBarOffset = onScheduleBarOffset,
                OnScheduleBarWidth = onScheduleBarWidth,
                OverScheduleBarOffset = overScheduleBarOffset,
                OverScheduleBarWidth = overScheduleBarWidth,
                OnScheduleBrush = onScheduleBrush,
                OverScheduleBrush = overScheduleBrush,
                HasSchedule = hasSchedule,
                HasOnScheduleSegment = hasSchedule && onScheduleBarWidth > 0,
                HasOverScheduleSegment = hasOverSchedule && overScheduleBarWidth > 0,
                IsOverSchedule = hasOverSchedule
            });
        }

        // The rows were recreated, so the list selection is set again to match the view model's
        // current project.
        SelectRowForProject(viewModel.SelectedProject);

        OnPropertyChanged(nameof(HasRows));
        // If no project is fully scheduled, chartStart and chartEnd come from the default range
        // around today, so the second message leaves them out.
        ChartSummary = scheduledProjects.Count > 0
            ? $"{BuildProgrammeScopeText(selectedProgramme)}: {activeProjects.Count.ToString(CultureInfo.CurrentCulture)} active projects from {chartStart.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)} to {chartEnd.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)}."
            : $"{BuildProgrammeScopeText(selectedProgramme)}: {activeProjects.Count.ToString(CultureInfo.CurrentCulture)} active projects; no project has both a start and calculated end date.";
    }

    private void ProgrammeManagementView_OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Handlers are removed from the old objects before the fields are overwritten; after that,
        // the old references are gone.
        if (_subscribedViewModel is not null)
            _subscribedViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;

        if (_subscribedProjects is not null)
            _subscribedProjects.CollectionChanged -= Projects_OnCollectionChanged;

        if (_subscribedProgrammes is not null)
            _subscribedProgrammes.CollectionChanged -= Programmes_OnCollectionChanged;

        // A DataContext that is not a MainViewModel leaves all three fields null, and the refresh
        // below then resets the chart to its empty state.
        _subscribedViewModel = e.NewValue as MainViewModel;

        if (_subscribedViewModel is not null)
            _subscribedViewModel.PropertyChanged += ViewModel_OnPropertyChanged;

        _subscribedProjects = _subscribedViewModel?.Projects;
        if (_subscribedProjects is not null)
            _subscribedProjects.CollectionChanged += Projects_OnCollectionChanged;
        _subscribedProgrammes = _subscribedViewModel?.Programmes;
        if (_subscribedProgrammes is not null)
            _subscribedProgrammes.CollectionChanged += Programmes_OnCollectionChanged;

        RefreshProgrammeChart();
    }

    private void ViewModel_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of SelectedProject is handled here, and it only moves the list selection;
        // other view model properties do not redraw the chart.
        if (e.PropertyName != nameof(MainViewModel.SelectedProject)) return;
        if (sender is MainViewModel viewModel)
            SelectRowForProject(viewModel.SelectedProject);
    }

    /// <summary>
    /// CollectionChanged covers adds, removals and resets only. An edit to a project's own
    /// properties does not redraw the chart from here; MainWindow redraws it when the tab is selected.
    /// </summary>
    private void Projects_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshProgrammeChart();
    }

    private void Programmes_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshProgrammeFilterOptions();
        RefreshProgrammeChart();
    }

    private void ProgrammeFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while RefreshProgrammeFilterOptions rebuilds the list are
        // ignored, because that rebuild is already part of a refresh.
        if (_suppressProgrammeFilterRefresh) return;

        RefreshProgrammeChart();
    }

    private void ScaleRadio_OnClick(object sender, RoutedEventArgs e)
    {
        // Both radio buttons share this handler. Any sender other than DayScaleRadio means week
        // scale.
        var requestDayScale = ReferenceEquals(sender, DayScaleRadio);
        // Clicking the scale that is already active does nothing, so no redraw happens.
        if (_isDayScale == requestDayScale) return;

        _isDayScale = requestDayScale;
        OnPropertyChanged(nameof(PeriodWidth));
        RefreshProgrammeChart();
    }

    private void AddProgramme_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;

        // The dialog gets null here and the selected programme when editing; on OK, its Programme
        // object is added to the view model.
        var dialog = new ProjectProgrammeDialog(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // Adding to Programmes raises Programmes_OnCollectionChanged, which rebuilds the options,
        // so the new programme's option can be found on the next line. A programme with a blank
        // name has no option, so the filter falls back to ALL.
        viewModel.Programmes.Add(dialog.Programme);
        SelectedProgrammeFilter = ProgrammeFilterOptions.FirstOrDefault(
            option => option.Programme == dialog.Programme) ?? AllProgrammesOption;
        PersistNonProjectData(viewModel);
        RefreshProgrammeChart();
    }

    private void EditProgramme_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel
            || SelectedProgrammeFilter.Programme is not { } programme)
            return;

        var dialog = new ProjectProgrammeDialog(programme)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;

        // Projects share the programme object, so only its persisted label/description changes.
        PersistNonProjectData(viewModel);
        // The name may have changed, which changes the label and the sort order. The options are
        // new instances after the rebuild, so the selection is looked up again by programme
        // reference.
        RefreshProgrammeFilterOptions();
        SelectedProgrammeFilter = ProgrammeFilterOptions.FirstOrDefault(
            option => option.Programme == programme) ?? AllProgrammesOption;
        RefreshProgrammeChart();
    }

    private void DeleteProgramme_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel
            || SelectedProgrammeFilter.Programme is not { } programme)
            return;

        // ToList fixes the list before the loop sets Programme to null; after that, these projects
        // would no longer match the Where.
        var assignedProjects = viewModel.Projects.Where(project => project.Programme == programme).ToList();
        var message = assignedProjects.Count == 0
            ? $"Delete programme '{programme.Name}'?"
            : $"Delete programme '{programme.Name}'?\n\n{assignedProjects.Count} project(s) will be removed from the programme.";
        if (MessageBox.Show(Window.GetWindow(this), message, "Delete Programme",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Each project loses its programme and is marked dirty through the view model, because
        // PersistNonProjectData below is a separate save.
        foreach (var project in assignedProjects)
        {
            project.Programme = null;
            viewModel.MarkProjectDirty(project);
        }

        // Removing the programme raises Programmes_OnCollectionChanged, which rebuilds the
        // options. The forced set below then notifies the ALL selection even if it is already the
        // current instance.
        viewModel.Programmes.Remove(programme);
        SetSelectedProgrammeFilter(AllProgrammesOption, forceNotification: true);
        // The project tree is rebuilt with the current project still selected, so it reflects the
        // cleared programme assignments.
        viewModel.RefreshProjectTree(true, viewModel.SelectedProject);
        PersistNonProjectData(viewModel);
        RefreshProgrammeChart();
    }

    private void PrintProgrammeView_OnClick(object sender, RoutedEventArgs e)
    {
        // The capture happens before the print dialog opens. A null capture, meaning the view has
        // no size yet, skips printing entirely.
        var viewImage = CaptureCurrentViewImage();
        if (viewImage is null) return;

        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true) return;

        // The captured image is wrapped in a visual sized to the printer's printable width and
        // height before it is sent to the printer.
        printDialog.PrintVisual(
            PrintPreviewDialog.CreatePrintVisual(
                viewImage, printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight),
            "Programme Management");
    }

    private void PrintPreviewProgrammeView_OnClick(object sender, RoutedEventArgs e)
    {
        var viewImage = CaptureCurrentViewImage();
        if (viewImage is null) return;

        new PrintPreviewDialog(viewImage, "Programme Management")
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    /// <summary>
    /// Print/preview captures only Programme Management's current content. The action
    /// buttons and timescale switch belong to the interactive screen and are collapsed for the
    /// short retained-visual capture. Their pre-capture Visibility values are restored in
    /// finally so the page returns exactly to its interactive state.
    /// </summary>
    private BitmapSource CaptureCurrentViewImage()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // A width or height of zero means the view has not been laid out, so there is nothing to
        // capture.
        if (width <= 0 || height <= 0) return null;

        var actionsVisibility = ProgrammeActionsPanel.Visibility;
        var scaleVisibility = ProgrammeScalePanel.Visibility;

        try
        {
            ProgrammeActionsPanel.Visibility = Visibility.Collapsed;
            ProgrammeScalePanel.Visibility = Visibility.Collapsed;
            // Forces a layout pass so the collapsed panels are really gone before rendering;
            // without it, the bitmap would still show them.
            UpdateLayout();

            // Renders at 96 DPI from the rounded-up actual size, with at least one pixel in each
            // dimension so RenderTargetBitmap accepts the size.
            var renderBitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(ActualHeight)),
                96,
                96,
                PixelFormats.Pbgra32);
            renderBitmap.Render(this);
            // Freezing makes the bitmap unchangeable, so the preview and print code can hold it
            // after the panels are restored.
            renderBitmap.Freeze();
            return renderBitmap;
        }
        finally
        {
            ProgrammeActionsPanel.Visibility = actionsVisibility;
            ProgrammeScalePanel.Visibility = scaleVisibility;
            // A second layout pass puts the restored panels back on screen before control returns
            // to the caller.
            UpdateLayout();
        }
    }

    /// <summary>
    /// Each row exposes the same MainViewModel project property used by Projects View, making
    /// this page a second navigation surface rather than a second editable project copy.
    /// </summary>
    private void ProgrammeList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProgrammeListSelectionSync) return;

        // The view model is written only when the project differs, so a selection that already
        // matches raises no further SelectedProject change.
        if (DataContext is MainViewModel viewModel
            && ProgrammeList.SelectedItem is ProgrammeProjectRow row
            && viewModel.SelectedProject != row.Project)
            viewModel.SelectedProject = row.Project;
    }

    /// <summary>
    /// Runs before the ListBox handles the click, so clicking a row selects its project in the view
    /// model even when the list's SelectionChanged does not fire.
    /// </summary>
    private void ProgrammeList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;

        // Walks up from the clicked element to its ListBoxItem. A click outside any item yields
        // null and is ignored.
        var row = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext
                  as ProgrammeProjectRow;
        if (row is not null && viewModel.SelectedProject != row.Project)
            viewModel.SelectedProject = row.Project;
    }

    private void SelectRowForProject(Project project)
    {
        // A null project, or one not in Rows because it is inactive or filtered out, clears the
        // list selection.
        var row = project is null ? null : Rows.FirstOrDefault(candidate => candidate.Project == project);
        // Returns early when the selection already matches, which avoids a needless
        // ScrollIntoView.
        if (ProgrammeList.SelectedItem == row) return;

        _suppressProgrammeListSelectionSync = true;
        try
        {
            ProgrammeList.SelectedItem = row;
            if (row is not null) ProgrammeList.ScrollIntoView(row);
        }
        finally
        {
            _suppressProgrammeListSelectionSync = false;
        }
    }

    private void BuildDateHeaders(DateOnly chartStart, DateOnly chartEnd)
    {
        DateHeaders.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);

        if (_isDayScale)
        {
            // Label every day separately so the user can compare a starting Monday with a
            // calculated end date one or more calendar days later.
            for (var date = chartStart; date <= chartEnd; date = date.AddDays(1))
            {
                DateHeaders.Add(new GanttDateHeader
                {
                    Date = date,
                    HeaderLabel = date.ToString("dd MMM", CultureInfo.CurrentCulture),
                    SubLabel = date.ToString("ddd", CultureInfo.CurrentCulture),
                    IsMonthStart = date.Day == 1,
                    IsToday = date == today
                });
            }
        }
        else
        {
            // chartStart is already aligned to a week start by ResolveChartRange, so each header
            // covers seven whole days, from periodStart to periodStart + 6.
            for (var periodStart = chartStart;
                 periodStart <= chartEnd;
                 periodStart = periodStart.AddDays(7))
            {
                var periodEnd = periodStart.AddDays(6);
                DateHeaders.Add(new GanttDateHeader
                {
                    Date = periodStart,
                    HeaderLabel = periodStart.ToString("dd MMM", CultureInfo.CurrentCulture),
                    SubLabel = $"Wk {GetWeekNumber(periodStart).ToString(CultureInfo.CurrentCulture)}",
                    IsMonthStart = PeriodContainsMonthStart(periodStart, periodEnd),
                    IsToday = today >= periodStart && today <= periodEnd
                });
            }
        }
    }

    private (DateOnly Start, DateOnly End) ResolveChartRange(IEnumerable<(DateOnly Start, DateOnly End)> ranges)
    {
        // Both Min and Max enumerate the ranges, so the sequence is materialised once here.
        var rangeList = ranges.ToList();
        if (rangeList.Count == 0)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // With no scheduled project, day scale shows a fixed window from 7 days before today
            // to 21 days after.
            if (_isDayScale)
                return (today.AddDays(-7), today.AddDays(21));

            return (
                AlignToWeekStart(today.AddDays(-14)),
                AlignToWeekEnd(today.AddDays(42)));
        }

        var minStart = rangeList.Min(range => range.Start);
        var maxEnd = rangeList.Max(range => range.End);

        // Day scale pads one day on each side. Week scale aligns to whole weeks, then adds a week
        // on each side; for example, dates from Wed 3 to Fri 12 with a Monday first day give Mon 1
        // − 7 to Sun 14 + 7.
        if (_isDayScale)
            return (minStart.AddDays(-1), maxEnd.AddDays(1));

        return (
            AlignToWeekStart(minStart).AddDays(-7),
            AlignToWeekEnd(maxEnd).AddDays(7));
    }

    private double GetBarOffset(DateOnly start, DateOnly chartStart)
    {
        // The offset counts whole days from chartStart; on week scale it is a fraction of a week.
        // Ten days gives 10 × 24 + 2 = 242 px on day scale, or 10 / 7 × 32 + 2 ≈ 47.7 px on week
        // scale.
        var daysFromStart = start.DayNumber - chartStart.DayNumber;
        return _isDayScale
            ? daysFromStart * DayWidthValue + 2
            : daysFromStart / 7.0 * WeekWidthValue + 2;
    }

    private double GetBarWidth(DateOnly start, DateOnly end)
    {
        // The day count includes both ends, with a minimum of one. For example, 10 days on week
        // scale gives 10 / 7 × 32 − 4 ≈ 41.7 px; the −4 and the +2 offset leave a 2 px gap on each
        // side, and the minimums (20 px for days, 10 px for weeks) keep short bars visible.
        var days = Math.Max(1, end.DayNumber - start.DayNumber + 1);
        return _isDayScale
            ? Math.Max(20, days * DayWidthValue - 4)
            : Math.Max(10, days / 7.0 * WeekWidthValue - 4);
    }

    private static DateOnly? GetProjectDurationEndDate(Project project)
    {
        // There is no planned end without a start date or with a duration of zero or less, so such
        // projects are never marked over-schedule.
        if (project.StartDate is null || project.Duration <= 0) return null;
        // Day durations round up, for example 2.5 → 3, so the planned end is start + 2. Any unit
        // other than Days counts as a single day.
        var durationDays = project.DurationUnit == DurationUnit.Days
            ? Math.Max(1, (int)Math.Ceiling(project.Duration))
            : 1;
        return project.StartDate.Value.AddDays(durationDays - 1);
    }

    private static Brush CreateBrush(string color, string fallback)
    {
        var value = TaskPriorityColor.Normalize(color);
        // If Normalize returns an empty string, the built-in fallback colour is used instead.
        if (value.Length == 0) value = fallback;

        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            brush.Freeze();
            return brush;
        }
        catch (FormatException)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// A calculated end should never draw backwards if future duration/scheduling data are
    /// partially populated. Using the inclusive start date keeps one-day bars visible.
    /// </summary>
    private static DateOnly? NormalizeEndDate(DateOnly? start, DateOnly? end)
    {
        if (start is null || end is null) return end;
        // An end before the start is clamped to the start, so 5 Mar with an end of 3 Mar draws a
        // one-day bar on 5 Mar. A missing date returns end unchanged.
        return end.Value < start.Value ? start.Value : end.Value;
    }

    /// <summary>
    /// Uses the application/current culture's first day of week rather than hard-coding
    /// Monday. Week headers remain aligned to real periods while bars retain their exact dates.
    /// </summary>
    private static DateOnly AlignToWeekStart(DateOnly date)
    {
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // The +7 keeps the difference from going negative before the modulo. With a Monday first
        // day, a Sunday gives (0 − 1 + 7) % 7 = 6, stepping back to the Monday before; with a
        // Sunday first day, a Wednesday gives 3.
        var offset = ((int)date.DayOfWeek - (int)firstDay + 7) % 7;
        return date.AddDays(-offset);
    }

    /// <summary>
    /// Returns the sixth day after the aligned start, so the end falls in the same culture-defined
    /// week.
    /// </summary>
    private static DateOnly AlignToWeekEnd(DateOnly date) => AlignToWeekStart(date).AddDays(6);

    private static bool PeriodContainsMonthStart(DateOnly start, DateOnly end)
    {
        // Checks each of the up to seven days, so a week that crosses into a new month is flagged
        // wherever the 1st falls in it.
        for (var date = start; date <= end; date = date.AddDays(1))
            if (date.Day == 1) return true;
        return false;
    }

    /// <summary>
    /// .NET DateOnly does not expose week-of-year directly, so the calendar week number is
    /// derived through Calendar.GetWeekOfYear with the current culture's week-rule settings.
    /// </summary>
    private static int GetWeekNumber(DateOnly date)
    {
        var dateTime = date.ToDateTime(TimeOnly.MinValue);
        return CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
            dateTime,
            CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule,
            CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
    }

    /// <summary>
    /// A missing date is shown as "-" in both the date columns and the schedule label.
    /// </summary>
    private static string FormatDate(DateOnly? date) =>
        date?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? "-";

    private void RefreshProgrammeFilterOptions()
    {
        // The selection is saved before Clear, because clearing the items can change the combo
        // box's selection.
        var selectedProgramme = SelectedProgrammeFilter.Programme;
        _suppressProgrammeFilterRefresh = true;

        try
        {
            ProgrammeFilterOptions.Clear();
            ProgrammeFilterOptions.Add(AllProgrammesOption);

            if (DataContext is MainViewModel viewModel)
            {
                // Programmes with a blank name get no option, so they cannot be chosen as a
                // filter; the rest are sorted by name in the current culture, then by Id.
                var programmes = viewModel.Programmes
                    .Where(programme => !string.IsNullOrWhiteSpace(programme.Name))
                    .OrderBy(programme => programme.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(programme => programme.Id);

                foreach (var programme in programmes)
                    ProgrammeFilterOptions.Add(new ProgrammeFilterOption(programme.Name, programme));
            }

            var restoredSelection = selectedProgramme is null
                ? AllProgrammesOption
                : ProgrammeFilterOptions.FirstOrDefault(option => option.Programme == selectedProgramme)
                    ?? AllProgrammesOption;

            // Restore the selected instance when still present; otherwise fall back to ALL.
            SetSelectedProgrammeFilter(restoredSelection, forceNotification: true);
        }
        finally
        {
            _suppressProgrammeFilterRefresh = false;
        }
    }

    private void SetSelectedProgrammeFilter(
        ProgrammeFilterOption option,
        bool forceNotification = false)
    {
        // Equality is by reference, so a new option for the same programme still counts as a
        // change; forceNotification skips this check.
        if (!forceNotification && ReferenceEquals(_selectedProgrammeFilter, option)) return;

        _selectedProgrammeFilter = option;
        OnPropertyChanged(nameof(SelectedProgrammeFilter));
        OnPropertyChanged(nameof(CanManageSelectedProgramme));
    }

    private static string BuildProgrammeScopeText(ProjectProgramme programme) =>
        programme?.Name ?? "ALL";

    private void PersistNonProjectData(MainViewModel viewModel)
    {
        try
        {
            // Failures are logged and shown to the user but not rethrown, so the calling handler
            // still goes on to redraw the chart.
            viewModel.SaveNonProjectData();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save programme data");
            MessageBox.Show(
                Window.GetWindow(this),
                exception.Message,
                "Failed to save programme data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
