/*
 * Validates raw task-dialog input, then writes it into either the task being edited or a new task,
 * which the Task property exposes afterwards. Checks run in order and stop at the first failure.
 * Task is only replaced after every check passes. Note-type tasks have every planning field reset,
 * while other types take the supplied schedule, budget, assignment, completion and predecessor
 * values.
 */
using ProjectManager.Models;
using ProjectManager.Services;
using System.Windows.Documents;

namespace ProjectManager.ViewModels.Dialogs;

internal sealed class ProjectTaskDialogViewModel
{
    private readonly ProjectTask? _editingTask;

    public ProjectTaskDialogViewModel(ProjectTask? editingTask)
    {
        _editingTask = editingTask;
        Task = editingTask;
    }

    public ProjectTask? Task { get; private set; }

    public bool TrySave(
        Project? project,
        ProjectTaskType taskType,
        ProjectTask? parentTask,
        string name,
        string? description,
        FlowDocument? noteDocument,
        BudgetCategory? budgetCategory,
        BudgetItem? budgetItem,
        string wbsText,
        int priority,
        MoscowPriority moscow,
        DateTime? startDate,
        DateTime? finishDate,
        string durationText,
        DurationUnit durationUnit,
        Contact? assignedTo,
        bool isCompleted,
        string ganttBarColor,
        IEnumerable<ProjectTask> selectedPredecessors,
        out string validationMessage)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            validationMessage = "Task name is required.";
            return false;
        }

        var wbs = wbsText.Trim();
        if (!GanttNumbering.IsValid(wbs))
        {
            validationMessage = "WBS must use whole-number segments separated by periods, for example 1.2.3.";
            return false;
        }

        // Blank duration text skips parsing and counts as zero. Parsing uses the current culture
        // with NumberStyles.Number, so group and decimal separators follow the user's locale.
        var durationValue = 0m;
        if (!string.IsNullOrWhiteSpace(durationText)
            && !decimal.TryParse(durationText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out durationValue))
        {
            validationMessage = "Duration must be a valid number.";
            return false;
        }

        // Only checked when text was given, since blank duration already means zero.
        if (!string.IsNullOrWhiteSpace(durationText) && durationValue < 0)
        {
            validationMessage = "Duration cannot be negative.";
            return false;
        }

        // Only the date parts are compared, so a start and finish on the same day pass whatever
        // their times.
        if (startDate is not null && finishDate is not null && finishDate.Value.Date < startDate.Value.Date)
        {
            validationMessage = "Finish date cannot be earlier than the start date.";
            return false;
        }

        if (!TaskPriorityColor.IsValidOrEmpty(ganttBarColor))
        {
            validationMessage = "Gantt bar colour must be a hex value such as #2563EB or #FF2563EB.";
            return false;
        }

        var predecessors = selectedPredecessors.ToList();

        // The circularity check runs only for Standard tasks, using the edited task and the parent
        // as context for each selected predecessor.
        if (taskType == ProjectTaskType.Standard
            && predecessors.Any(predecessor => TaskScheduleCalculator.WouldCreateCircularPredecessor(_editingTask, parentTask, predecessor)))
        {
            validationMessage = "One or more selected predecessors would create a circular task reference. Remove the circular predecessor before saving.";
            return false;
        }

        // A new task is created only here, after validation, so failed saves leave Task as it was.
        Task = _editingTask ?? new ProjectTask { Project = project };
        Task.Project = project;
        Task.TaskType = taskType;
        Task.ParentTask = parentTask;
        Task.Name = name.Trim();
        Task.Wbs = wbs;
        // Predecessors are cleared for every type and rebuilt only in the non-note branch, so a
        // note ends up with none.
        Task.Predecessors.Clear();

        if (taskType == ProjectTaskType.Note)
        {
            // A note is documentation attached to its parent task. Planning details are a task concern,
            // so they must not linger on the note.
            Task.Description = null;
            Task.NoteContent = TaskNoteRichTextService.SerializeDocument(noteDocument);
            Task.BudgetCategory = null;
            Task.BudgetItem = null;
            Task.Priority = 0;
            Task.Moscow = MoscowPriority.Should;
            Task.StartDate = null;
            Task.FinishDate = null;
            Task.AnticipatedStartDate = null;
            Task.AnticipatedEndDate = null;
            Task.Duration = 0;
            Task.DurationUnit = DurationUnit.Days;
            Task.AssignedTo = null;
            Task.IsCompleted = false;
            Task.CompletedDate = null;
            Task.GanttBarColor = string.Empty;
        }
        else
        {
            Task.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
            Task.NoteContent = null;
            // With no category chosen, the selected budget item's own category is used.
            Task.BudgetCategory = budgetCategory ?? budgetItem?.Category;
            Task.BudgetItem = budgetItem;
            Task.Priority = priority;
            Task.Moscow = moscow;
            Task.StartDate = startDate is null ? null : DateOnly.FromDateTime(startDate.Value);
            Task.FinishDate = finishDate is null ? null : DateOnly.FromDateTime(finishDate.Value);
            Task.Duration = string.IsNullOrWhiteSpace(durationText) ? 0 : durationValue;
            Task.DurationUnit = durationUnit;
            Task.AssignedTo = assignedTo;
            // The completed date is stamped only when the completion state changes. Re-saving a
            // completed task keeps its original date, and unticking it clears the date.
            if (Task.IsCompleted != isCompleted)
            {
                Task.CompletedDate = isCompleted ? DateOnly.FromDateTime(DateTime.Today) : null;
            }

            Task.IsCompleted = isCompleted;
            Task.GanttBarColor = TaskPriorityColor.Normalize(ganttBarColor);

            foreach (var predecessor in predecessors)
            {
                // The task itself and its parent are never added as predecessors, even if they
                // were selected.
                if (!ReferenceEquals(predecessor, Task) && !ReferenceEquals(predecessor, parentTask))
                {
                    Task.Predecessors.Add(predecessor);
                }
            }
        }

        validationMessage = string.Empty;
        return true;
    }
}
