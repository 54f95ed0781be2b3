/*
 * Saves the team role titles as project-team-roles.xml inside a given root folder and loads them
 * back. Load and Save both trim, drop blanks, remove duplicates that differ only in case, and sort
 * under the current culture, so a saved list reloads in the same normalised form. Load falls back
 * to the catalog defaults when the path is blank, the file is missing or it holds no usable
 * titles.
 */
using System.IO;
using System.Xml.Linq;
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class ProjectTeamRoleStore
{
    public const string FileName = "project-team-roles.xml";

    public static List<string> Load(string? rootPath)
    {
        var filePath = GetFilePath(rootPath);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return ProjectTeamRoleCatalog.DefaultRoleTitles.ToList();
        }

        // Only direct RoleTitle children of the root element are read. Malformed XML is not caught
        // here and propagates to the caller.
        var roles = XDocument.Load(filePath)
            .Root?
            .Elements("RoleTitle")
            .Select(element => element.Value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? [];

        return roles.Count > 0 ? roles : ProjectTeamRoleCatalog.DefaultRoleTitles.ToList();
    }

    /// <summary>
    /// Throws InvalidOperationException when rootPath is blank, and creates the folder if needed.
    /// An empty list is written as a root element with no children, which Load turns back into the
    /// defaults.
    /// </summary>
    public static void Save(string? rootPath, IEnumerable<string> roleTitles)
    {
        var filePath = GetFilePath(rootPath)
            ?? throw new InvalidOperationException("A save path is required before project team role titles can be persisted.");

        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        var roles = roleTitles
            .Select(title => title.Trim())
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(title => title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var document = new XDocument(
            new XElement(
                "ProjectTeamRoleTitles",
                XmlFileVersion.CreateAttributes(),
                roles.Select(title => new XElement("RoleTitle", title))));

        document.Save(filePath);
    }

    public static string? GetFilePath(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return null;
        }

        return Path.Combine(rootPath, FileName);
    }
}
