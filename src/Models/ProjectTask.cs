/*
 * Describes a project task with its type, status, priority, WBS code, budget links, dates,
 * duration, predecessors and parent. Project is required, so every object initializer must set it.
 */
using System;
using System.Collections.Generic;

namespace ProjectManager.Models;

public class ProjectTask : EntityBase
{
	public required Project Project { get; set; }

	public ProjectTaskType TaskType { get; set; }

	public string Name { get; set; } = string.Empty;

	public string Description { get; set; }

	public string NoteContent { get; set; }

	public bool IsCompleted { get; set; }

	public DateOnly? CompletedDate { get; set; }

	public ProjectCategory Category { get; set; }

	public ProjectTaskStatus Status { get; set; }

	public string Wbs { get; set; } = "0";

	public BudgetCategory BudgetCategory { get; set; }

	public BudgetItem BudgetItem { get; set; }

	public MoscowPriority Moscow { get; set; } = MoscowPriority.Should;

	public int Priority { get; set; }

	public string GanttBarColor { get; set; } = string.Empty;

	/// <summary>
	/// DueDate is a non-nullable view of FinishDate. An empty finish reads as default(DateOnly),
	/// and writing default(DateOnly) clears FinishDate.
	/// </summary>
	public DateOnly DueDate
	{
		get => FinishDate ?? default;
		set => FinishDate = value == default ? null : value;
	}

	public DateOnly? StartDate { get; set; }

	public DateOnly? FinishDate { get; set; }

	public DateOnly? AnticipatedStartDate { get; set; }

	public DateOnly? AnticipatedEndDate { get; set; }

	public decimal Duration { get; set; }

	public string StartDateCalculationDetails { get; set; } = string.Empty;

	public DurationUnit DurationUnit { get; set; } = DurationUnit.Days;

	public List<ProjectTask> Predecessors { get; } = [];

	public Contact AssignedTo { get; set; }

	public ProjectTask ParentTask { get; set; }
}
