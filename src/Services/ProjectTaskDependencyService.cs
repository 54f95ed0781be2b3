/*
 * Finds and removes predecessor links that point to a given task across every supplied project,
 * matching the object reference rather than any id or name.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class ProjectTaskDependencyService
{
    public static IReadOnlyList<ProjectTask> FindReferencingTasks(
        IEnumerable<Project> projects,
        ProjectTask dependency)
    {
        return projects
            .SelectMany(project => project.Tasks)
            .Where(task => task.Predecessors.Any(predecessor => ReferenceEquals(predecessor, dependency)))
            .ToList();
    }

    public static IReadOnlyCollection<Project> RemovePredecessorReferences(
        IEnumerable<Project> projects,
        ProjectTask dependency)
    {
        var changedProjects = new HashSet<Project>();

        // The matches are collected into a list first, so the removals below run only after the
        // search has finished.
        foreach (var task in FindReferencingTasks(projects, dependency))
        {
            if (task.Predecessors.RemoveAll(predecessor => ReferenceEquals(predecessor, dependency)) > 0)
            {
                // Records the task's own Project; the set keeps each project once, however many of
                // its tasks changed.
                changedProjects.Add(task.Project);
            }
        }

        return changedProjects.ToList();
    }
}
