/*
 * Calculates task date ranges from entered dates, durations, parent tasks, predecessors and child
 * tasks, and writes the results back onto tasks and projects. Every public resolver first runs
 * FindCircularReferences over its task set; if any issue is found, no dates are calculated and the
 * caller gets null or an empty result. Otherwise one recursive resolver walks parents for a start,
 * predecessors for an earliest start and children for a later finish. Each entry call shares three
 * things through that walk: a cache, a set of tasks currently being resolved, and a map of starts
 * already fixed for tasks still in progress. Along the way it records a readable explanation of
 * each task's start date on the task.
 */
using ProjectManager.Models;
using System.Globalization;

namespace ProjectManager.Services;

public static class TaskScheduleCalculator
{
    /// <summary>
    /// Stored as a task's start-date explanation whenever a cycle check stops calculation; used by
    /// both single-task resolvers and ApplyAnticipatedDates.
    /// </summary>
    private const string CircularReferenceCalculationDetails = "Task dates were not calculated because circular task references were detected. See the error log for details.";

    /// <summary>
    /// The task is appended even if the list lacks it, and Distinct drops the copy if it was
    /// already there. A cycle anywhere in the combined list, not only one touching this task, sets
    /// the task's explanation and returns null without calculating anything.
    /// </summary>
    public static TaskScheduleRange? ResolveRange(ProjectTask task, IEnumerable<ProjectTask> projectTasks)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(projectTasks);

        var tasks = projectTasks
            .Where(existing => existing != null)
            .Append(task)
            .Distinct()
            .ToList();
        if (FindCircularReferences(tasks).Count > 0)
        {
            task.StartDateCalculationDetails = CircularReferenceCalculationDetails;
            return null;
        }

