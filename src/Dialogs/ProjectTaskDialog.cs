/*
 * A code-built WPF modal window creates or edits a project task or note, passes the entered values
 * to ProjectTaskDialogViewModel.TrySave, and exposes the saved result through Task. The
 * constructor seeds each control from the task being edited first, then from the supplied
 * defaults, then from fixed fallbacks. It then wires selection handlers so that changing the
 * project rebinds the parent, predecessor, budget and assignee lists. Sections sit as rows of a
 * single-column grid, and the task type decides whether the standard rows or the note editor row
 * are shown. A successful save can queue allocation or completion emails, then closes the dialog
 * with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels.Dialogs;

namespace ProjectManager.Dialogs;

public sealed class ProjectTaskDialog : Window
{
    /// <summary>
    /// Used both as the outer grid margin and as each field's trailing gap, and CalculateFieldWidth
    /// adds the same value, so the computed form width matches the real layout.
    /// </summary>
    private const double FieldRightMargin = 16;
    private const double TaskTypeFieldWidth = 100;
    private const double WbsFieldWidth = 72;
    private const double MoscowFieldWidth = 100;
    /// <summary>
    /// Equals the picker width plus the clear button width plus that button's 8-unit left margin:
    /// 104 + 52 + 8 = 164, the width BuildDatePickerPanel lays out.
    /// </summary>
    private const double ScheduleDateFieldWidth = 164;
    private const double ScheduleDatePickerWidth = 104;
    private const double ScheduleClearButtonWidth = 52;
    private const double CalculatedDateFieldWidth = 120;
    private const double DurationFieldWidth = 72;
    private const double DurationUnitFieldWidth = 90;
    private readonly ProjectTask? _editingTask;
    private readonly ComboBox _project;
    private readonly ComboBox _parentTask;
    /// <summary>
    /// Backs the selected-predecessor list box; RefreshPredecessorOptions rebuilds it each time, so
    /// it always holds only tasks that are still valid for the current project and parent.
    /// </summary>
    private readonly ObservableCollection<TaskDependencyOption> _selectedPredecessorOptions;
    private readonly ListBox _selectedPredecessors;
    private readonly ComboBox _availablePredecessors;
    private readonly Button _addPredecessorButton;
    private readonly Button _removePredecessorButton;
    private readonly ComboBox _taskType;
    private readonly ComboBox _budgetCategory;
    private readonly ComboBox _budgetItem;
    private readonly TextBlock _nameLabel;
    private readonly TextBox _name;
    private readonly TextBox _description;
    private readonly RichTextBox _noteContent;
    private readonly ComboBox _noteFontFamily;
    private readonly ComboBox _noteFontSize;
    private readonly TextBox _wbs;
    private readonly ComboBox _priority;
    private readonly ComboBox _moscow;
    private readonly DatePicker _startDate;
    private readonly DatePicker _finishDate;
    private readonly TextBox _calculatedStartDate;
    private readonly TextBox _calculatedEndDate;
    /// <summary>
    /// Captured once from the schedule calculation at construction and not updated as the dates
    /// change; it only seeds the finish-date calendar suggestion.
    /// </summary>
    private readonly DateOnly? _initialCalculatedStartDate;
    private readonly Button _startDateCalculationLogButton;
    private readonly TextBox _duration;
    private readonly ComboBox _durationUnit;
    private readonly ComboBox _assignedTo;
    private readonly CheckBox _completed;
    private readonly TextBox _completedDate;
    private readonly TextBox _ganttBarColor;
    /// <summary>
    /// Rows collapsed when the type is Note, while _noteSections holds the rows shown only for
    /// notes; UpdateTaskTypeVisibility toggles both sets.
    /// </summary>
    private readonly IReadOnlyList<LayoutSection> _standardTaskSections;
    private readonly IReadOnlyList<LayoutSection> _noteSections;
    private readonly Grid _layoutGrid;
    private readonly double _standardFormWidth;
    private readonly double _noteFormWidth;
    private readonly IReadOnlyList<Project> _projects;
    private readonly Contact? _currentUserContact;
    private readonly IReadOnlyList<TaskPriorityDefinition> _taskPriorities;
    private readonly bool _assignParentAssigneeOnParentSelection;
    private readonly Parameters? _parameters;
    /// <summary>
    /// The assignee and completion state from before editing; TrySaveTask compares against them to
    /// decide which notifications to queue.
    /// </summary>
    private readonly Guid? _originalAssigneeId;
    private readonly bool _originalCompletionState;
    private readonly ProjectTaskDialogViewModel _viewModel;
    /// <summary>
    /// The last completion state the user confirmed, so a declined confirmation can restore the
    /// checkbox to it.
    /// </summary>
    private bool _acceptedCompletionState;

    public ProjectTaskDialog(IEnumerable<Project> projects, Contact? currentUserContact, IEnumerable<TaskPriorityDefinition> taskPriorities, ProjectTask? task = null, ProjectTaskDialogDefaults? defaults = null, Parameters? parameters = null)
    {
        Title = task == null ? "Add Task or Note" : "Edit Task or Note";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 980, height: 920);

        _editingTask = task;
        _parameters = parameters;
        // Null for a new task, so any assignee chosen for a new task counts as a change when
        // saving.
        _originalAssigneeId = task?.AssignedTo?.Id;
        _originalCompletionState = task?.IsCompleted == true;
        _viewModel = new ProjectTaskDialogViewModel(task);
        DataContext = _viewModel;
        // Only new tasks copy the parent's assignee on parent selection, and only when the
        // defaults ask for it.
        _assignParentAssigneeOnParentSelection = task == null && defaults?.AssignSubtasksToParentAssignee == true;
        _projects = projects.ToList();
        _currentUserContact = currentUserContact;
        // Drops definitions with a non-positive value or a blank name, because zero is reserved
        // for the "None" option that BuildPriorityOptions adds. The remaining definitions are
        // copied with a normalized colour.
        _taskPriorities = taskPriorities
            .Where(definition => definition.Value > 0 && !string.IsNullOrWhiteSpace(definition.Name))
            .OrderBy(definition => definition.Value)
            .Select(definition => new TaskPriorityDefinition
            {
                Value = definition.Value,
                Name = definition.Name,
                Color = TaskPriorityColor.Normalize(definition.Color)
            })
            .ToList();

        _project = DialogLayout.ComboBox(_projects, task?.Project ?? defaults?.Project, nameof(Project.Name));
        _parentTask = new ComboBox();
        DialogLayout.ApplyStyle(_parentTask);
        _selectedPredecessorOptions = new ObservableCollection<TaskDependencyOption>();
        _selectedPredecessors = BuildSelectedPredecessorList(_selectedPredecessorOptions);
        // The add and remove buttons are enabled only while their source list has a selection;
        // both selection changes recompute this.
        _selectedPredecessors.SelectionChanged += (_, _) => UpdatePredecessorActionButtons();
        _availablePredecessors = new ComboBox();
        DialogLayout.ApplyStyle(_availablePredecessors);
        _availablePredecessors.DisplayMemberPath = nameof(TaskDependencyOption.Name);
        _availablePredecessors.SelectionChanged += (_, _) => UpdatePredecessorActionButtons();
        _addPredecessorButton = new Button
        {
            Content = "Add",
            MinWidth = 84
        };
        DialogLayout.ApplyButtonStyle(_addPredecessorButton);
        _addPredecessorButton.Click += AddPredecessorButton_OnClick;
        _removePredecessorButton = new Button
        {
            Content = "Remove",
            MinWidth = 84
        };
        DialogLayout.ApplyButtonStyle(_removePredecessorButton);
        _removePredecessorButton.Click += RemovePredecessorButton_OnClick;

        var selectedTaskType = task?.TaskType ?? defaults?.TaskType ?? ProjectTaskType.Standard;
        _taskType = DialogLayout.ComboBox(BuildTaskTypeOptions(), displayMemberPath: nameof(TaskTypeOption.Name));
        // First cannot fail for either value in BuildTaskTypeOptions, since each has an option.
        _taskType.SelectedItem = ((IEnumerable<TaskTypeOption>)_taskType.ItemsSource).First(option => option.Value == selectedTaskType);
        _budgetCategory = new ComboBox();
        DialogLayout.ApplyStyle(_budgetCategory);
        _budgetCategory.DisplayMemberPath = nameof(BudgetCategoryOption.Name);
        _budgetItem = new ComboBox();
        DialogLayout.ApplyStyle(_budgetItem);
        _budgetItem.DisplayMemberPath = nameof(BudgetItemOption.Name);
        _nameLabel = new TextBlock { Text = "Task Name" };
        _name = DialogLayout.TextBox(task?.Name ?? defaults?.Name);
        _description = DialogLayout.TextBox(task?.Description ?? defaults?.Description);
        _description.AcceptsReturn = true;
        _description.TextWrapping = TextWrapping.Wrap;
        _description.MinHeight = 120;
        _description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // When there is no stored note content, the description text is handed over as fallback
        // content for the rich document.
        _noteContent = BuildNoteEditor(task?.NoteContent ?? defaults?.NoteContent, task?.Description ?? defaults?.Description);
        _noteFontFamily = BuildFontFamilyComboBox(_noteContent);
        _noteFontSize = BuildFontSizeComboBox(_noteContent);
        // A WBS of "0" is the starting value when neither the task nor the defaults supply one.
        _wbs = DialogLayout.TextBox(task?.Wbs ?? defaults?.Wbs ?? "0");
        var selectedPriority = task?.Priority ?? defaults?.Priority ?? 0;
        _priority = DialogLayout.ComboBox(BuildPriorityOptions(_taskPriorities, selectedPriority), displayMemberPath: nameof(PriorityOption.Label));
        // BuildPriorityOptions adds a "P<n>" option for a positive priority that has no
        // definition, so a selected priority above zero always has a matching item.
        _priority.SelectedItem = ((IEnumerable<PriorityOption>)_priority.ItemsSource).First(option => option.Value == selectedPriority);
        var selectedMoscow = task?.Moscow ?? defaults?.Moscow ?? MoscowPriority.Should;
        _moscow = DialogLayout.ComboBox(BuildMoscowOptions(), displayMemberPath: nameof(MoscowOption.Name));
        _moscow.SelectedItem = ((IEnumerable<MoscowOption>)_moscow.ItemsSource).First(option => option.Value == selectedMoscow);
        // DatePicker works with DateTime, so the stored DateOnly is converted at midnight.
        _startDate = DialogLayout.DatePicker(task?.StartDate?.ToDateTime(TimeOnly.MinValue) ?? defaults?.StartDate?.ToDateTime(TimeOnly.MinValue));
        _finishDate = DialogLayout.DatePicker(task?.FinishDate?.ToDateTime(TimeOnly.MinValue) ?? defaults?.FinishDate?.ToDateTime(TimeOnly.MinValue));
        // Only existing standard tasks get a calculated range; new tasks and notes leave both
        // calculated boxes empty.
        var initialCalculatedRange = ResolveInitialCalculatedRange(task);
        _initialCalculatedStartDate = initialCalculatedRange?.Start;
        _calculatedStartDate = BuildReadOnlyTextBox(FormatDate(initialCalculatedRange?.Start));
        _calculatedEndDate = BuildReadOnlyTextBox(FormatDate(initialCalculatedRange?.End));
        _finishDate.CalendarOpened += FinishDate_OnCalendarOpened;
        _startDateCalculationLogButton = BuildStartDateCalculationLogButton(task);
        // An existing task always formats its duration, which may be null and so empty. A new task
        // shows one only when the defaults supply it. The "0.##" format keeps at most two
        // decimals, so 3 shows as "3" and 1.256 as "1.26".
        _duration = DialogLayout.TextBox(task != null || defaults?.Duration != null ? (task?.Duration ?? defaults?.Duration)?.ToString("0.##") : null);
        _durationUnit = DialogLayout.ComboBox(BuildDurationUnits(), displayMemberPath: nameof(DurationUnitOption.Name));
        _durationUnit.SelectedItem = ((IEnumerable<DurationUnitOption>)_durationUnit.ItemsSource).First(option => option.Value == (task?.DurationUnit ?? defaults?.DurationUnit ?? DurationUnit.Days));
        _assignedTo = new ComboBox();
        DialogLayout.ApplyStyle(_assignedTo);
        _assignedTo.DisplayMemberPath = nameof(AssigneeOption.Name);
        // The assignee list must be bound here, before any parent-selection handler runs
        // ApplyParentAssigneeDefault, which reads _assignedTo.ItemsSource.
        BindAssignees(task?.AssignedTo ?? defaults?.AssignedTo);
        _completed = DialogLayout.CheckBox(task?.IsCompleted ?? defaults?.IsCompleted ?? false);
        _completedDate = BuildReadOnlyTextBox(FormatDate(task?.CompletedDate));
        _ganttBarColor = DialogLayout.TextBox(task?.GanttBarColor);
        foreach (var control in new Control[] { _project, _parentTask, _taskType, _budgetCategory, _budgetItem, _name, _wbs, _priority, _moscow, _startDate, _finishDate, _calculatedStartDate, _calculatedEndDate, _duration, _durationUnit, _assignedTo, _completedDate, _ganttBarColor })
            CenterFieldContent(control);
        _acceptedCompletionState = _completed.IsChecked == true;
        // Existing tasks ask for confirmation before a completion change. New tasks only refresh
        // the displayed completion date.
        if (task != null)
            _completed.Click += Completed_OnClick;
        else
            _completed.Click += (_, _) => UpdateCompletedDateDisplay(_completed.IsChecked == true);

        var selectedBudgetItem = task?.BudgetItem ?? defaults?.BudgetItem;
        // When only a budget item is known, its category is preselected so the item can appear in
        // the filtered item list.
        var selectedBudgetCategory = task?.BudgetCategory ?? defaults?.BudgetCategory ?? selectedBudgetItem?.Category;
        // Attached after the project was preselected, so it runs only on user changes. It keeps
        // the parent and predecessors that still belong to the new project, resets the budget
        // category to none, and keeps the assignee when that contact is still a candidate.
        _project.SelectionChanged += (_, _) =>
        {
            RefreshTaskRelationships(_editingTask);
            BindBudgetCategories(null);
            BindAssignees((_assignedTo.SelectedItem as AssigneeOption)?.Contact);
        };
        _parentTask.SelectionChanged += (_, _) =>
        {
            RefreshPredecessorOptions(_editingTask);
            ApplyParentAssigneeDefault();
        };
        // Setting the parent here also fires the parent handler attached above. For a new task in
        // parent-assignee mode, that applies the parent's assignee (or unassigned) during
        // construction.
        RefreshTaskRelationships(_editingTask, task?.ParentTask ?? defaults?.ParentTask, task?.Predecessors ?? defaults?.Predecessors);
        // Must be attached before BindBudgetCategories so that selecting a category resets the
        // item list.
        _budgetCategory.SelectionChanged += (_, _) => BindBudgetItems(null);
        BindBudgetCategories(selectedBudgetCategory);
        // Runs after the category binding, whose handler called BindBudgetItems(null), so the
        // initially selected item is restored last.
        BindBudgetItems(selectedBudgetItem);
        // Attached after the type was preselected; the first visibility update is made explicitly
        // at the end, once _layoutGrid and the section lists exist.
        _taskType.SelectionChanged += (_, _) => UpdateTaskTypeVisibility();
        // Each row's width is the sum of its fields plus trailing margins, and the form takes the
        // widest row. The priority row is 166 + 116 + 256 + 100 + 136 = 774, the largest, so
        // standard tasks get a 774-wide grid. Notes get 820.
        _standardFormWidth = CalculateFormWidth(
            CalculateRowWidth(CalculateFieldWidth(280, includeTrailingMargin: true), CalculateFieldWidth(320, includeTrailingMargin: true), CalculateFieldWidth(TaskTypeFieldWidth, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(300, includeTrailingMargin: true), CalculateFieldWidth(420, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(420, includeTrailingMargin: true), CalculateFieldWidth(WbsFieldWidth, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(150, includeTrailingMargin: true), CalculateFieldWidth(MoscowFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(240, includeTrailingMargin: true), CalculateFieldWidth(100, includeTrailingMargin: false), CalculateFieldWidth(CalculatedDateFieldWidth, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(ScheduleDateFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(ScheduleDateFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(DurationFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(DurationUnitFieldWidth, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(CalculatedDateFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(CalculatedDateFieldWidth, includeTrailingMargin: true), CalculateFieldWidth(100, includeTrailingMargin: true)),
            CalculateRowWidth(CalculateFieldWidth(720, includeTrailingMargin: false)));
        _noteFormWidth = CalculateFormWidth(
            CalculateRowWidth(CalculateFieldWidth(820, includeTrailingMargin: false)));
        _layoutGrid = CreateTaskLayoutGrid();
        AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Project", _project, 280),
            BuildField("Parent Task", _parentTask, 320),
            BuildField("Task Type", _taskType, TaskTypeFieldWidth)));
        AddSection(_layoutGrid, BuildFieldRow(
            BuildField(_nameLabel, _name, 420),
            BuildField("WBS", _wbs, WbsFieldWidth)));
        var budgetCategoryRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Budget Category", _budgetCategory, 300),
            BuildField("Budget Item", _budgetItem, 420)));
        var relationshipRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Priority", _priority, 150),
            BuildField("MoSCoW", _moscow, MoscowFieldWidth),
            BuildField("Assigned To", _assignedTo, 240),
            BuildField("Completed", _completed, 100, includeTrailingMargin: false),
            BuildField("Completed Date", _completedDate, 120)));
        var ganttBarColorRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Gantt Bar Colour", BuildGanttBarColorPanel(), 320)));
        var scheduleRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Start Date", BuildDatePickerPanel(_startDate), ScheduleDateFieldWidth),
            BuildField("Finish Date", BuildDatePickerPanel(_finishDate), ScheduleDateFieldWidth),
            BuildField("Duration", _duration, DurationFieldWidth),
            BuildField("Unit", _durationUnit, DurationUnitFieldWidth)));
        var calculatedRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Calculated Start", _calculatedStartDate, CalculatedDateFieldWidth),
            BuildField("Calculated End", _calculatedEndDate, CalculatedDateFieldWidth),
            BuildField("Start Calculation", _startDateCalculationLogButton, 100)));
        var predecessorRow = AddSection(_layoutGrid, BuildFieldRow(
            BuildField("Predecessors", BuildPredecessorPanel(), 720, includeTrailingMargin: false)));
        var descriptionRow = AddSection(_layoutGrid, BuildField("Description", _description, includeTrailingMargin: false));
        var noteRow = AddSection(_layoutGrid, BuildField("Notes", BuildNotePanel(_noteContent, _noteFontFamily, _noteFontSize), 820, includeTrailingMargin: false), new GridLength(1, GridUnitType.Star));
        // Sections not in either list, such as the project and name rows, stay visible for both
        // types.
        _standardTaskSections = [budgetCategoryRow, relationshipRow, ganttBarColorRow, scheduleRow, calculatedRow, predecessorRow, descriptionRow];
        _noteSections = [noteRow];
        UpdateTaskTypeVisibility();

        PreviewKeyDown += ProjectTaskDialog_OnPreviewKeyDown;

        var saveButton = new Button { Content = "Save", IsDefault = true };
        DialogLayout.ApplyButtonStyle(saveButton, isPrimary: true);
        saveButton.Click += (_, _) => TrySaveTask();

        var cancelButton = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(_layoutGrid, cancelButton, saveButton);

        // Focus is posted at Input priority after Loaded so that it lands once the window is shown
        // and laid out. Edited tasks keep the default focus.
        if (task == null)
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(FocusNameField), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Set only after a successful save; it stays null when the dialog is cancelled or validation
    /// fails.
    /// </summary>
    public ProjectTask? Task { get; private set; }

    /// <summary>
    /// Enter with no modifier key saves a standard task from most fields; Shift+Enter and other
    /// combinations pass through untouched.
    /// </summary>
    private void ProjectTaskDialog_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
            return;

        // For notes, Enter never saves. It is left unhandled inside the note editor so a line
        // break is inserted, and marked handled everywhere else.
        if ((_taskType.SelectedItem as TaskTypeOption)?.Value == ProjectTaskType.Note)
        {
            e.Handled = !_noteContent.IsKeyboardFocusWithin;
            return;
        }

        // The description accepts returns, so Enter there adds a line instead of saving. A date
        // picker or an open dropdown takes Enter to commit its typed date or highlighted item.
        if (_description.IsKeyboardFocusWithin || _startDate.IsKeyboardFocusWithin || _finishDate.IsKeyboardFocusWithin ||
            e.OriginalSource is ComboBox { IsDropDownOpen: true } or ComboBoxItem)
            return;

        // Handling the key after the save attempt stops this Enter from being processed any
        // further.
        TrySaveTask();
        e.Handled = true;
    }

    /// <summary>
    /// Note tasks skip confirmation, and so do clicks that leave the state equal to the last
    /// accepted one. Answering No reverts the checkbox; for example, with the task accepted as
    /// open, checking it and declining leaves it unchecked.
    /// </summary>
    private void Completed_OnClick(object sender, RoutedEventArgs e)
    {
        if ((_taskType.SelectedItem as TaskTypeOption)?.Value != ProjectTaskType.Standard)
            return;

        var requestedState = _completed.IsChecked == true;
        if (requestedState == _acceptedCompletionState)
            return;

        var action = requestedState ? "complete" : "reopen";
        var result = MessageBox.Show(this, $"Are you sure you want to {action} this task?", requestedState ? "Complete Task" : "Reopen Task", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            _acceptedCompletionState = requestedState;
            UpdateCompletedDateDisplay(requestedState);
        }
        else
        {
            _completed.IsChecked = _acceptedCompletionState;
        }
    }

    /// <summary>
    /// Only the read-only display changes here: completing shows today's date and reopening clears
    /// it. TrySaveTask passes just the checkbox state to the view model.
    /// </summary>
    private void UpdateCompletedDateDisplay(bool isCompleted) =>
        _completedDate.Text = isCompleted ? FormatDate(DateOnly.FromDateTime(DateTime.Today)) : string.Empty;

    /// <summary>
    /// Every combo value falls back to a default when nothing is selected. The view model does the
    /// remaining validation and returns a message on failure, which keeps the dialog open.
    /// </summary>
    private void TrySaveTask()
    {
        if (_project.SelectedItem is not Project project)
        {
            MessageBox.Show(this, "Select a project.");
            return;
        }

        var taskType = (_taskType.SelectedItem as TaskTypeOption)?.Value ?? ProjectTaskType.Standard;
        var budgetCategory = (_budgetCategory.SelectedItem as BudgetCategoryOption)?.BudgetCategory;
        var budgetItem = (_budgetItem.SelectedItem as BudgetItemOption)?.BudgetItem;
        var priority = (_priority.SelectedItem as PriorityOption)?.Value ?? 0;
        var moscow = (_moscow.SelectedItem as MoscowOption)?.Value ?? MoscowPriority.Should;
        var parentTask = (_parentTask.SelectedItem as ParentTaskOption)?.Task;
        if (!_viewModel.TrySave(project, taskType, parentTask, _name.Text, _description.Text, _noteContent.Document, budgetCategory, budgetItem, _wbs.Text, priority, moscow, _startDate.SelectedDate, _finishDate.SelectedDate, _duration.Text, (_durationUnit.SelectedItem as DurationUnitOption)?.Value ?? DurationUnit.Days, (_assignedTo.SelectedItem as AssigneeOption)?.Contact, _completed.IsChecked == true, _ganttBarColor.Text, _selectedPredecessorOptions.Select(option => option.Task), out var validationMessage))
        {
            MessageBox.Show(this, validationMessage);
            return;
        }

        Task = _viewModel.Task;

        // Queues an assignment email when a standard task ends up with an assignee whose id
        // differs from the original one. A new task counts as Allocated, and an edited one as
        // Reassigned. Clearing the assignee never queues anything.
        if (_parameters != null && Task.TaskType == ProjectTaskType.Standard && Task.AssignedTo != null && Task.AssignedTo.Id != _originalAssigneeId)
            TaskAllocationEmailService.QueueNotification(_parameters, Task, _editingTask == null ? TaskEmailNotificationKind.Allocated : TaskEmailNotificationKind.Reassigned);
        // This check is independent of the one above, so a save that changes both the assignee and
        // the completion state queues two notifications.
        if (_parameters != null && Task.TaskType == ProjectTaskType.Standard && Task.AssignedTo != null && Task.IsCompleted != _originalCompletionState)
            TaskAllocationEmailService.QueueNotification(_parameters, Task, Task.IsCompleted ? TaskEmailNotificationKind.Completed : TaskEmailNotificationKind.Reopened);

        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void FocusNameField()
    {
        _name.Focus();
        Keyboard.Focus(_name);
        // Places the caret after any default name so it can be extended rather than overwritten.
        _name.CaretIndex = _name.Text.Length;
    }

    /// <summary>
    /// Only steers the month the calendar opens on when no finish date is chosen; it never selects
    /// a date.
    /// </summary>
    private void FinishDate_OnCalendarOpened(object sender, RoutedEventArgs e)
    {
        if (_finishDate.SelectedDate != null)
            return;

        _finishDate.DisplayDate = ResolveFinishDateSuggestion(_startDate.SelectedDate, _initialCalculatedStartDate, DateTime.Today);
    }

    /// <summary>
    /// The picked start date wins, then the calculated start, then today. For example, with no
    /// start date but a calculated start, the calendar opens on the calculated start's month.
    /// </summary>
    internal static DateTime ResolveFinishDateSuggestion(DateTime? startDate, DateOnly? calculatedStartDate, DateTime today)
    {
        if (startDate != null)
            return startDate.Value.Date;

        if (calculatedStartDate != null)
            return calculatedStartDate.Value.ToDateTime(TimeOnly.MinValue);

        return today.Date;
    }

    /// <summary>
    /// The explicit parent and predecessors are used during construction; later calls keep whatever
    /// is currently selected.
    /// </summary>
    private void RefreshTaskRelationships(ProjectTask? currentTask, ProjectTask? selectedParent = null, IEnumerable<ProjectTask>? selectedPredecessors = null)
    {
        var project = _project.SelectedItem as Project;
        var selectedParentTask = selectedParent ?? (_parentTask.SelectedItem as ParentTaskOption)?.Task;
        var selectedPredecessorTasks = selectedPredecessors ?? _selectedPredecessorOptions.Select(option => option.Task);
        // The ids are captured before the parent combo is rebound, because that rebinding fires
        // the parent handler, which rebuilds _selectedPredecessorOptions.
        var selectedPredecessorIds = selectedPredecessorTasks.Select(task => task.Id).ToHashSet();
        var parentOptions = new List<ParentTaskOption>
        {
            new("(No parent task)", null)
        };

        if (project != null)
        {
            // Excludes the task itself and its descendants so the parent chain cannot loop.
            // Options are sorted by their full path label.
            parentOptions.AddRange(project.Tasks
                .Where(candidate => candidate != currentTask && !IsDescendantOf(candidate, currentTask))
                .Select(candidate => new ParentTaskOption(BuildTaskLabel(candidate), candidate))
                .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase));
        }

        _parentTask.ItemsSource = parentOptions;
        _parentTask.DisplayMemberPath = nameof(ParentTaskOption.Name);
        // Matches by reference, so a parent from another project falls back to "(No parent task)".
        _parentTask.SelectedItem = parentOptions.FirstOrDefault(option => option.Task == selectedParentTask) ?? parentOptions[0];
        RefreshPredecessorOptions(currentTask, selectedPredecessorIds);
    }

    /// <summary>
    /// Candidates exclude the task itself, its descendants and the selected parent. The result is
    /// split between the selected list and the add combo by id.
    /// </summary>
    private void RefreshPredecessorOptions(ProjectTask? currentTask, IEnumerable<Guid>? selectedPredecessorIds = null)
    {
        var project = _project.SelectedItem as Project;
        var selectedIds = (selectedPredecessorIds ?? _selectedPredecessorOptions.Select(option => option.Task.Id)).ToHashSet();
        var selectedParentTask = (_parentTask.SelectedItem as ParentTaskOption)?.Task;
        var availableOptions = project == null
            ? new List<TaskDependencyOption>()
            : project.Tasks
                .Where(candidate => candidate != currentTask && candidate != selectedParentTask && !IsDescendantOf(candidate, currentTask))
                .OrderBy(BuildTaskLabel, StringComparer.CurrentCultureIgnoreCase)
                .Select(candidate => new TaskDependencyOption(BuildTaskLabel(candidate), candidate))
                .ToList();

        // Ids with no matching candidate are dropped; for example, a task chosen as parent
        // disappears from the predecessors. Survivors keep the label order, not the order they
        // were added in.
        _selectedPredecessorOptions.Clear();
        foreach (var option in availableOptions.Where(option => selectedIds.Contains(option.Task.Id)))
            _selectedPredecessorOptions.Add(option);

        var remainingOptions = availableOptions.Where(option => !selectedIds.Contains(option.Task.Id)).ToList();
        _availablePredecessors.ItemsSource = remainingOptions;
        // The first remaining candidate is preselected so Add works without opening the combo.
        _availablePredecessors.SelectedItem = remainingOptions.FirstOrDefault();
        UpdatePredecessorActionButtons();
    }

    private void ApplyParentAssigneeDefault()
    {
        if (!_assignParentAssigneeOnParentSelection)
            return;

        var parentTask = (_parentTask.SelectedItem as ParentTaskOption)?.Task;
        var parentAssignee = parentTask?.AssignedTo;
        var options = ((IEnumerable<AssigneeOption>)_assignedTo.ItemsSource).ToList();
        // Matches by contact id; no parent or an unassigned parent selects the first option, which
        // BuildAssigneeOptions always makes "(Unassigned)".
        _assignedTo.SelectedItem = options.FirstOrDefault(option => parentAssignee != null && option.Contact?.Id == parentAssignee.Id)
            ?? options[0];
    }

    private void BindAssignees(Contact? selected)
    {
        var project = _project.SelectedItem as Project;
        var options = BuildAssigneeOptions(project, _currentUserContact);
        _assignedTo.ItemsSource = options;
        // Keeps the previous choice only when a candidate has the same contact id; otherwise falls
        // back to "(Unassigned)".
        _assignedTo.SelectedItem = options.FirstOrDefault(option => selected != null && option.Contact?.Id == selected.Id) ?? options[0];
    }

    private void BindBudgetCategories(BudgetCategory? selected)
    {
        var project = _project.SelectedItem as Project;
        var options = new List<BudgetCategoryOption> { new("(No budget category)", null) };
        if (project != null)
        {
            options.AddRange(project.BudgetCategories
                .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(category => new BudgetCategoryOption(category.Name, category)));
        }

        _budgetCategory.ItemsSource = options;
        // Categories match by reference, so null or a category outside the project selects "(No
        // budget category)".
        _budgetCategory.SelectedItem = options.FirstOrDefault(option => option.BudgetCategory == selected) ?? options[0];
    }

    /// <summary>
    /// Lists only the project's items in the selected category; with no category, only "(No budget
    /// item)" is offered.
    /// </summary>
    private void BindBudgetItems(BudgetItem? selected)
    {
        var project = _project.SelectedItem as Project;
        var category = (_budgetCategory.SelectedItem as BudgetCategoryOption)?.BudgetCategory;
        var options = new List<BudgetItemOption> { new("(No budget item)", null) };
        if (project != null && category != null)
        {
            options.AddRange(project.BudgetItems
                .Where(item => item.Category == category)
                .OrderBy(item => item.Description, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new BudgetItemOption(item.Description ?? "(No description)", item)));
        }

        _budgetItem.ItemsSource = options;
        _budgetItem.SelectedItem = options.FirstOrDefault(option => option.BudgetItem == selected) ?? options[0];
    }

    /// <summary>
    /// Builds the path from the root down by walking up and reversing. For example, "Wire" under
    /// "Build" under "Phase 1" gives "Phase 1 &gt; Build &gt; Wire".
    /// </summary>
    private static string BuildTaskLabel(ProjectTask task)
    {
        var names = new List<string> { task.Name };
        var parent = task.ParentTask;
        while (parent != null)
        {
            names.Add(parent.Name);
            parent = parent.ParentTask;
        }

        names.Reverse();
        return string.Join(" > ", names);
    }

    private static IReadOnlyList<TaskTypeOption> BuildTaskTypeOptions() =>
    [
        new("Task", ProjectTaskType.Standard),
        new("Task Note", ProjectTaskType.Note)
    ];

    /// <summary>
    /// Options are ordered highest value first, with "None" (0) last. Definitions {1 Low, 3 High}
    /// with selected 5 give "P5", "High (3)", "Low (1)", "None".
    /// </summary>
    private static IReadOnlyList<PriorityOption> BuildPriorityOptions(IEnumerable<TaskPriorityDefinition> definitions, int selectedPriority)
    {
        var options = new List<PriorityOption> { new("None", 0) };
        options.AddRange(definitions
            .OrderByDescending(definition => definition.Value)
            .Select(definition => new PriorityOption($"{definition.Name} ({definition.Value})", definition.Value)));

        if (selectedPriority > 0 && options.All(option => option.Value != selectedPriority))
            options.Add(new PriorityOption($"P{selectedPriority}", selectedPriority));

        return options.OrderByDescending(option => option.Value).ToList();
    }

    private static IReadOnlyList<MoscowOption> BuildMoscowOptions() =>
    [
        new MoscowOption("Must", MoscowPriority.Must),
        new MoscowOption("Should", MoscowPriority.Should),
        new MoscowOption("Could", MoscowPriority.Could),
        new MoscowOption("Won't", MoscowPriority.Wont)
    ];

    private static IReadOnlyList<DurationUnitOption> BuildDurationUnits() =>
    [
        new DurationUnitOption("Hours", DurationUnit.Hours),
        new DurationUnitOption("Days", DurationUnit.Days)
    ];

    private static TextBox BuildReadOnlyTextBox(string? text)
    {
        var textBox = DialogLayout.TextBox(text);
        textBox.IsReadOnly = true;
        return textBox;
    }

    private static void CenterFieldContent(params Control[] controls)
    {
        foreach (var control in controls)
            control.VerticalContentAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Enabled only when an existing task has stored calculation details; the log dialog is owned
    /// by this window.
    /// </summary>
    private Button BuildStartDateCalculationLogButton(ProjectTask? task)
    {
        var button = new Button
        {
            Content = "View Log",
            IsEnabled = task != null && !string.IsNullOrWhiteSpace(task.StartDateCalculationDetails)
        };
        DialogLayout.ApplyButtonStyle(button);
        button.Click += (_, _) =>
        {
            if (task == null)
                return;
            new TaskStartDateCalculationDialog(task) { Owner = this }.ShowDialog();
        };
        return button;
    }

    private static TaskScheduleRange? ResolveInitialCalculatedRange(ProjectTask? task) =>
        task == null || task.TaskType != ProjectTaskType.Standard
            ? null
            : TaskScheduleCalculator.ResolveRange(task);

    /// <summary>
    /// Uses a day, abbreviated month and four-digit year in the current culture; null gives an
    /// empty string.
    /// </summary>
    private static string FormatDate(DateOnly? date) =>
        date?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Left alignment lets the explicit Width set in UpdateTaskTypeVisibility decide the form size
    /// instead of stretching to the window.
    /// </summary>
    private static Grid CreateTaskLayoutGrid()
    {
        var grid = new Grid
        {
            Margin = new Thickness(FieldRightMargin),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private static RichTextBox BuildNoteEditor(string? serializedDocument, string? fallbackText)
    {
        var editor = new RichTextBox
        {
            Document = TaskNoteRichTextService.CreateDocument(serializedDocument, fallbackText),
            MinHeight = 360,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DialogLayout.ApplyStyle(editor);
        return editor;
    }

    /// <summary>
    /// Lists system fonts by name and preselects the editor's current font, or the first font when
    /// none matches. The preselection happens before the handler is attached, so it does not
    /// restyle the document.
    /// </summary>
    private static ComboBox BuildFontFamilyComboBox(RichTextBox editor)
    {
        var fonts = Fonts.SystemFontFamilies
            .OrderBy(family => family.Source, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var combo = DialogLayout.ComboBox(fonts, displayMemberPath: nameof(FontFamily.Source));
        combo.Width = 220;
        combo.SelectedItem = fonts.FirstOrDefault(family => string.Equals(family.Source, editor.FontFamily.Source, StringComparison.CurrentCultureIgnoreCase))
            ?? fonts.FirstOrDefault();
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is FontFamily family)
            {
                // Applies to the current selection only, then returns focus so typing continues in
                // the editor.
                editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, family);
                editor.Focus();
            }
        };
        return combo;
    }

    private static ComboBox BuildFontSizeComboBox(RichTextBox editor)
    {
        // The first literal is a double, so the whole array is double and matches the editor's
        // double FontSize.
        var sizes = new[] { 8d, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36 };
        var combo = new ComboBox
        {
            ItemsSource = sizes.ToList(),
            IsEditable = false
        };
        DialogLayout.ApplyStyle(combo);
        combo.Width = 84;
        // Matches within 0.1 of the editor's size. With no match, FirstOrDefault yields 0, which
        // is not an item, so nothing is selected.
        combo.SelectedItem = sizes.FirstOrDefault(size => Math.Abs(size - editor.FontSize) < 0.1d);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is double size)
            {
                editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                editor.Focus();
            }
        };
        return combo;
    }

    /// <summary>
    /// The toolbar is docked on top and the editor fills the remaining space, growing with the
    /// star-height note row.
    /// </summary>
    private static FrameworkElement BuildNotePanel(RichTextBox editor, ComboBox fontFamily, ComboBox fontSize)
    {
        var toolbar = new ToolBar
        {
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var buttons = new Control[]
        {
            CreateCommandButton("B", EditingCommands.ToggleBold, editor, FontWeights.Bold, FontStyles.Normal),
            CreateCommandButton("I", EditingCommands.ToggleItalic, editor, FontWeights.Normal, FontStyles.Italic),
            CreateCommandButton("U", EditingCommands.ToggleUnderline, editor, FontWeights.Normal, FontStyles.Normal),
            new Separator(),
            fontFamily,
            fontSize,
            new Separator(),
            CreateCommandButton("Bullets", EditingCommands.ToggleBullets, editor, FontWeights.Normal, FontStyles.Normal),
            CreateCommandButton("Numbering", EditingCommands.ToggleNumbering, editor, FontWeights.Normal, FontStyles.Normal),
            new Separator(),
            CreateActionButton("Insert Date", () =>
            {
                // The service inserts the line and returns where the caret should go afterwards.
                editor.CaretPosition = TaskNoteRichTextService.InsertDateLine(editor.Document, editor.CaretPosition);
                editor.Focus();
            })
        };

        foreach (var button in buttons)
            toolbar.Items.Add(button);

        var panel = new DockPanel();
        panel.Children.Add(toolbar);
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.LastChildFill = true;
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// Appends one row per section and records its visible height, so a row collapsed to zero can
    /// be restored later. Auto is the height unless one is given, as with the note row's star
    /// height.
    /// </summary>
    private static LayoutSection AddSection(Grid grid, FrameworkElement container, GridLength? visibleHeight = null)
    {
        var rowIndex = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = visibleHeight ?? GridLength.Auto });
        Grid.SetRow(container, rowIndex);
        Grid.SetColumn(container, 0);
        grid.Children.Add(container);
        return new LayoutSection(container, rowIndex, visibleHeight ?? GridLength.Auto);
    }

    /// <summary>
    /// A WrapPanel lets fields flow to a new line if the grid is narrower than their total width.
    /// </summary>
    private static WrapPanel BuildFieldRow(params FrameworkElement[] fields)
    {
        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        foreach (var field in fields)
            panel.Children.Add(field);
        return panel;
    }

    private static FrameworkElement BuildField(string label, FrameworkElement control, double? width = null, bool includeTrailingMargin = true) =>
        BuildField(new TextBlock { Text = label }, control, width, includeTrailingMargin);

    /// <summary>
    /// Puts the label above a stretched control. The trailing margin equals FieldRightMargin,
    /// matching CalculateFieldWidth. The label brush comes from the application resource when
    /// available, otherwise black.
    /// </summary>
    private static FrameworkElement BuildField(TextBlock label, FrameworkElement control, double? width = null, bool includeTrailingMargin = true)
    {
        var container = new Grid
        {
            Margin = new Thickness(0, 0, includeTrailingMargin ? FieldRightMargin : 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (width != null)
            container.Width = width.Value;

        control.HorizontalAlignment = HorizontalAlignment.Stretch;

        label.Margin = new Thickness(0, 0, 0, 4);
        label.Foreground = Application.Current?.TryFindResource("HeaderForegroundBrush") as Brush ?? Brushes.Black;
        Grid.SetRow(label, 0);
        container.Children.Add(label);

        Grid.SetRow(control, 1);
        container.Children.Add(control);
        return container;
    }

    /// <summary>
    /// CommandTarget points the editing command at the editor, so the toolbar button acts on it
    /// even while focus is on the button.
    /// </summary>
    private static Button CreateCommandButton(string label, RoutedUICommand command, IInputElement commandTarget, FontWeight fontWeight, FontStyle fontStyle)
    {
        var button = new Button
        {
            Content = label,
            Command = command,
            CommandTarget = commandTarget,
            FontWeight = fontWeight,
            FontStyle = fontStyle,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 4, 10, 4),
            MinWidth = 40
        };
        DialogLayout.ApplyButtonStyle(button);
        return button;
    }

    private static Button CreateActionButton(string label, Action action)
    {
        var button = new Button
        {
            Content = label,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 4, 10, 4),
            MinWidth = 40
        };
        DialogLayout.ApplyButtonStyle(button);
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdateTaskTypeVisibility()
    {
        var selectedType = (_taskType.SelectedItem as TaskTypeOption)?.Value ?? ProjectTaskType.Standard;
        var isNote = selectedType == ProjectTaskType.Note;
        _nameLabel.Text = isNote ? "Subject" : "Task Name";
        var standardVisibility = isNote ? Visibility.Collapsed : Visibility.Visible;
        var noteVisibility = isNote ? Visibility.Visible : Visibility.Collapsed;

        // The width switches to the precomputed standard or note form width.
        _layoutGrid.Width = isNote ? _noteFormWidth : _standardFormWidth;

        foreach (var section in _standardTaskSections)
        {
            section.Container.Visibility = standardVisibility;
            // Heights are forced to zero as well as collapsing the container, so the star-height
            // note row cannot keep taking space when hidden.
            _layoutGrid.RowDefinitions[section.RowIndex].Height = isNote ? new GridLength(0) : section.VisibleHeight;
        }

        foreach (var section in _noteSections)
        {
            section.Container.Visibility = noteVisibility;
            _layoutGrid.RowDefinitions[section.RowIndex].Height = isNote ? section.VisibleHeight : new GridLength(0);
        }
    }

    /// <summary>
    /// The first option is always "(Unassigned)", which the selection fallbacks rely on; the rest
    /// come from the candidate service in its own order.
    /// </summary>
    private static List<AssigneeOption> BuildAssigneeOptions(Project? project, Contact? currentUserContact)
    {
        var options = new List<AssigneeOption> { new AssigneeOption("(Unassigned)", null) };
        options.AddRange(TaskAssigneeCandidateService.Build(project, currentUserContact).Select(contact => new AssigneeOption(contact.DisplayName, contact)));
        return options;
    }

    /// <summary>
    /// Extended selection allows several predecessors to be removed at once. Binding to the
    /// observable collection makes each rebuild show immediately.
    /// </summary>
    private static ListBox BuildSelectedPredecessorList(ObservableCollection<TaskDependencyOption> selectedPredecessors)
    {
        var list = new ListBox
        {
            ItemsSource = selectedPredecessors,
            DisplayMemberPath = nameof(TaskDependencyOption.Name),
            SelectionMode = System.Windows.Controls.SelectionMode.Extended,
            Height = 78,
            MinHeight = 78
        };
        DialogLayout.ApplyStyle(list);
        return list;
    }

    /// <summary>
    /// The candidate combo takes the star column and stretches, while the two buttons keep their
    /// own widths. The list of chosen predecessors sits below.
    /// </summary>
    private FrameworkElement BuildPredecessorPanel()
    {
        var actionRow = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4)
        };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(_availablePredecessors, 0);
        actionRow.Children.Add(_availablePredecessors);

        _addPredecessorButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_addPredecessorButton, 1);
        actionRow.Children.Add(_addPredecessorButton);

        _removePredecessorButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_removePredecessorButton, 2);
        actionRow.Children.Add(_removePredecessorButton);

        var helpText = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Application.Current?.TryFindResource("MutedForegroundBrush") as Brush ?? Brushes.Gray,
            Text = "Only selected predecessors are shown below."
        };

        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(actionRow, 0);
        panel.Children.Add(actionRow);

        Grid.SetRow(_selectedPredecessors, 1);
        panel.Children.Add(_selectedPredecessors);

        Grid.SetRow(helpText, 2);
        panel.Children.Add(helpText);
        return panel;
    }

    private void AddPredecessorButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_availablePredecessors.SelectedItem is not TaskDependencyOption option)
            return;

        var parentTask = (_parentTask.SelectedItem as ParentTaskOption)?.Task;
        // The check uses the parent currently chosen in the dialog, not the saved one, so an
        // unsaved parent change is taken into account.
        if (TaskScheduleCalculator.WouldCreateCircularPredecessor(_editingTask, parentTask, option.Task))
        {
            MessageBox.Show(this, "This predecessor would create a circular task reference, so it cannot be added.", "Circular Task Reference", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rebuilding with the new id moves the option from the add combo into the selected list.
        RefreshPredecessorOptions(_editingTask, _selectedPredecessorOptions.Select(existing => existing.Task.Id).Append(option.Task.Id));
    }

    private void RemovePredecessorButton_OnClick(object sender, RoutedEventArgs e)
    {
        var removedIds = _selectedPredecessors.SelectedItems.OfType<TaskDependencyOption>().Select(option => option.Task.Id).ToHashSet();
        if (removedIds.Count == 0)
            return;

        // Rebuilding without the removed ids returns those tasks to the add combo.
        RefreshPredecessorOptions(_editingTask, _selectedPredecessorOptions.Select(option => option.Task.Id).Where(id => !removedIds.Contains(id)));
    }

    private void UpdatePredecessorActionButtons()
    {
        _addPredecessorButton.IsEnabled = _availablePredecessors.SelectedItem is TaskDependencyOption;
        _removePredecessorButton.IsEnabled = _selectedPredecessors.SelectedItems.Count > 0;
    }

    private static double CalculateFormWidth(params double[] rowWidths) => rowWidths.Max();

    private static double CalculateRowWidth(params double[] fieldWidths) => fieldWidths.Sum();

    /// <summary>
    /// Adds the 16-unit right margin when requested; for example, 280 becomes 296.
    /// </summary>
    private static double CalculateFieldWidth(double fieldWidth, bool includeTrailingMargin = true)
    {
        return fieldWidth + (includeTrailingMargin ? FieldRightMargin : 0);
    }

    private FrameworkElement BuildGanttBarColorPanel()
    {
        var chooseButton = new Button
        {
            Content = "Pick",
            MinWidth = 72
        };
        DialogLayout.ApplyButtonStyle(chooseButton);
        // The current text is passed as the starting colour; the text changes only when the picker
        // is accepted.
        chooseButton.Click += (_, _) =>
        {
            var dialog = new ColorPickerDialog(_ganttBarColor.Text)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
                _ganttBarColor.Text = dialog.SelectedColor;
        };

        var clearButton = new Button
        {
            Content = "Clear",
            MinWidth = 72
        };
        DialogLayout.ApplyButtonStyle(clearButton);
        clearButton.Click += (_, _) => _ganttBarColor.Text = string.Empty;

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        buttonRow.Children.Add(_ganttBarColor);
        buttonRow.Children.Add(chooseButton);
        buttonRow.Children.Add(clearButton);

        return buttonRow;
    }

    private static FrameworkElement BuildDatePickerPanel(DatePicker picker)
    {
        picker.Width = ScheduleDatePickerWidth;

        var clearButton = new Button
        {
            Content = "Clear",
            MinWidth = ScheduleClearButtonWidth,
            Width = ScheduleClearButtonWidth,
            Margin = new Thickness(8, 0, 0, 0)
        };
        DialogLayout.ApplyButtonStyle(clearButton);
        // Clearing sets SelectedDate to null, which leaves the date unset for the save.
        clearButton.Click += (_, _) => picker.SelectedDate = null;

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
        buttonRow.Children.Add(picker);
        buttonRow.Children.Add(clearButton);
        return buttonRow;
    }

    /// <summary>
    /// Walks up the candidate's parent chain looking for currentTask. For example, with A over B
    /// over C, C is a descendant of A. A null current task, as for a new task, has no descendants.
    /// </summary>
    private static bool IsDescendantOf(ProjectTask candidate, ProjectTask? currentTask)
    {
        if (currentTask == null)
            return false;

        for (var ancestor = candidate.ParentTask; ancestor != null; ancestor = ancestor.ParentTask)
        {
            if (ancestor == currentTask)
                return true;
        }

        return false;
    }

    /// <summary>
    /// These records pair display text with the model value; a null value marks a "none" entry.
    /// </summary>
    private sealed record TaskTypeOption(string Name, ProjectTaskType Value);
    private sealed record ParentTaskOption(string Name, ProjectTask? Task);
    private sealed record TaskDependencyOption(string Name, ProjectTask Task);
    private sealed record BudgetCategoryOption(string Name, BudgetCategory? BudgetCategory);
    private sealed record BudgetItemOption(string Name, BudgetItem? BudgetItem);
    private sealed record PriorityOption(string Label, int Value);
    private sealed record AssigneeOption(string Name, Contact? Contact);
    private sealed record MoscowOption(string Name, MoscowPriority Value);
    private sealed record DurationUnitOption(string Name, DurationUnit Value);
    /// <summary>
    /// RowIndex and VisibleHeight let UpdateTaskTypeVisibility collapse a grid row and later
    /// restore its original height.
    /// </summary>
    private sealed record LayoutSection(FrameworkElement Container, int RowIndex, GridLength VisibleHeight);
}
