/*
 * These tests build small projects in memory and check three static services: the schedule
 * calculator, WBS numbering and predecessor clean-up. Each task is added through AddTask with a
 * fixed three-day duration, so the expected dates can be worked out by hand. No files or shared
 * state are involved, so the tests run independently.
 */
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Tests;

public class ScheduleTests
{
    private static ProjectTask AddTask(Project project, string name, ProjectTask? parent = null)
    {
        // A fixed Duration of 3 drives the date arithmetic below. Adding the task to project.Tasks
        // is needed because the services walk that list, not loose tasks.
        var task = new ProjectTask { Project = project, Name = name, ParentTask = parent, Duration = 3 };
        project.Tasks.Add(task);
        return task;
    }

    [Fact]
    public void PredecessorChainGivesAnticipatedDatesAndALoopClearsThem()
    {
        var project = new Project { Name = "Plan" };
        var design = AddTask(project, "Design");
        design.StartDate = new DateOnly(2026, 3, 1);
        var build = AddTask(project, "Build");
        build.Predecessors.Add(design);

        // Design starts on 1 March, and three days counted inclusively end on 3 March. Build
        // follows the next day, 4 March, and ends on 6 March. That date is both returned and
        // stored on the project.
        var end = TaskScheduleCalculator.ApplyProjectCalculatedEndDate(project, logCircularReferences: false, updateTaskAnticipatedDates: true);

        Assert.Equal(new DateOnly(2026, 3, 3), design.AnticipatedEndDate);
        Assert.Equal(new DateOnly(2026, 3, 4), build.AnticipatedStartDate);
        Assert.Equal(new DateOnly(2026, 3, 6), end);
        Assert.Equal(end, project.CalculatedEndDate);

        // Making Build a predecessor of Design closes a two-task loop. The expected result is that
        // the anticipated dates are cleared to null and the details text mentions "circular", with
        // no exception.
        design.Predecessors.Add(build);
        TaskScheduleCalculator.ApplyProjectCalculatedEndDate(project, logCircularReferences: false, updateTaskAnticipatedDates: true);

        Assert.Null(build.AnticipatedStartDate);
        Assert.Null(design.AnticipatedEndDate);
        Assert.Contains("circular", build.StartDateCalculationDetails);
    }

    [Fact]
    public void GanttNumberingResetsAndComparesByWbs()
    {
        var project = new Project();
        var alpha = AddTask(project, "Alpha");
        var child = AddTask(project, "Child", alpha);
        var beta = AddTask(project, "Beta");

        // Reset returns true only when it changed some Wbs. A second call on unchanged tasks
        // returns false. The child of the first root task gets "1.1".
        Assert.True(GanttNumbering.Reset(project));
        Assert.Equal(["1", "1.1", "2"], new[] { alpha.Wbs, child.Wbs, beta.Wbs });
        Assert.False(GanttNumbering.Reset(project));

        // Compare works segment by segment as numbers: 9 < 10 puts "1.9" before "1.10", unlike
        // plain string order. A shorter prefix sorts first, and numeric codes sort before text.
        Assert.True(GanttNumbering.Compare("1.9", "1.10") < 0);
        Assert.True(GanttNumbering.Compare("1", "1.1") < 0);
        Assert.True(GanttNumbering.Compare("2", "text") < 0);
        // An empty segment between two dots makes a code invalid.
        Assert.False(GanttNumbering.IsValid("1..2"));
    }

    [Fact]
    public void DeletingATaskRemovesItFromItsDependents()
    {
        var project = new Project();
        var first = AddTask(project, "First");
        var second = AddTask(project, "Second");
        // This task shares the project and name with the first task but is never added to the
        // project or referenced. Matching must therefore be by object, not by name.
        var lookalike = new ProjectTask { Project = project, Name = "First" };
        // The same predecessor is added twice. Both references must go, and the dependent task
        // must still be listed only once.
        second.Predecessors.AddRange([first, first]);

        Assert.Equal([second], ProjectTaskDependencyService.FindReferencingTasks([project], first));
        Assert.Empty(ProjectTaskDependencyService.FindReferencingTasks([project], lookalike));

        // The returned list holds only the projects whose tasks were changed.
        var changed = ProjectTaskDependencyService.RemovePredecessorReferences([project], first);

        Assert.Equal([project], changed);
        Assert.Empty(second.Predecessors);
    }
}