        // Children are grouped by their ParentTask reference; tasks without a parent fall under
        // the null key, which the resolver never looks up.
        var childrenByParent = tasks.ToLookup(existing => existing.ParentTask);
        // Every call starts with an empty cache, so nothing is reused between calls.
        return ResolveRange(task, childrenByParent, new Dictionary<ProjectTask, TaskScheduleRange?>(), new HashSet<ProjectTask>(), new Dictionary<ProjectTask, DateOnly>());
    }

    /// <summary>
    /// Takes the task list from the task's own project; a task with no project is resolved on its
    /// own, and the Contains check keeps it from being added twice.
    /// </summary>
    public static TaskScheduleRange? ResolveRange(ProjectTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var tasks = task.Project?.Tasks
            .Where(existing => existing != null)
            .Distinct()
            .ToList() ?? new List<ProjectTask>();
        if (!tasks.Contains(task))
        {
            tasks.Add(task);
        }

        if (FindCircularReferences(tasks).Count > 0)
        {
            task.StartDateCalculationDetails = CircularReferenceCalculationDetails;
            return null;
        }

        var childrenByParent = tasks.ToLookup(existing => existing.ParentTask);
        return ResolveRange(task, childrenByParent, new Dictionary<ProjectTask, TaskScheduleRange?>(), new HashSet<ProjectTask>(), new Dictionary<ProjectTask, DateOnly>());
    }

    /// <summary>
    /// The public form always rewrites each resolved task's explanation text.
    /// </summary>
    public static IReadOnlyDictionary<ProjectTask, TaskScheduleRange> ResolveRanges(IEnumerable<ProjectTask> tasks)
    {
        return ResolveRanges(tasks, updateCalculationDetails: true);
    }

    /// <summary>
    /// Unlike the single-task overloads, a cycle here returns an empty dictionary and leaves every
    /// task's explanation untouched.
    /// </summary>
    private static IReadOnlyDictionary<ProjectTask, TaskScheduleRange> ResolveRanges(IEnumerable<ProjectTask> tasks, bool updateCalculationDetails)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        var taskList = tasks
            .Where(task => task != null)
            .Distinct()
            .ToList();
        if (FindCircularReferences(taskList).Count > 0)
        {
            return new Dictionary<ProjectTask, TaskScheduleRange>();
        }

        var childrenByParent = taskList.ToLookup(task => task.ParentTask);
        // The cache is shared across all roots, so a task reached as a root, a predecessor or a
        // child is fully resolved once. visiting and activeStarts are fresh per root because they
        // describe only the current recursion stack.
        var cache = new Dictionary<ProjectTask, TaskScheduleRange?>();
        foreach (var task in taskList)
        {
            ResolveRange(
                task,
                childrenByParent,
                cache,
                new HashSet<ProjectTask>(),
                new Dictionary<ProjectTask, DateOnly>(),
                updateCalculationDetails: updateCalculationDetails);
        }

        // Tasks whose dates could not be found are cached as null and dropped here. The result can
        // also hold tasks outside the input that were reached as predecessors.
        return cache
            .Where(entry => entry.Value.HasValue)
            .ToDictionary(entry => entry.Key, entry => entry.Value!.Value);
    }

    /// <summary>
    /// The default form does not write to the error log.
    /// </summary>
    public static IReadOnlyDictionary<ProjectTask, TaskScheduleRange> ApplyAnticipatedDates(IEnumerable<ProjectTask> tasks)
    {
        return ApplyAnticipatedDates(tasks, logCircularReferences: false);
    }

    public static DateOnly? ApplyProjectCalculatedEndDate(Project project)
    {
        return ApplyProjectCalculatedEndDate(project, logCircularReferences: false);
    }

    public static DateOnly? ApplyProjectCalculatedEndDate(Project project, bool logCircularReferences)
    {
        return ApplyProjectCalculatedEndDate(project, logCircularReferences: logCircularReferences, updateTaskAnticipatedDates: false);
    }

    /// <summary>
    /// Stores and returns project.CalculatedEndDate. With updateTaskAnticipatedDates, task
    /// anticipated dates and explanations are rewritten; otherwise only Standard tasks are resolved
    /// and their explanations are left as they were.
    /// </summary>
    public static DateOnly? ApplyProjectCalculatedEndDate(Project project, bool logCircularReferences, bool updateTaskAnticipatedDates)
    {
        ArgumentNullException.ThrowIfNull(project);

        var ranges = updateTaskAnticipatedDates
            ? ApplyAnticipatedDates(project.Tasks, logCircularReferences)
            : ResolveRanges(project.Tasks.Where(task => task.TaskType == ProjectTaskType.Standard), updateCalculationDetails: false);
        // Max over nullable dates yields null when no task has a range, including when a cycle
        // produced an empty result.
        var taskEndDate = ranges.Values.Select(range => (DateOnly?)range.End).Max();
        var durationEndDate = GetProjectDurationEndDate(project);
        // The later of the latest task end and the end implied by the project's own start and
        // duration wins, and a missing one yields to the other. Example: tasks ending 12 Mar
        // against a project starting 1 Mar for 10 days (10 Mar) stores 12 Mar. Both missing stores
        // null.
        var calculatedEndDate = taskEndDate == null
            ? durationEndDate
            : durationEndDate == null || taskEndDate.Value >= durationEndDate.Value
                ? taskEndDate
                : durationEndDate;
        project.CalculatedEndDate = calculatedEndDate;
        return calculatedEndDate;
    }

    /// <summary>
    /// Each distinct non-null project is recalculated with the defaults: no logging and task
    /// anticipated dates untouched.
    /// </summary>
    public static void ApplyProjectCalculatedEndDates(IEnumerable<Project> projects)
    {
        ArgumentNullException.ThrowIfNull(projects);

        foreach (var project in projects.Where(project => project != null).Distinct())
        {
            ApplyProjectCalculatedEndDate(project);
        }
    }

    /// <summary>
    /// Writes AnticipatedStartDate and AnticipatedEndDate on every task in the list and returns the
    /// ranges found.
    /// </summary>
    public static IReadOnlyDictionary<ProjectTask, TaskScheduleRange> ApplyAnticipatedDates(IEnumerable<ProjectTask> tasks, bool logCircularReferences)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        var taskList = tasks
            .Where(task => task != null)
            .Distinct()
            .ToList();
        // The cycle check covers every task, notes included, before the list is narrowed to
        // Standard tasks.
        var circularReferences = FindCircularReferences(taskList);
        if (circularReferences.Count > 0)
        {
            if (logCircularReferences)
            {
                LogCircularReferences(circularReferences);
            }

            // On a cycle, all anticipated dates are cleared so no stale values remain, and each
            // task's explanation says why; notes get their own message.
            foreach (var task in taskList)
            {
                task.AnticipatedStartDate = null;
                task.AnticipatedEndDate = null;
                task.StartDateCalculationDetails = task.TaskType == ProjectTaskType.Note ? "Task notes are not scheduled." : CircularReferenceCalculationDetails;
            }

            return new Dictionary<ProjectTask, TaskScheduleRange>();
        }

        // Only Standard tasks are roots and only they enter the children lookup. ResolveRanges
        // repeats the cycle check on this subset.
        var ranges = ResolveRanges(taskList.Where(task => task.TaskType == ProjectTaskType.Standard));
        foreach (var task in taskList)
        {
            // Standard tasks without a range and tasks of every other type get both dates cleared.
            // Only notes get a fixed explanation; a Standard task without a range keeps the
            // "unavailable" explanation written during resolution.
            if (task.TaskType == ProjectTaskType.Standard && ranges.TryGetValue(task, out var range))
            {
                task.AnticipatedStartDate = range.Start;
                task.AnticipatedEndDate = range.End;
            }
            else
            {
                task.AnticipatedStartDate = null;
                task.AnticipatedEndDate = null;
                if (task.TaskType == ProjectTaskType.Note)
                {
                    task.StartDateCalculationDetails = "Task notes are not scheduled.";
                }
            }
        }

        return ranges;
    }

    /// <summary>
    /// Returns readable issue descriptions; an empty list means dates can be calculated. Three
    /// checks run: looping parent chains, looping predecessor chains, and predecessors that are the
    /// task's own ancestor or descendant.
    /// </summary>
    public static IReadOnlyList<string> FindCircularReferences(IEnumerable<ProjectTask> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);

        var taskList = tasks
            .Where(task => task != null)
            .Distinct()
            .ToList();

        var issues = new List<string>();
        issues.AddRange(FindParentHierarchyCycles(taskList));
        issues.AddRange(FindPredecessorCycles(taskList));
        issues.AddRange(FindAncestorPredecessorReferences(taskList));

        // Identical messages from different checks or starting tasks collapse to one.
        return issues
            .Distinct(StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Checks a proposed link using the task's current parent.
    /// </summary>
    public static bool WouldCreateCircularPredecessor(ProjectTask task, ProjectTask predecessor)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(predecessor);

        return WouldCreateCircularPredecessor(task, task.ParentTask, predecessor);
    }

    /// <summary>
    /// Returns true when adding predecessor to task, with parentTask as the task's parent, would
    /// form a self-reference, a hierarchy conflict or a predecessor loop. When task is null, only
    /// the proposed parent's chain is checked.
    /// </summary>
    public static bool WouldCreateCircularPredecessor(ProjectTask task, ProjectTask? parentTask, ProjectTask predecessor)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        if (ReferenceEquals(task, predecessor))
        {
            return true;
        }

        // The predecessor being the parent, or any ancestor of it, would make the predecessor an
        // ancestor of the task.
        if (parentTask != null && (ReferenceEquals(parentTask, predecessor) || IsAncestorOf(predecessor, parentTask)))
        {
            return true;
        }

        // A predecessor cannot be in the task's own hierarchy because the relationship
        // would contradict itself.
        if (task != null && (IsAncestorOf(predecessor, task) || IsAncestorOf(task, predecessor)))
        {
            return true;
        }

        // If the predecessor already depends on the task through any chain of predecessors, the
        // new link closes a loop. Example: B already lists A, so asking whether A may list B finds
        // A on B's chain and returns true.
        return task != null && HasPredecessorPath(predecessor, task, new HashSet<ProjectTask>());
    }

    /// <summary>
    /// Start precedence is the entered start, then the parent's calculated start; either is pushed
    /// later if a predecessor ends on or after it. Finish precedence is the entered finish, then
    /// start plus duration; it is pushed later by a calculated start or a later child finish.
    /// includeChildren false is used when a child asks for its parent's start. It skips children,
    /// which would lead back to the asking child, and skips the cache so a partial range is never
    /// stored as final.
    /// </summary>
    private static TaskScheduleRange? ResolveRange(
        ProjectTask task,
        ILookup<ProjectTask?, ProjectTask> childrenByParent,
        IDictionary<ProjectTask, TaskScheduleRange?> cache,
        ISet<ProjectTask> visiting,
        IDictionary<ProjectTask, DateOnly> activeStarts,
        bool includeChildren = true,
        bool updateCalculationDetails = true)
    {
        // A cached null returns too, so a task already found unresolvable is not retried.
        if (includeChildren && cache.TryGetValue(task, out var cached))
        {
            return cached;
        }

        // Validation normally removes cycles before this point. Keep this guard so direct callers
        // do not accidentally recurse forever while resolving older data.
        if (!visiting.Add(task))
        {
            // The fallback reads only entered dates, so it cannot recurse.
            return BuildRangeFromExplicitDates(task);
        }

        try
        {
            var durationDays = GetDurationDays(task);
            var start = task.StartDate;
            var finish = task.FinishDate;
            var startCalculated = false;
            var finishCalculated = false;
            var calculationSteps = new List<string>
            {
                $"Task: {task.Name}",
                $"Entered start date: {FormatDate(task.StartDate)}"
            };

            if (start == null)
            {
                var parentStart = GetCalculatedParentStart(task, childrenByParent, cache, visiting, activeStarts, updateCalculationDetails);
                if (parentStart != null)
                {
                    start = parentStart.Value;
                    startCalculated = true;
                    calculationSteps.Add($"No start date was entered, so the parent task '{task.ParentTask!.Name}' calculated start date was used: {FormatDate(parentStart)}.");
                }
            }

            if (start == null && task.ParentTask != null)
            {
                calculationSteps.Add($"Parent task '{task.ParentTask.Name}' does not currently provide a calculated start date.");
            }

            var latestPredecessorEnd = GetLatestDependencyEnd(task, childrenByParent, cache, visiting, activeStarts, updateCalculationDetails);
            if (latestPredecessorEnd != null)
            {
                // A predecessor's end day is inclusive, so the task may start the next day.
                // Example: a predecessor ending 10 Mar gives 11 Mar; an entered start of 8 Mar
                // moves to 11 Mar, while one of 15 Mar is kept.
                var earliestStart = latestPredecessorEnd.Value.End.AddDays(1);
                if (start == null || earliestStart > start.Value)
                {
                    calculationSteps.Add($"Latest predecessor is '{latestPredecessorEnd.Value.Task.Name}', ending {FormatDate(latestPredecessorEnd.Value.End)}. The task cannot start before {FormatDate(earliestStart)}, so that date was used.");
                    startCalculated = true;
                    start = earliestStart;
                }
                else
                {
                    calculationSteps.Add($"Latest predecessor is '{latestPredecessorEnd.Value.Task.Name}', ending {FormatDate(latestPredecessorEnd.Value.End)}. Its earliest allowed start is {FormatDate(earliestStart)}, which is not later than the current start, so the current start was kept.");
                }
            }
            else if (task.Predecessors.Count > 0)
            {
                calculationSteps.Add("No predecessor has a calculated end date that can affect this task.");
            }
            else
            {
                calculationSteps.Add("No predecessors are set.");
            }

            // Duration counts both end days: start 11 Mar with 3 days gives an end of 13 Mar.
            var end = start == null ? null : (DateOnly?)start.Value.AddDays(durationDays - 1);
            // An entered finish is replaced only when the start was calculated and the duration
            // now runs past it. An entered finish later than the computed end is kept, which
            // lengthens the task.
            if (start != null && finish == null)
            {
                finish = end;
                finishCalculated = true;
            }
            else if (start != null && finish != null && startCalculated && end != null && end > finish)
            {
                finish = end;
                finishCalculated = true;
            }
            else if (start == null && finish != null)
            {
                // A finish-only task counts back: finish 20 Mar with 5 days gives a start of 16
                // Mar.
                start = finish.Value.AddDays(1 - durationDays);
                startCalculated = true;
                calculationSteps.Add($"No start date was available from the task, parent, or predecessors. The start was calculated from finish date {FormatDate(finish.Value)} and duration {FormatDurationDays(durationDays)}: {FormatDate(start.Value)}.");
            }

            // After the branches above, this is reached only when neither a start nor a finish
            // could be found.
            if (start == null || finish == null)
            {
                if (updateCalculationDetails)
                {
                    task.StartDateCalculationDetails = string.Join(Environment.NewLine, calculationSteps.Append("Calculated start date: unavailable."));
                }

                if (includeChildren)
                {
                    cache[task] = null;
                }

                return null;
            }

            // Recorded before children are resolved, so each child's GetCalculatedParentStart
            // reads this start. Otherwise the child would re-resolve the parent, which is still in
            // visiting, and fall back to entered dates only.
            activeStarts[task] = start.Value;

            // Reached when an entered finish precedes a start that was not calculated; the range
            // collapses to a single day.
            if (finish.Value < start.Value)
            {
                finish = start;
                finishCalculated = true;
            }
            calculationSteps.Add(startCalculated
                ? $"Calculated start date: {FormatDate(start.Value)}."
                : $"Calculated start date matches the entered start date: {FormatDate(start.Value)}.");
            // The explanation is written before children are considered, so it describes the start
            // only.
            if (updateCalculationDetails)
            {
                task.StartDateCalculationDetails = string.Join(Environment.NewLine, calculationSteps);
            }

            if (includeChildren)
            {
                // Children can only move the finish later; a child finishing earlier leaves it
                // unchanged.
                var latestChildFinish = GetLatestChildFinish(task, childrenByParent, cache, visiting, activeStarts, updateCalculationDetails);
                if (latestChildFinish != null && latestChildFinish.Value > finish.Value)
                {
                    finish = latestChildFinish;
                    finishCalculated = true;
                }
            }

            var range = new TaskScheduleRange(start.Value, finish.Value, startCalculated, finishCalculated);
            if (includeChildren)
            {
                cache[task] = range;
            }

            return range;
        }
        finally
        {
            // Clearing in finally lets the task be visited again on another branch, and keeps both
            // collections consistent if a step throws.
            activeStarts.Remove(task);
            visiting.Remove(task);
        }
    }

    /// <summary>
    /// With both dates entered, they are swapped if reversed and neither is marked calculated. With
    /// only a start, the finish comes from the duration and is marked calculated. With only a
    /// finish, the start is counted back and marked calculated. With neither, the result is null.
    /// </summary>
    private static TaskScheduleRange? BuildRangeFromExplicitDates(ProjectTask task)
    {
        var durationDays = GetDurationDays(task);
        if (task.StartDate != null && task.FinishDate != null)
        {
            var start = task.FinishDate.Value < task.StartDate.Value ? task.FinishDate.Value : task.StartDate.Value;
            var end = task.FinishDate.Value < task.StartDate.Value ? task.StartDate.Value : task.FinishDate.Value;
            return new TaskScheduleRange(start, end, false, false);
        }

        if (task.StartDate != null)
        {
            return new TaskScheduleRange(task.StartDate.Value, task.StartDate.Value.AddDays(durationDays - 1), false, true);
        }

        return task.FinishDate == null
            ? null
            : new TaskScheduleRange(task.FinishDate.Value.AddDays(1 - durationDays), task.FinishDate.Value, true, false);
    }

    /// <summary>
    /// Walks each task's parent chain, stopping at a parent outside the set. Every task on a loop
    /// reports its own rotation: A and B parenting each other give "A -&gt; B -&gt; A" and "B -&gt;
    /// A -&gt; B". A task whose chain only leads into a loop reports the lead-in as well.
    /// </summary>
    private static IReadOnlyList<string> FindParentHierarchyCycles(IEnumerable<ProjectTask> tasks)
    {
        var taskSet = tasks.ToHashSet();
        var issues = new List<string>();

        foreach (var task in taskSet)
        {
            var path = new List<ProjectTask>();
            var visited = new HashSet<ProjectTask>();
            var current = task;

            while (current.ParentTask is { } parent && taskSet.Contains(parent))
            {
                path.Add(current);
                if (!visited.Add(current))
                {
                    break;
                }

                // path.Contains catches loops that do not pass back through the starting task.
                if (ReferenceEquals(parent, task) || path.Contains(parent))
                {
                    path.Add(parent);
                    issues.Add($"Parent task cycle: {FormatTaskPath(path)}");
                    break;
                }

                current = parent;
            }
        }

        return issues;
    }

    /// <summary>
    /// Depth-first search over predecessors from each task; visited is shared across starting
    /// points, so each task is expanded at most once.
    /// </summary>
    private static IReadOnlyList<string> FindPredecessorCycles(IEnumerable<ProjectTask> tasks)
    {
        var taskSet = tasks.ToHashSet();
        var issues = new List<string>();
        var visited = new HashSet<ProjectTask>();

        foreach (var task in taskSet)
        {
            FindPredecessorCycles(task, taskSet, visited, new List<ProjectTask>(), issues);
        }

        return issues;
    }

    private static void FindPredecessorCycles(ProjectTask task, ISet<ProjectTask> taskSet, ISet<ProjectTask> visited, List<ProjectTask> path, ICollection<string> issues)
    {
        if (!taskSet.Contains(task))
        {
            return;
        }

        // This check must precede the visited check, because tasks on the current path are already
        // in visited and the back edge proving the cycle would otherwise be skipped. Example: with
        // path [A, B] and B listing A, the report is "A -> B -> A".
        var cycleStart = path.FindIndex(existing => ReferenceEquals(existing, task));
        if (cycleStart >= 0)
        {
            issues.Add($"Predecessor cycle: {FormatTaskPath(path.Skip(cycleStart).Append(task))}");
            return;
        }

        if (!visited.Add(task))
        {
            return;
        }

        path.Add(task);
        // Predecessors outside the set are ignored.
        foreach (var predecessor in task.Predecessors.Where(taskSet.Contains))
        {
            FindPredecessorCycles(predecessor, taskSet, visited, path, issues);
        }

        // Popping after exploring keeps path equal to the current chain only.
        path.RemoveAt(path.Count - 1);
    }

    /// <summary>
    /// Each offending task and predecessor pair produces one message, naming the predecessor as
    /// either ancestor or descendant.
    /// </summary>
    private static IReadOnlyList<string> FindAncestorPredecessorReferences(IEnumerable<ProjectTask> tasks)
    {
        var taskSet = tasks.ToHashSet();
        var issues = new List<string>();

        foreach (var task in taskSet)
        {
            foreach (var predecessor in task.Predecessors.Where(taskSet.Contains))
            {
                if (IsAncestorOf(predecessor, task))
                {
                    issues.Add($"Invalid predecessor reference: '{task.Name}' cannot use ancestor task '{predecessor.Name}' as a predecessor.");
                }
                else if (IsAncestorOf(task, predecessor))
                {
                    issues.Add($"Invalid predecessor reference: '{task.Name}' cannot use descendant task '{predecessor.Name}' as a predecessor.");
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Depth-first over predecessor links, not limited to any task set; the shared visited set
    /// stops the walk on loops already present in the data.
    /// </summary>
    private static bool HasPredecessorPath(ProjectTask start, ProjectTask target, ISet<ProjectTask> visited)
    {
        if (!visited.Add(start))
        {
            return false;
        }

        foreach (var predecessor in start.Predecessors)
        {
            if (ReferenceEquals(predecessor, target) || HasPredecessorPath(predecessor, target, visited))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The walk starts at the task's parent, so a task is not its own ancestor; visited ends it if
    /// the parent chain loops.
    /// </summary>
    private static bool IsAncestorOf(ProjectTask candidateAncestor, ProjectTask task)
    {
        var visited = new HashSet<ProjectTask>();
        var parent = task.ParentTask;
        while (parent != null && visited.Add(parent))
        {
            if (ReferenceEquals(parent, candidateAncestor))
            {
                return true;
            }

            parent = parent.ParentTask;
        }

        return false;
    }

    /// <summary>
    /// The exception is built only to carry the bulleted list into ErrorLogService.Log together
    /// with a summary message; it is not thrown.
    /// </summary>
    private static void LogCircularReferences(IReadOnlyList<string> circularReferences)
    {
        if (circularReferences.Count == 0)
        {
            return;
        }

        ErrorLogService.Log(
            new InvalidOperationException(
                "Circular task references were detected before calculating task dates:" + Environment.NewLine
                + string.Join(Environment.NewLine, circularReferences.Select(issue => "- " + issue))),
            "Task date calculation skipped because circular references were detected.");
    }

    /// <summary>
    /// Blank names are shown as "(Unnamed task)" so the path stays readable.
    /// </summary>
    private static string FormatTaskPath(IEnumerable<ProjectTask> tasks)
    {
        return string.Join(" -> ", tasks.Select(task => string.IsNullOrWhiteSpace(task.Name) ? "(Unnamed task)" : task.Name));
    }

    /// <summary>
    /// Each predecessor is resolved fully, children included, and the latest end wins; on a tie the
    /// first listed is kept. Unresolvable predecessors are skipped, and predecessors are followed
    /// even when they are outside the list passed to the entry point.
    /// </summary>
    private static (ProjectTask Task, DateOnly End)? GetLatestDependencyEnd(
        ProjectTask task,
        ILookup<ProjectTask?, ProjectTask> childrenByParent,
        IDictionary<ProjectTask, TaskScheduleRange?> cache,
        ISet<ProjectTask> visiting,
        IDictionary<ProjectTask, DateOnly> activeStarts,
        bool updateCalculationDetails)
    {
        (ProjectTask Task, DateOnly End)? latest = null;
        foreach (var predecessor in task.Predecessors)
        {
            var range = ResolveRange(predecessor, childrenByParent, cache, visiting, activeStarts, updateCalculationDetails: updateCalculationDetails);
            if (range != null && (latest == null || range.Value.End > latest.Value.End))
            {
                latest = (predecessor, range.Value.End);
            }
        }

        return latest;
    }

    /// <summary>
    /// Only a Standard parent supplies a start.
    /// </summary>
    private static DateOnly? GetCalculatedParentStart(
        ProjectTask task,
        ILookup<ProjectTask?, ProjectTask> childrenByParent,
        IDictionary<ProjectTask, TaskScheduleRange?> cache,
        ISet<ProjectTask> visiting,
        IDictionary<ProjectTask, DateOnly> activeStarts,
        bool updateCalculationDetails)
    {
        var parent = task.ParentTask;
        if (parent == null || parent.TaskType != ProjectTaskType.Standard)
        {
            return null;
        }

        // A parent still being resolved, because it is collecting its children's finishes, already
        // has a fixed start.
        if (activeStarts.TryGetValue(parent, out var activeStart))
        {
            return activeStart;
        }

        // Otherwise the parent is resolved without children, which avoids a loop back to this
        // child.
        var parentRange = ResolveRange(parent, childrenByParent, cache, visiting, activeStarts, includeChildren: false, updateCalculationDetails: updateCalculationDetails);
        return parentRange?.Start;
    }

    /// <summary>
    /// Only Standard children in the lookup count; each is resolved fully, so grandchildren can
    /// extend the finish too.
    /// </summary>
    private static DateOnly? GetLatestChildFinish(
        ProjectTask task,
        ILookup<ProjectTask?, ProjectTask> childrenByParent,
        IDictionary<ProjectTask, TaskScheduleRange?> cache,
        ISet<ProjectTask> visiting,
        IDictionary<ProjectTask, DateOnly> activeStarts,
        bool updateCalculationDetails)
    {
        DateOnly? latest = null;
        foreach (var child in childrenByParent[task])
        {
            if (child.TaskType != ProjectTaskType.Standard)
            {
                continue;
            }

            var range = ResolveRange(child, childrenByParent, cache, visiting, activeStarts, updateCalculationDetails: updateCalculationDetails);
            if (range != null && (latest == null || range.Value.End > latest.Value))
            {
                latest = range.Value.End;
            }
        }

        return latest;
    }

    /// <summary>
    /// A zero or negative duration, or any unit other than Days, counts as one day; Days rounds up,
    /// so 2.5 becomes 3.
    /// </summary>
    private static int GetDurationDays(ProjectTask task)
    {
        if (task.Duration <= 0)
        {
            return 1;
        }

        return task.DurationUnit switch
        {
            DurationUnit.Days => Math.Max(1, (int)Math.Ceiling(task.Duration)),
            _ => 1
        };
    }

    /// <summary>
    /// Uses the same day rule for projects: a start of 1 Mar with 10 days ends 10 Mar. A missing
    /// start or a non-positive duration gives null.
    /// </summary>
    private static DateOnly? GetProjectDurationEndDate(Project project)
    {
        if (project.StartDate == null || project.Duration <= 0)
        {
            return null;
        }

        var durationDays = project.DurationUnit == DurationUnit.Days
            ? Math.Max(1, (int)Math.Ceiling(project.Duration))
            : 1;
        return project.StartDate.Value.AddDays(durationDays - 1);
    }

    private static string FormatDate(DateOnly? date)
    {
        // Dates use the current culture's month names; null prints "(none)".
        return date?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? "(none)";
    }

    private static string FormatDurationDays(int days)
    {
        return days == 1
            ? "1 day"
            : days.ToString(CultureInfo.CurrentCulture) + " days";
    }
}
