/*
 * Lists the open standard tasks from every project for one chosen team member, with optional
 * unassigned tasks, per-column text filters, and click-to-edit. A DataContext change or the
 * Refresh button rebuilds the team-member options and then the rows. Changing the selected member
 * or the unallocated toggle rebuilds only the rows. Rows always holds every match; column filters
 * are applied afterwards on the default collection view, and _totalOpenTaskCount keeps the
 * unfiltered count for the summary. Confirming an edited task may move its subtree to another
 * project, then refreshes the main trees and this list and saves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ProjectManager.Dialogs;
using ProjectManager.Services;
using ProjectManager.ViewModels;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Views;

public partial class ToDoView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Maps a column key, taken from the filter box's Tag, to its trimmed filter text. Only
    /// non-blank filters are stored, so an empty dictionary means no filtering.
    /// </summary>
    private readonly Dictionary<string, string> _columnFilters = [];
    private bool _includeUnallocatedTasks;
    private TeamMemberOption? _selectedTeamMember;
    private string _summaryText = "Select a team member to view open tasks.";
    /// <summary>
    /// Row count before column filters; RefreshRows sets it and UpdateSummaryText uses it to report
    /// "x of y".
    /// </summary>
    private int _totalOpenTaskCount;

    public ToDoView()
    {
        InitializeComponent();
        // The indicator is ascending on FinishDateSort, which is the first key RefreshRows sorts
        // by.
        SortHeaderIndicator.Attach(TaskGrid, nameof(ToDoTaskRow.FinishDateSort), System.ComponentModel.ListSortDirection.Ascending);
        // The member options and the rows are both derived from the view model, so every
        // DataContext change rebuilds both.
        DataContextChanged += ToDoView_OnDataContextChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IncludeUnallocatedTasks
    {
        get => _includeUnallocatedTasks;
        set
        {
            if (_includeUnallocatedTasks == value)
            {
                return;
            }

            _includeUnallocatedTasks = value;
            OnPropertyChanged();
            // Rebuilds the rows at once; the team-member options do not depend on this flag.
            RefreshRows();
        }
    }

    public TeamMemberOption? SelectedTeamMember
    {
        get => _selectedTeamMember;
        set
        {
            // The check is by reference because options are recreated on every refresh. The
            // reselection at the end of RefreshTeamMemberOptions writes the field directly, so
            // that path skips RefreshRows here.
            if (ReferenceEquals(_selectedTeamMember, value))
            {
                return;
            }

            _selectedTeamMember = value;
            OnPropertyChanged();
            RefreshRows();
        }
    }

    public ObservableCollection<TeamMemberOption> TeamMemberOptions { get; } = [];

    public ObservableCollection<ToDoTaskRow> Rows { get; } = [];

    public string SummaryText
    {
        get => _summaryText;
        private set
        {
            if (string.Equals(_summaryText, value, StringComparison.Ordinal))
            {
                return;
            }

            _summaryText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Options come first so SelectedTeamMember is settled before RefreshRows reads it.
    /// </summary>
    public void RefreshToDoList()
    {
        RefreshTeamMemberOptions();
        RefreshRows();
    }

    private void ToDoView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        RefreshToDoList();
    }

    private void Refresh_OnClick(object sender, RoutedEventArgs e)
    {
        RefreshToDoList();
    }

    private void TaskColumnFilter_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // The Tag carries the column key that GetColumnText understands; a box without a string
        // Tag is ignored.
        if (sender is not TextBox textBox || textBox.Tag is not string column)
        {
            return;
        }

        // An emptied or whitespace-only box removes its filter. Only the view filter is re-run;
        // Rows is not rebuilt.
        if (string.IsNullOrWhiteSpace(textBox.Text))
        {
            _columnFilters.Remove(column);
        }
        else
        {
            _columnFilters[column] = textBox.Text.Trim();
        }

        RefreshRowsFilter();
    }

    private void TaskGrid_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its DataGridRow; clicks that land outside a row
        // return without handling the event.
        if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item is not ToDoTaskRow row)
        {
            return;
        }

        TaskGrid.SelectedItem = null;

        // The event is marked handled only when the dialog was confirmed and its changes were
        // applied.
        e.Handled = OpenTask(row.Task);
    }

    private bool OpenTask(ProjectManager.Models.ProjectTask task)
    {
        if (DataContext is not ProjectManager.ViewModels.MainViewModel viewModel)
        {
            return false;
        }

        // Captured before the dialog because the dialog may reassign task.Project; comparing the
        // two afterwards detects a move.
        var originalProject = task.Project;
        var dialog = new ProjectTaskDialog(
            viewModel.Projects,
            viewModel.CurrentUserContact,
            viewModel.GetTaskPriorityDefinitions(),
            task,
            null,
            viewModel.Parameters)
        {
            Owner = Window.GetWindow(this)
        };

        // If the dialog is cancelled or the task ends up with no project, nothing is applied and
        // false is returned.
        if (!dialog.ShowDialog().GetValueOrDefault() || task.Project is null)
        {
            return false;
        }

        if (!ReferenceEquals(originalProject, task.Project))
        {
            // Child tasks are found through ParentTask in the original project and move along with
            // the edited task.
            MoveTaskSubtreeToProject(task, originalProject!, task.Project);
        }

        // Both projects are marked dirty; when nothing moved, these two calls name the same
        // project.
        viewModel.MarkProjectDirty(originalProject);
        viewModel.MarkProjectDirty(task.Project);
        viewModel.SelectedProject = task.Project;
        viewModel.RefreshProjectTree(false, null);
        viewModel.RefreshTaskTree(null);
        RefreshToDoList();
        PersistData(viewModel);
        return true;
    }

    private void RefreshTeamMemberOptions()
    {
        if (DataContext is not ProjectManager.ViewModels.MainViewModel viewModel)
        {
            TeamMemberOptions.Clear();
            SelectedTeamMember = null;
            return;
        }

        // The previous choice is kept by contact Id, because the option objects below are
        // recreated.
        var previousContactId = SelectedTeamMember?.Contact.Id;
        var currentUserContactId = viewModel.CurrentUserContact?.Id;
        // Builds one option per distinct contact Id across all projects; team members without a
        // contact are skipped. For a contact on several projects, the first occurrence supplies
        // the display name.
        var options = viewModel.Projects
            .SelectMany(project => project.TeamMembers
                .Where(teamMember => teamMember.Contact is not null)
                .Select(teamMember => new ProjectTeamMemberSource(project, teamMember)))
            .GroupBy(source => source.TeamMember.Contact!.Id)
            .Select(group =>
            {
                var contact = group.First().TeamMember.Contact!;
                return new TeamMemberOption(contact, contact.DisplayName);
            })
            .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        TeamMemberOptions.Clear();
        foreach (var option in options)
        {
            TeamMemberOptions.Add(option);
        }

        // Fallback order is the previous contact, then the current user's contact, then the first
        // option by name. It is null only when there are no options.
        var selected = previousContactId.HasValue
            ? TeamMemberOptions.FirstOrDefault(option => option.Contact.Id == previousContactId.Value)
            : null;

        selected ??= currentUserContactId.HasValue
            ? TeamMemberOptions.FirstOrDefault(option => option.Contact.Id == currentUserContactId.Value)
            : null;

        selected ??= TeamMemberOptions.FirstOrDefault();

        // Raises the change without calling RefreshRows; RefreshToDoList rebuilds the rows right
        // after this method.
        if (!ReferenceEquals(SelectedTeamMember, selected))
        {
            _selectedTeamMember = selected;
            OnPropertyChanged(nameof(SelectedTeamMember));
        }
    }

    private void RefreshRows()
    {
        // Cleared first so every early return leaves an empty list.
        Rows.Clear();

        if (DataContext is not ProjectManager.ViewModels.MainViewModel viewModel)
        {
            SummaryText = "Select a team member to view open tasks.";
            return;
        }

        var selectedTeamMember = SelectedTeamMember;
        if (selectedTeamMember is null)
        {
            SummaryText = TeamMemberOptions.Count == 0
                ? "No project team members found."
                : "Select a team member to view open tasks.";
            return;
        }

        var contactId = selectedTeamMember.Contact.Id;
        // Keeps uncompleted Standard tasks assigned to the chosen contact, plus unassigned ones
        // when IncludeUnallocatedTasks is on. Rows are ordered by finish, then start, then project
        // name and task name, ignoring case.
        var rows = viewModel.Projects
            .SelectMany(project => project.Tasks
                .Where(task => task.TaskType == ProjectManager.Models.ProjectTaskType.Standard &&
                               !task.IsCompleted &&
                               ((task.AssignedTo?.Id == contactId) || (IncludeUnallocatedTasks && task.AssignedTo is null)))
                .Select(task => BuildRow(viewModel, project, task)))
            .OrderBy(row => row.FinishDateSort)
            .ThenBy(row => row.StartDateSort)
            .ThenBy(row => row.ProjectName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.TaskName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        foreach (var row in rows)
        {
            Rows.Add(row);
        }

        // Stored before column filters are applied, so it always counts every open task found.
        _totalOpenTaskCount = rows.Count;
        RefreshRowsFilter();
    }

    private void RefreshRowsFilter()
    {
        // Filtering goes through the default collection view rather than removing items, so Rows
        // still holds every match.
        var view = CollectionViewSource.GetDefaultView(Rows);
        if (_columnFilters.Count == 0)
        {
            view.Filter = null;
        }
        else
        {
            // A row stays visible only if it matches every active filter.
            view.Filter = item =>
                item is ToDoTaskRow row &&
                RowMatchesColumnFilters(row);
        }

        view.Refresh();
        UpdateSummaryText(view);
    }

    /// <summary>
    /// Does a case-insensitive substring test per column, so the filter "prog" on Status matches
    /// "In Progress". An unrecognised key yields empty text, so any filter on it hides every row.
    /// </summary>
    private bool RowMatchesColumnFilters(ToDoTaskRow row)
    {
        foreach (var filter in _columnFilters)
        {
            var value = GetColumnText(row, filter.Key);
            if (!value.Contains(filter.Value, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static string GetColumnText(ToDoTaskRow row, string column)
    {
        return column switch
        {
            nameof(ToDoTaskRow.ProjectName) => row.ProjectName,
            nameof(ToDoTaskRow.TaskName) => row.TaskName,
            nameof(ToDoTaskRow.Status) => row.Status,
            nameof(ToDoTaskRow.StartDate) => row.StartDate,
            nameof(ToDoTaskRow.FinishDate) => row.FinishDate,
            nameof(ToDoTaskRow.AnticipatedStartDate) => row.AnticipatedStartDate,
            nameof(ToDoTaskRow.AnticipatedEndDate) => row.AnticipatedEndDate,
            nameof(ToDoTaskRow.Priority) => row.Priority,
            nameof(ToDoTaskRow.Moscow) => row.Moscow,
            nameof(ToDoTaskRow.Role) => row.Role,
            nameof(ToDoTaskRow.Description) => row.Description,
            _ => string.Empty
        };
    }

    private void UpdateSummaryText(ICollectionView view)
    {
        // Enumerating the view counts only the items that pass the current filter.
        var visibleCount = view.Cast<object>().Count();
        if (_columnFilters.Count > 0)
        {
            // With 3 of 10 rows visible this reads "3 of 10 open tasks". When the filters hide
            // nothing, the plain count is shown.
            SummaryText = visibleCount == _totalOpenTaskCount
                ? FormatOpenTaskCount(_totalOpenTaskCount)
                : $"{visibleCount.ToString(System.Globalization.CultureInfo.CurrentCulture)} of {_totalOpenTaskCount.ToString(System.Globalization.CultureInfo.CurrentCulture)} open tasks";
            return;
        }

        SummaryText = FormatOpenTaskCount(_totalOpenTaskCount);
    }

    private static string FormatOpenTaskCount(int count)
    {
        // The singular form is used only for exactly one, so zero reads "0 open tasks".
        return count == 1
            ? "1 open task"
            : $"{count.ToString(System.Globalization.CultureInfo.CurrentCulture)} open tasks";
    }

    private static ToDoTaskRow BuildRow(
        ProjectManager.ViewModels.MainViewModel viewModel,
        ProjectManager.Models.Project project,
        ProjectManager.Models.ProjectTask task)
    {
        var assignedContactId = task.AssignedTo?.Id;
        // Joins the assignee's distinct, non-blank role titles on this project, sorted and
        // comma-separated. An unassigned task has no Id, so no member matches and the role is
        // empty.
        var role = string.Join(", ",
            project.TeamMembers
                .Where(teamMember => assignedContactId.HasValue && teamMember.Contact?.Id == assignedContactId.Value)
                .Select(teamMember => teamMember.RoleTitle.Trim())
                .Where(roleTitle => !string.IsNullOrWhiteSpace(roleTitle))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(roleTitle => roleTitle, StringComparer.CurrentCultureIgnoreCase));

        return new ToDoTaskRow(
            task,
            project.Name,
            task.Name,
            task.Status?.Name ?? "Open",
            FormatDate(task.StartDate),
            FormatDate(task.FinishDate),
            FormatDate(task.AnticipatedStartDate),
            FormatDate(task.AnticipatedEndDate),
            viewModel.GetTaskPriorityLabel(task.Priority),
            viewModel.GetTaskPriorityColor(task.Priority),
            task.IsCompleted ? ProjectManager.Models.TaskPriorityColor.Normalize(viewModel.Parameters.CompletedTaskColor) : string.Empty,
            task.Priority,
            task.Moscow.ToString(),
            role,
            task.Description ?? string.Empty,
            task.StartDate,
            task.FinishDate,
            task.AnticipatedStartDate,
            task.AnticipatedEndDate);
    }

    private static string FormatDate(DateOnly? date)
    {
        // Formats as two-digit day, abbreviated month name and four-digit year in the current
        // culture; null gives an empty string.
        return date?.ToString("dd MMM yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private static void MoveTaskSubtreeToProject(
        ProjectManager.Models.ProjectTask task,
        ProjectManager.Models.Project originalProject,
        ProjectManager.Models.Project targetProject)
    {
        // The subtree is materialised before any removal because EnumerateTaskSubtree lazily reads
        // originalProject.Tasks while walking.
        var tasksToMove = EnumerateTaskSubtree(task, originalProject).ToList();
        foreach (var taskToMove in tasksToMove)
        {
            originalProject.Tasks.Remove(taskToMove);
        }

        foreach (var taskToMove in tasksToMove)
        {
            taskToMove.Project = targetProject;
            // Each moved task drops its budget links that the target project does not own.
            ClearInvalidBudgetReferences(taskToMove, targetProject);
            // Only predecessors in the target project or moving with the subtree are kept, so links
            // back to tasks left in the original project are dropped.
            taskToMove.Predecessors.RemoveAll(predecessor => !ReferenceEquals(predecessor.Project, targetProject) && !tasksToMove.Contains(predecessor));

            // Guards against adding a task that the target list already contains.
            if (!targetProject.Tasks.Contains(taskToMove))
            {
                targetProject.Tasks.Add(taskToMove);
            }
        }
    }

    private static IEnumerable<ProjectManager.Models.ProjectTask> EnumerateTaskSubtree(
        ProjectManager.Models.ProjectTask rootTask,
        ProjectManager.Models.Project project)
    {
        // Yields a depth-first pre-order walk: the root, then each child's subtree in task-list
        // order. Each level's children are snapshotted with ToList before recursing.
        yield return rootTask;

        foreach (var child in project.Tasks
                     .Where(task => ReferenceEquals(task.ParentTask, rootTask))
                     .ToList())
        {
            foreach (var descendant in EnumerateTaskSubtree(child, project))
            {
                yield return descendant;
            }
        }
    }

    private static void ClearInvalidBudgetReferences(
        ProjectManager.Models.ProjectTask task,
        ProjectManager.Models.Project targetProject)
    {
        // A budget item is kept only if the target project's BudgetItems contains it.
        if (task.BudgetItem is not null && !targetProject.BudgetItems.Contains(task.BudgetItem))
        {
            task.BudgetItem = null;
        }

        if (task.BudgetCategory is not null && !targetProject.BudgetCategories.Contains(task.BudgetCategory))
        {
            // The category is replaced by the category of the possibly cleared budget item, so it
            // becomes null when there is no item.
            task.BudgetCategory = task.BudgetItem?.Category;
        }
    }

    private void PersistData(ProjectManager.ViewModels.MainViewModel viewModel)
    {
        try
        {
            // A save failure is logged and shown instead of thrown, so the edit stays applied in
            // memory.
            viewModel.SaveNonProjectData();
        }
        catch (Exception saveException)
        {
            ErrorLogService.Log(saveException, "Failed to save data", null);
            MessageBox.Show(
                Window.GetWindow(this),
                saveException.Message,
                "Failed to save data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Pairs each team member with its project so the options query can group members by contact
    /// Id.
    /// </summary>
    private sealed record ProjectTeamMemberSource(
        ProjectManager.Models.Project Project,
        ProjectManager.Models.ProjectTeamMember TeamMember);
}
