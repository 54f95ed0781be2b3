/*
 * Rebuilds outline numbers such as "1", "1.2" and "1.2.3" in each task's Wbs field from the parent
 * links, and orders such numbers. Reset numbers the root tasks first, then any tasks still left,
 * which can only be tasks reached through a parent cycle. It reports whether any Wbs value
 * changed. Siblings are ordered by name, then higher priority, then earlier finish date, then
 * incomplete before completed. Compare orders parsed numbers part by part and puts values that do
 * not parse after them.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class GanttNumbering
{
    public static bool Reset(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Tasks whose parent is outside this project are treated as roots and are not filed as
        // anyone's children.
        var tasks = project.Tasks.ToHashSet();
        var childrenByParent = project.Tasks
            .Where(task => task.ParentTask is not null && tasks.Contains(task.ParentTask))
            .ToLookup(task => task.ParentTask!);
        var assignedTasks = new HashSet<ProjectTask>();
        var rootIndex = 0;
        var changed = false;
        foreach (var root in OrderTasks(project.Tasks.Where(task => task.ParentTask is null || !tasks.Contains(task.ParentTask))))
        {
            changed |= AssignNumbers(root, (++rootIndex).ToString(System.Globalization.CultureInfo.InvariantCulture), childrenByParent, assignedTasks);
        }

        // Ordering buffers this filter once, when the loop starts, so tasks numbered inside this
        // loop still come up later and are skipped below.
        foreach (var disconnected in OrderTasks(project.Tasks.Where(task => !assignedTasks.Contains(task))))
        {
            // Members of a cycle numbered earlier in this loop take no number of their own.
            if (assignedTasks.Contains(disconnected))
            {
                continue;
            }

            changed |= AssignNumbers(disconnected, (++rootIndex).ToString(System.Globalization.CultureInfo.InvariantCulture), childrenByParent, assignedTasks);
        }

        return changed;
    }

    /// <summary>
    /// Example: "1.10" against "1.9" compares parts [1,10] and [1,9], and 10 &gt; 9 gives a
    /// positive result; "1" against "1.1" ties on the shared part, so the shorter one sorts first.
    /// Two values that do not parse compare case-insensitively under the current culture.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        var leftIsNumbered = TryParse(left, out var leftParts);
        var rightIsNumbered = TryParse(right, out var rightParts);
        if (leftIsNumbered && rightIsNumbered)
        {
            for (var i = 0; i < Math.Min(leftParts.Length, rightParts.Length); i++)
            {
                var compared = leftParts[i].CompareTo(rightParts[i]);
                if (compared is not 0)
                {
                    return compared;
                }
            }

            return leftParts.Length.CompareTo(rightParts.Length);
        }

        if (leftIsNumbered)
        {
            return -1;
        }

        if (rightIsNumbered)
        {
            return 1;
        }

        return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
    }

    public static bool IsValid(string? value)
    {
        return TryParse(value, out _);
    }

    private static bool AssignNumbers(
        ProjectTask task,
        string number,
        ILookup<ProjectTask, ProjectTask> childrenByParent,
        ISet<ProjectTask> assignedTasks)
    {
        // The visited set stops a task from being numbered twice and ends recursion around a
        // parent cycle.
        if (!assignedTasks.Add(task))
        {
            return false;
        }

        // Compares ordinally before overwriting, so changed is true only if the text actually
        // differs.
        var changed = !string.Equals(task.Wbs, number, StringComparison.Ordinal);
        task.Wbs = number;

        var childIndex = 0;
        foreach (var child in OrderTasks(childrenByParent[task]))
        {
            changed |= AssignNumbers(child, $"{number}.{(++childIndex).ToString(System.Globalization.CultureInfo.InvariantCulture)}", childrenByParent, assignedTasks);
        }

        return changed;
    }

    private static IEnumerable<ProjectTask> OrderTasks(IEnumerable<ProjectTask> tasks)
    {
        return tasks
            .OrderBy(task => task.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(task => task.Priority)
            .ThenBy(task => task.FinishDate ?? DateOnly.MaxValue)
            .ThenBy(task => task.IsCompleted);
    }

    /// <summary>
    /// With NumberStyles.None each dot-separated part must be digits only, so "1..2", "1.", " 1",
    /// "-1" and values that overflow int all fail.
    /// </summary>
    private static bool TryParse(string? value, out int[] parts)
    {
        parts = [];
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var tokens = value.Split('.');
        var parsed = new int[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            if (!int.TryParse(
                    tokens[i],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out parsed[i]))
            {
                return false;
            }
        }

        parts = parsed;
        return true;
    }
}
