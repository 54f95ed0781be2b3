/*
 * Immutable, init-only row and header objects that views bind to when drawing a programme timeline
 * and a task Gantt chart. They hold labels, bar offsets and widths, brushes and flags that are all
 * computed before construction. No logic lives here, so whichever code fills them decides the
 * layout.
 */
using System.Windows;
using System.Windows.Media;
using ProjectManager.Models;
using ProjectManager.ViewModels;

namespace ProjectManager.Views;

/// <summary>
/// One project line on the programme timeline, with separate offset and width pairs for the
/// on-schedule part of the bar and the over-schedule part.
/// </summary>
public sealed class ProgrammeProjectRow
{
    public required Project Project { get; init; }

    public required string Name { get; init; }

    public required string StartDate { get; init; }

    public required string CalculatedEndDate { get; init; }

    public required string ScheduleLabel { get; init; }

    public required double OnScheduleBarOffset { get; init; }

    public required double OnScheduleBarWidth { get; init; }

    public required double OverScheduleBarOffset { get; init; }

    public required double OverScheduleBarWidth { get; init; }

    public required Brush OnScheduleBrush { get; init; }

    public required Brush OverScheduleBrush { get; init; }

    /// <summary>
    /// HasSchedule and the two segment flags are set separately from the offsets, so a view can
    /// hide a bar or segment no matter what widths it was given.
    /// </summary>
    public bool HasSchedule { get; init; }

    public bool HasOnScheduleSegment { get; init; }

    public bool HasOverScheduleSegment { get; init; }

    public bool IsOverSchedule { get; init; }
}

/// <summary>
/// One column heading on the Gantt date axis, with a main label and a smaller sub-label for the
/// same date.
/// </summary>
public sealed class GanttDateHeader
{
    public required DateOnly Date { get; init; }

    public required string HeaderLabel { get; init; }

    public required string SubLabel { get; init; }

    public bool IsMonthStart { get; init; }

    public bool IsToday { get; init; }
}

/// <summary>
/// One task line in the Gantt chart, tied back to its tree node.
/// </summary>
public sealed class GanttTaskRow
{
    public required ProjectTaskTreeNode Node { get; init; }

    public required string Title { get; init; }

    public required string Priority { get; init; }

    public required string Summary { get; init; }

    public required string ScheduleLabel { get; init; }

    public required string AssignedTo { get; init; }

    public required string Predecessors { get; init; }

    /// <summary>
    /// Indent offset for nested tasks, applied as a margin instead of being written into the title
    /// text.
    /// </summary>
    public required Thickness IndentMargin { get; init; }

    public required double BarOffset { get; init; }

    public required double BarWidth { get; init; }

    public required Brush BarBrush { get; init; }

    public required Brush BarBorderBrush { get; init; }

    /// <summary>
    /// Connector polylines drawn from this row, each with its own stroke, so one task can show
    /// several dependency arrows.
    /// </summary>
    public required IReadOnlyList<GanttDependencyLine> DependencyLines { get; init; }

    public bool HasSchedule { get; init; }

    public bool IsCompleted { get; init; }
}

public sealed class GanttDependencyLine
{
    public required PointCollection Points { get; init; }

    public required Brush StrokeBrush { get; init; }
}
