/*
 * These tests round-trip application settings through files: the Parameters XML file, saved team
 * role titles and the error log. Each test instance gets its own temp directory, which Dispose
 * deletes with everything under it.
 */
using System.Xml.Linq;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a fresh instance for each test, so every test gets a new directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pm-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ParametersAndTaskPrioritiesSaveAndLoad()
    {
        // The "app" folder does not exist yet, so Save must succeed into a new directory. It is
        // also expected to create the SavePath folder.
        var path = Path.Combine(_root, "app", Parameters.ParameterFileName);
        var parameters = new Parameters
        {
            SavePath = Path.Combine(_root, "data"),
            ThemeName = "Dark",
            TaskNameWidth = 300.5,
            SmtpHost = "mail.test",
            AutoSaveDirtyProjects = true,
            LastUpdateCheckUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            DefaultTaskLeadTimeUnitValue = DurationUnit.Hours
        };
        // Clearing the defaults first leaves exactly one known definition to compare after
        // loading.
        parameters.TaskPriorityDefinitions.Clear();
        parameters.TaskPriorityDefinitions.Add(new TaskPriorityDefinition { Value = 2, Name = "High", Color = "#FF0000" });

        parameters.Save(path);
        var loaded = Parameters.Load(path);

        Assert.True(Directory.Exists(parameters.SavePath));
        // LastUpdateCheckUtc is converted with ToUniversalTime before comparing, so the kind Load
        // gives back doesn't matter. SmtpPassword was never set and is expected back as an empty
        // string, not null.
        Assert.Equal(
            (parameters.SavePath, "Dark", 300.5, "mail.test", true, parameters.LastUpdateCheckUtc, DurationUnit.Hours, string.Empty),
            (loaded.SavePath, loaded.ThemeName, loaded.TaskNameWidth, loaded.SmtpHost, loaded.AutoSaveDirtyProjects, loaded.LastUpdateCheckUtc?.ToUniversalTime(), loaded.DefaultTaskLeadTimeUnitValue, loaded.SmtpPassword));
        Assert.Equal(["High"], loaded.TaskPriorityDefinitions.Select(definition => definition.Name));

        // The saved XML is edited by hand to add entries that Load must filter out.
        var document = XDocument.Load(path);
        var priorities = document.Root!.Element("TaskPriorities")!;
        priorities.Add(
            new XElement("TaskPriority", new XElement("Value", "0"), new XElement("Name", "Zero")),
            new XElement("TaskPriority", new XElement("Value", "1"), new XElement("Name", " ")),
            new XElement("TaskPriority", new XElement("Value", "2"), new XElement("Name", "Second two")),
            new XElement("TaskPriority", new XElement("Value", "1"), new XElement("Name", "Low")));
        document.Save(path);

        // Tracing the expected result: value 0 is dropped, the blank name is dropped, the second
        // value 2 is dropped because "High" already holds it, and "Low" with value 1 is kept. The
        // list then sorts by value, giving Low before High.
        Assert.Equal(["Low", "High"], Parameters.Load(path).TaskPriorityDefinitions.Select(definition => definition.Name));
    }

    [Fact]
    public void TeamRoleTitlesSaveAndLoad()
    {
        // With nothing saved under the root, Load falls back to the catalog's default titles.
        Assert.Equal(ProjectTeamRoleCatalog.DefaultRoleTitles, ProjectTeamRoleStore.Load(_root));

        // " Sponsor" is trimmed and "sponsor" merges with it case-insensitively. The empty title
        // is dropped, and the rest sorts alphabetically.
        ProjectTeamRoleStore.Save(_root, [" Sponsor", "sponsor", "Analyst", ""]);

        Assert.Equal(["Analyst", "Sponsor"], ProjectTeamRoleStore.Load(_root));
        // A root that is only whitespace is rejected at save time.
        Assert.Throws<InvalidOperationException>(() => ProjectTeamRoleStore.Save(" ", ["Analyst"]));
    }

    [Fact]
    public void ErrorLogIsWrittenUnderTheGivenRoot()
    {
        ErrorLogWrittenEventArgs? logged = null;
        void OnLogged(object? sender, ErrorLogWrittenEventArgs e) => logged = e;
        // ErrorLogged is static, so the handler is removed in finally to keep it from firing
        // during other tests.
        ErrorLogService.ErrorLogged += OnLogged;
        try
        {
            ErrorLogService.Log(new InvalidOperationException("disk full"), "Saving project", _root);
        }
        finally
        {
            ErrorLogService.ErrorLogged -= OnLogged;
        }

        // The latest log under the root must be the file just written. It must match the event's
        // path, sit under the logs folder and contain the exception message.
        var path = ErrorLogService.GetLatestLogPath(_root);
        Assert.Equal(path, logged?.Path);
        Assert.Equal("Saving project", logged?.Context);
        Assert.StartsWith(ErrorLogService.GetLogsPath(_root), path);
        Assert.Contains("disk full", ErrorLogService.ReadLog(path!));
    }
}
