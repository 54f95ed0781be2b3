/*
 * Bundles optional starting values for a project task, from its parent and predecessors to
 * schedule, budget and assignee, into one immutable record whose parameters all default, so
 * callers name only what they want set.
 */
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

/// <summary>
/// Every parameter is nullable and defaults to null except AssignSubtasksToParentAssignee, a plain
/// bool defaulting to false; it can't express "not given".
/// </summary>
public sealed record ProjectTaskDialogDefaults(
        Project? Project = null,
        ProjectTask? ParentTask = null,
        IReadOnlyList<ProjectTask>? Predecessors = null,
        ProjectTaskType? TaskType = null,
        string? Name = null,
        string? Description = null,
        string? NoteContent = null,
        BudgetCategory? BudgetCategory = null,
        BudgetItem? BudgetItem = null,
        string? Wbs = null,
        int? Priority = null,
        MoscowPriority? Moscow = null,
        DateOnly? StartDate = null,
        DateOnly? FinishDate = null,
        decimal? Duration = null,
        DurationUnit? DurationUnit = null,
        Contact? AssignedTo = null,
        bool? IsCompleted = null,
        bool AssignSubtasksToParentAssignee = false);
