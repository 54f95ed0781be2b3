/*
 * These tests save application data through XmlDataStore and read it back, with
 * SampleDataService.Create reading the parameter file to get either sample data or data saved
 * earlier. The Describe helpers flatten an object graph into text, so a round trip compares by
 * value. Separate Contains and Same checks confirm that links point into the loaded collections
 * rather than to stray objects.
 */
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Tests;

/// <summary>
/// Each test works in its own temp folder, with a parameter file whose SavePath lies inside it.
/// </summary>
public sealed class XmlDataStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose removes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pm-store-").FullName;
    private readonly string _parameterFile;
    private readonly string _savePath;

    public XmlDataStoreTests()
    {
        _savePath = Path.Combine(_folder, "data");
        _parameterFile = Path.Combine(_folder, "parameters.xml");
        // The parameter file is written before each test so Create finds a SavePath inside the
        // temp folder.
        new Parameters { SavePath = _savePath }.Save(_parameterFile);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FirstStartGivesSampleDataAndRestartLoadsWhatWasSaved()
    {
        var first = SampleDataService.Create(_parameterFile);
        Assert.Equal(3, first.Projects.Count);
        // Creating the sample data does not write it, so nothing counts as persisted yet.
        Assert.False(XmlDataStore.HasPersistedData(_savePath));
        var campus = first.Projects[0];
        // The assignment and the audit entry appear in Describe, so the restart must bring back
        // these edits rather than regenerate fresh samples.
        campus.Tasks[1].AssignedTo = campus.TeamMembers[0].Contact;
        ProjectAuditLog.RecordTaskEvent(campus, campus.Tasks[1], ProjectTaskAuditAction.Edited);

        XmlDataStore.Save(_savePath, first);
        // Now that data is saved, Create is expected to load it instead of building samples.
        var second = SampleDataService.Create(_parameterFile);

        Assert.Equal(Describe(first), Describe(second));
        var contacts = second.Organisations.SelectMany(organisation => organisation.Contacts).ToList();
        var periods = second.FinancialYears.SelectMany(year => year.FinancialPeriods).ToList();
        var tasks = second.Projects.SelectMany(project => project.Tasks).ToList();
        // After loading, assignees, team contacts, parents, predecessors and invoice periods must
        // all be found in the loaded collections.
        Assert.Contains(second.Projects[0].Tasks[1].AssignedTo, contacts);
        Assert.All(second.Projects.SelectMany(project => project.TeamMembers), member => Assert.Contains(member.Contact, contacts));
        Assert.All(tasks.Where(task => task.ParentTask is not null), task => Assert.Contains(task.ParentTask, tasks));
        Assert.All(tasks.SelectMany(task => task.Predecessors), predecessor => Assert.Contains(predecessor, tasks));
        Assert.All(second.Projects.SelectMany(project => project.PurchaseOrders).SelectMany(order => order.Invoices), invoice =>
        {
            Assert.Contains(invoice.PeriodReceived, periods);
            Assert.Contains(invoice.PeriodPayment, periods);
        });
    }

    [Fact]
    public void SavedProjectReopensFromItsFolderAndAFolderWithoutProjectThrows()
    {
        var data = SampleDataService.Create(_parameterFile);
        var project = data.Projects[1];
        var folder = Path.Combine(_folder, "erp");

        // With updateStoragePath true, the project's StorageFolderPath becomes the folder. An
        // interval of 0 allows a backup on every save.
        XmlDataStore.SaveProjectDefinition(folder, project, updateStoragePath: true, backupRetentionCount: 1, backupIntervalMinutes: 0);
        var reopened = XmlDataStore.LoadProjectDefinition(folder, data.Organisations, data.Programmes);
        // The organisation-linked parts are resolved against the shared organisations and
        // financial years already in memory.
        XmlDataStore.LoadProjectOrganisationData(reopened, data.Organisations, data.FinancialYears);

        Assert.Equal((folder, folder), (project.StorageFolderPath, reopened.StorageFolderPath));
        Assert.Equal(Describe(project), Describe(reopened));
        // The reopened contact must be the existing instance from data.Organisations, not a copy
        // made while loading.
        Assert.Same(project.TeamMembers[0].Contact, reopened.TeamMembers[0].Contact);
        // The save path holds no project definition, so loading from it fails with
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => XmlDataStore.LoadProjectDefinition(_savePath, data.Organisations, data.Programmes));
    }

    [Fact]
    public void RemovedOrganisationStaysRemovedAndAddedProgrammeAndYearComeBack()
    {
        var data = SampleDataService.Create(_parameterFile);
        // A first save is made so the second save has earlier files to update. The second save
        // must drop the removed organisation and keep the new programme and year.
        XmlDataStore.SaveNonProjectData(_savePath, data);
        var removed = data.Organisations[3];
        data.Organisations.Remove(removed);
        data.Programmes.Add(new ProjectProgramme { Name = "Estates" });
        data.FinancialYears.Add(new FinancialYear { Year = "2040" });

        XmlDataStore.SaveNonProjectData(_savePath, data);
        var loaded = XmlDataStore.Load(_savePath, data.Parameters);

        // The Ids must match in the same order.
        Assert.Equal(data.Organisations.Select(organisation => organisation.Id), loaded.Organisations.Select(organisation => organisation.Id));
        Assert.Contains(loaded.Programmes, programme => programme.Name == "Estates");
        Assert.Contains(loaded.FinancialYears, year => year.Year == "2040");
    }

    [Fact]
    public void BackupsKeepTheNewestAndWaitForTheInterval()
    {
        var project = SampleDataService.Create(_parameterFile).Projects[0];
        var folder = Path.Combine(_folder, "campus");
        var backupFolder = Path.Combine(folder, "Backups");

        // The first save has no earlier project.xml to back up; the next three each make one.
        for (var save = 0; save < 4; save++)
        {
            // Retention 2 keeps two of the three backups made by these saves.
            XmlDataStore.SaveProjectDefinition(folder, project, updateStoragePath: true, backupRetentionCount: 2, backupIntervalMinutes: 0);
        }

        // Sorting the names makes the comparison independent of file enumeration order.
        var backups = Directory.GetFiles(backupFolder).Order().ToList();
        Assert.Equal(2, backups.Count);
        // The last backup was made moments ago, inside the 60-minute interval, so this save must
        // not add a backup or rotate the existing ones.
        XmlDataStore.SaveProjectDefinition(folder, project, updateStoragePath: true, backupRetentionCount: 2, backupIntervalMinutes: 60);
        Assert.Equal(backups, Directory.GetFiles(backupFolder).Order());
    }

    /// <summary>
    /// Dates appear as Ticks so round trips must keep exact times. Optional links use ?. so a
    /// missing link shows as empty text instead of throwing.
    /// </summary>
    private static string Describe(ApplicationData data) => string.Join("\n", data.Organisations
        .Select(organisation => $"{organisation.Id} {organisation.Name} {organisation.PrimaryContact?.DisplayName} {organisation.PrimaryAddress?.Formatted} "
            + string.Join(",", organisation.Contacts.Select(contact => $"{contact.DisplayName} {contact.Email} {contact.Address?.Name}")))
        .Concat(data.FinancialYears.SelectMany(year => year.FinancialPeriods).Select(period => $"{period.Year.Year} {period.Period} {period.StartDate.Ticks}"))
        .Concat(data.Projects.Select(Describe)));

    private static string Describe(Project project) => string.Join(" | ",
        $"{project.Id} {project.Name} {project.Programme?.Name} {project.StartDate} {project.Duration} {project.Active}",
        string.Join(",", project.Tasks.Select(task =>
            $"{task.Name}<{task.ParentTask?.Name}[{string.Join("+", task.Predecessors.Select(predecessor => predecessor.Name))}]@{task.AssignedTo?.DisplayName} {task.FinishDate} {task.IsCompleted}")),
        string.Join(",", project.Risks.Select(risk => $"{risk.RiskReference} {risk.Category?.Name} {risk.ReviewDate.Ticks} {risk.RiskActions.Single().Description}")),
        string.Join(",", project.BudgetItems.Select(item => $"{item.Category?.Name}:{item.Description}:{item.Amount}")),
        string.Join(",", project.TeamMembers.Select(member => $"{member.RoleTitle}:{member.Contact?.DisplayName}")),
        string.Join(",", project.AuditEntries.Select(entry => $"{entry.Action}:{entry.TaskName}:{entry.Timestamp.Ticks}")),
        string.Join(",", project.ProjectPurchaseOrders.Select(order => order.PoNumber)),
        string.Join(",", project.BudgetCategories.SelectMany(category => category.PurchaseOrders.Select(order =>
            $"{category.Name}:{order.PoNumber}:{order.Organisation?.Name}:{order.Amount}:{order.Date.Ticks}:"
            + string.Join("/", order.Invoices.Select(invoice => $"{invoice.InvoiceNumber} {invoice.BudgetItem?.Description} {invoice.PeriodReceived?.Period} {invoice.Amount}"))))));
}
