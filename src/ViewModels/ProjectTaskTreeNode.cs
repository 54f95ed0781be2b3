/*
 * Wraps a project task as a node in a hierarchical view, formatting its fields into display
 * columns and holding bindable selection, expansion and note-visibility state. Children become
 * attached to this node at construction. A filtered VisibleChildren list is rebuilt from them
 * whenever note visibility changes. Most columns apply only to standard tasks and are empty for
 * notes, while note rows show plain text taken from their note content. Priority, completion and
 * overrun colours are normalised once in the constructor and exposed only when their condition
 * holds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ProjectManager.Infrastructure;
using ProjectManager.Models;
using ProjectManager.Services;
using System.Windows;

namespace ProjectManager.ViewModels;

/// <summary>
/// Represents a project task in the tree. Notes remain available through
/// <see cref="DirectNoteCount"/> and the note toggle; they are hidden unless
/// all children are shown or the notes are toggled visible.
/// </summary>
public sealed class ProjectTaskTreeNode : ObservableObject
{
    private bool _isSelected;
    private bool _isMultiSelected;
    private bool _isExpanded = true;
    private bool _areNotesVisible;
    private readonly string _priorityLabel;
    private readonly string _priorityColor;
    private readonly bool _showAllChildren;
    private readonly string _completedColor;
    private readonly string _overScheduleColor;

    public ProjectTaskTreeNode(
        ProjectTask task,
        IEnumerable<ProjectTaskTreeNode> children,
        string priorityLabel,
        string priorityColor = "",
        bool showAllChildren = false,
        string completedColor = "#D3D3D3",
        string overScheduleColor = "#DC2626")
    {
        Task = task;
        _priorityLabel = priorityLabel;
        // The colours are normalised once and stored; the getters below only decide whether to
        // expose the stored value.
        _priorityColor = TaskPriorityColor.Normalize(priorityColor);
        _showAllChildren = showAllChildren;
        _completedColor = TaskPriorityColor.Normalize(completedColor);
        _overScheduleColor = TaskPriorityColor.Normalize(overScheduleColor);
        Children = new ObservableCollection<ProjectTaskTreeNode>(children);
        foreach (var child in Children)
        {
            child.Parent = this;
        }

        // VisibleChildren must exist before the refresh clears and refills it. AreNotesVisible is
        // still false at that point, so only showAllChildren decides whether notes start out
        // visible.
        VisibleChildren = new ObservableCollection<ProjectTaskTreeNode>();
        RefreshVisibleChildren();
    }

    public ProjectTask Task { get; }

    public ObservableCollection<ProjectTaskTreeNode> Children { get; }

    public ObservableCollection<ProjectTaskTreeNode> VisibleChildren { get; }

    public ProjectTaskTreeNode? Parent { get; private set; }

    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    public Thickness NodeIndentMargin => new((double)Depth * 16, 0, 0, 0);

    public string Title => Task.Name;

    public string ParentTask => Task.ParentTask?.Name ?? string.Empty;

    /// <summary>
    /// Note rows take plain text from the note content, with Description passed as a second
    /// argument; other task types show Description, or empty when it is null.
    /// </summary>
    public string Description => Task.TaskType == ProjectTaskType.Note
        ? TaskNoteRichTextService.ExtractPlainText(Task.NoteContent, Task.Description)
        : Task.Description ?? string.Empty;

    public string Status => Task.TaskType == ProjectTaskType.Note
        ? "Note"
        : Task.IsCompleted ? "Completed" : "Open";

    public string CompletedDate => Task.TaskType == ProjectTaskType.Standard
        && Task.CompletedDate is { } completedDate
        ? completedDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    public string StartDate => Task.TaskType == ProjectTaskType.Standard
        && Task.StartDate is { } startDate
        ? startDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    /// <summary>
    /// Duration and its unit appear together and only for a positive duration; for example, 1.256
    /// days shows 1.26 and Days, while 0 leaves both cells blank.
    /// </summary>
    public string Duration => Task.TaskType == ProjectTaskType.Standard
        && Task.Duration > 0
        ? Task.Duration.ToString("0.##", CultureInfo.CurrentCulture)
        : string.Empty;

    public string DurationType => Task.TaskType == ProjectTaskType.Standard
        && Task.Duration > 0
        ? FormatDurationUnit(Task.DurationUnit)
        : string.Empty;

    public string Priority => Task.TaskType == ProjectTaskType.Standard ? _priorityLabel : string.Empty;

    public string PriorityColor => Task.TaskType == ProjectTaskType.Standard ? _priorityColor : string.Empty;

    public bool HasPriorityColor => !string.IsNullOrWhiteSpace(PriorityColor);

    public bool IsCompletedStandardTask => Task.TaskType == ProjectTaskType.Standard && Task.IsCompleted;

    public string CompletedColor => IsCompletedStandardTask ? _completedColor : string.Empty;

    public bool HasCompletedColor => !string.IsNullOrWhiteSpace(CompletedColor);

    public string Moscow => Task.TaskType == ProjectTaskType.Standard ? FormatMoscow(Task.Moscow) : string.Empty;

    public string FinishDate => Task.TaskType == ProjectTaskType.Standard && Task.FinishDate is { } finishDate
        ? finishDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    /// <summary>
    /// An open standard task is over schedule only when both dates exist and the anticipated end is
    /// strictly later than the finish. An anticipated end two days past the finish flags it, but
    /// equal dates do not.
    /// </summary>
    public bool IsFinishDateOverSchedule => Task.TaskType == ProjectTaskType.Standard
        && !Task.IsCompleted
        && Task.FinishDate.HasValue
        && Task.AnticipatedEndDate.HasValue
        && Task.AnticipatedEndDate.Value > Task.FinishDate.Value;

    public string OverScheduleColor => IsFinishDateOverSchedule ? _overScheduleColor : string.Empty;

    public bool HasOverScheduleColor => !string.IsNullOrWhiteSpace(OverScheduleColor);

    public string AnticipatedStartDate => Task.TaskType == ProjectTaskType.Standard
        && Task.AnticipatedStartDate is { } startDate
        ? startDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    public string AnticipatedEndDate => Task.TaskType == ProjectTaskType.Standard
        && Task.AnticipatedEndDate is { } endDate
        ? endDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)
        : string.Empty;

    /// <summary>
    /// FullName is preferred, falling back to Name only when FullName is null.
    /// </summary>
    public string AssignedTo => Task.TaskType == ProjectTaskType.Standard ? Task.AssignedTo?.FullName ?? Task.AssignedTo?.Name ?? string.Empty : string.Empty;

    /// <summary>
    /// A task without its own category takes the category of its budget item.
    /// </summary>
    public string BudgetCategory => Task.TaskType == ProjectTaskType.Standard
        ? Task.BudgetCategory?.Name ?? Task.BudgetItem?.Category?.Name ?? string.Empty
        : string.Empty;

    public string BudgetItem => Task.TaskType == ProjectTaskType.Standard
        ? Task.BudgetItem?.Description ?? string.Empty
        : string.Empty;

    public string Predecessors => Task.TaskType == ProjectTaskType.Standard
        ? string.Join(", ", Task.Predecessors.Select(predecessor => predecessor.Name).Where(name => !string.IsNullOrWhiteSpace(name)))
        : string.Empty;

    /// <summary>
    /// Counts only direct children of note type, not notes further down the tree.
    /// </summary>
    public int DirectNoteCount => Children.Count(child => child.Task.TaskType == ProjectTaskType.Note);

    public bool HasDirectNotes => DirectNoteCount > 0;

    public bool ShowNotesToggle => Task.TaskType == ProjectTaskType.Standard && HasDirectNotes;

    /// <summary>
    /// Pads the count to two digits, so 3 notes gives Notes:03 and 12 gives Notes:12.
    /// </summary>
    public string NotesSummary => $"Notes:{DirectNoteCount:00}";

    public bool AreNotesVisible
    {
        get => _areNotesVisible;
        set
        {
            // SetProperty returns false when the value is unchanged, so the list is rebuilt only
            // on a real change.
            if (!SetProperty(ref _areNotesVisible, value))
            {
                return;
            }

            RefreshVisibleChildren();
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set => SetProperty(ref _isMultiSelected, value);
    }

    public void ToggleNotesVisibility()
    {
        // A node with no direct notes ignores the toggle, leaving AreNotesVisible unchanged.
        if (!HasDirectNotes)
        {
            return;
        }

        AreNotesVisible = !AreNotesVisible;
        if (AreNotesVisible)
        {
            // Showing notes also expands the node so they appear at once; hiding them leaves
            // expansion unchanged.
            IsExpanded = true;
        }
    }

    private void RefreshVisibleChildren()
    {
        VisibleChildren.Clear();

        // When notes are shown they come before the other children, each group keeping its
        // original order; otherwise notes are left out entirely.
        var source = _showAllChildren || AreNotesVisible
            ? Children.Where(child => child.Task.TaskType == ProjectTaskType.Note)
                .Concat(Children.Where(child => child.Task.TaskType != ProjectTaskType.Note))
            : Children.Where(child => child.Task.TaskType != ProjectTaskType.Note);

        foreach (var child in source)
        {
            VisibleChildren.Add(child);
        }

        // Raised after every rebuild so bindings reread the note-count properties.
        OnPropertyChanged(nameof(DirectNoteCount));
        OnPropertyChanged(nameof(HasDirectNotes));
        OnPropertyChanged(nameof(ShowNotesToggle));
        OnPropertyChanged(nameof(NotesSummary));
    }

    private static string FormatDurationUnit(DurationUnit unit) => unit switch
    {
        DurationUnit.Hours => "Hours",
        DurationUnit.Days => "Days",
        _ => unit.ToString()
    };

    /// <summary>
    /// Won't needs an apostrophe that its enum name cannot carry; unlisted values fall back to the
    /// enum name.
    /// </summary>
    private static string FormatMoscow(MoscowPriority priority) => priority switch
    {
        MoscowPriority.Must => "Must",
        MoscowPriority.Should => "Should",
        MoscowPriority.Could => "Could",
        MoscowPriority.Wont => "Won't",
        _ => priority.ToString()
    };
}
