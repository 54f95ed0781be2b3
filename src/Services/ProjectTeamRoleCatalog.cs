/*
 * Holds the built-in project team role titles; ProjectTeamRoleStore.Load returns a fresh copy of
 * this list when there is no saved file or the file yields no usable titles.
 */
namespace ProjectManager.Services;

public static class ProjectTeamRoleCatalog
{
    public static IReadOnlyList<string> DefaultRoleTitles { get; } =
    [
        "Project Sponsor",
        "Project Manager",
        "Programme Manager",
        "Project Coordinator",
        "Commercial Lead",
        "Quantity Surveyor",
        "Procurement Lead",
        "Finance Lead",
        "Technical Lead",
        "Design Lead",
        "Site Manager",
        "Health and Safety Lead",
        "Stakeholder Lead",
        "Administrator"
    ];
}
