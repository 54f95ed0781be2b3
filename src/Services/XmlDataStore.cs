using System.Globalization;
using System.IO;
using System.Xml.Linq;
using ProjectManager.Models;

namespace ProjectManager.Services;

/// <summary>
/// Saves and loads the program's data in XML files in the style of Parameters: one child element
/// per property, invariant culture, enums by name, dates as "O" text in UTC, references as Ids that
/// are linked to the same instances again on load, and reads that fall back to defaults. Save
/// path: Organisations/&lt;Id:N&gt;.xml (one per organisation with its contacts and addresses),
/// programmes.xml, financial-years.xml and recent-projects.xml. Project folder: project.xml (the
/// project and all it owns except purchase orders), audit.xml, purchase-orders.xml (with their
/// invoices) and Backups/. Touches no WPF object, so saves may run off the UI thread.
/// </summary>
public static class XmlDataStore
{
    private const string ProjectFileName = "project.xml";
    private const string AuditFileName = "audit.xml";
    private const string PurchaseOrdersFileName = "purchase-orders.xml";
    private const string BackupsFolderName = "Backups";
    private const string BackupFilePrefix = "project-";
    private const string BackupTimeFormat = "yyyyMMdd-HHmmss-fffffff";
    private const string OrganisationsFolderName = "Organisations";
    private const string ProgrammesFileName = "programmes.xml";
    private const string FinancialYearsFileName = "financial-years.xml";
    private const string RecentProjectsFileName = "recent-projects.xml";

    /// <summary>
    /// True when any file of this store exists in savePath; the role titles file and logs don't
    /// count.
    /// </summary>
    public static bool HasPersistedData(string savePath)
    {
        var organisationsFolder = Path.Combine(savePath, OrganisationsFolderName);
        return new[] { ProgrammesFileName, FinancialYearsFileName, RecentProjectsFileName }
                .Any(fileName => File.Exists(Path.Combine(savePath, fileName)))
            || (Directory.Exists(organisationsFolder) && Directory.EnumerateFiles(organisationsFolder, "*.xml").Any());
    }

    /// <summary>
    /// Organisations come back sorted by name. Each listed project folder is loaded as
    /// MainViewModel.OpenProjectFolder loads one; a folder that is gone or has no project.xml is
    /// skipped, so the program still starts.
    /// </summary>
    public static ApplicationData Load(string savePath, Parameters parameters)
    {
        var organisationsFolder = Path.Combine(savePath, OrganisationsFolderName);
        var data = new ApplicationData
        {
            Parameters = parameters,
            Organisations = Directory.Exists(organisationsFolder)
                ? Directory.GetFiles(organisationsFolder, "*.xml")
                    .Select(path => ReadOrganisation(LoadRoot(path, "Organisation")!))
                    .OrderBy(organisation => organisation.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : [],
            Programmes = Items(LoadRoot(Path.Combine(savePath, ProgrammesFileName), "Programmes"), "Programme")
                .Select(ReadProgramme)
                .ToList(),
            FinancialYears = Items(LoadRoot(Path.Combine(savePath, FinancialYearsFileName), "FinancialYears"), "FinancialYear")
                .Select(ReadFinancialYear)
                .ToList()
        };

        foreach (var folder in Items(LoadRoot(Path.Combine(savePath, RecentProjectsFileName), "RecentProjects"), "ProjectFolder")
            .Select(element => element.Value)
            .Where(folder => File.Exists(Path.Combine(folder, ProjectFileName))))
        {
            var project = LoadProjectDefinition(folder, data.Organisations, data.Programmes);
            LoadProjectOrganisationData(project, data.Organisations, data.FinancialYears);
            data.Projects.Add(project);
        }

        return data;
    }

    /// <summary>
    /// Saves every project first (one without a folder gets SavePath/Projects/&lt;safe name&gt;_&lt;Id:N&gt;,
    /// as MainViewModel.SaveProject does), so the recent-projects list written next names them all.
    /// </summary>
    public static void Save(string savePath, ApplicationData data)
    {
        foreach (var project in data.Projects)
        {
            SaveProjectDefinition(
                project.StorageFolderPath ?? Path.Combine(savePath, "Projects", GetSafeDirectoryName(project)),
                project,
                updateStoragePath: true,
                Math.Max(1, data.Parameters.ProjectBackupRetentionCount),
                Math.Max(0, data.Parameters.ProjectBackupIntervalMinutes));
        }

        SaveNonProjectData(savePath, data);
    }

    /// <summary>
    /// Writes organisations, programmes, financial years and the recent-projects list, and deletes
    /// the files of organisations no longer in data. Project folders are not written.
    /// </summary>
    public static void SaveNonProjectData(string savePath, ApplicationData data)
    {
        var organisationsFolder = Path.Combine(savePath, OrganisationsFolderName);
        SaveOrganisations(organisationsFolder, data.Organisations, data.Projects);
        var keptFileNames = data.Organisations
            .Select(GetOrganisationFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.GetFiles(organisationsFolder, "*.xml").Where(path => !keptFileNames.Contains(Path.GetFileName(path))))
        {
            File.Delete(path);
        }

        SaveFile(Path.Combine(savePath, ProgrammesFileName), new XElement("Programmes", data.Programmes.Select(WriteProgramme)));
        SaveFile(Path.Combine(savePath, FinancialYearsFileName), new XElement("FinancialYears", data.FinancialYears.Select(WriteFinancialYear)));
        SaveRecentProjects(savePath, data.Projects);
    }

    /// <summary>
    /// Writes the given organisations and deletes none. The projects are not needed here: their
    /// purchase orders are saved in their own folders.
    /// </summary>
    public static void SaveOrganisations(string organisationsFolder, IEnumerable<Organisation> organisations, IEnumerable<Project> projects)
    {
        Directory.CreateDirectory(organisationsFolder);
        foreach (var organisation in organisations)
        {
            SaveFile(Path.Combine(organisationsFolder, GetOrganisationFileName(organisation)), WriteOrganisation(organisation));
        }
    }

    /// <summary>
    /// Lists the folders of the projects that have one; Load opens them again.
    /// </summary>
    public static void SaveRecentProjects(string savePath, IEnumerable<Project> projects)
    {
        SaveFile(Path.Combine(savePath, RecentProjectsFileName), new XElement("RecentProjects", projects
            .Where(project => !string.IsNullOrWhiteSpace(project.StorageFolderPath))
            .Select(project => new XElement("ProjectFolder", project.StorageFolderPath))));
    }

    public static void DeleteLegacySuppliersDirectory(string savePath)
    {
        var path = Path.Combine(savePath, "Suppliers");
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Reads project.xml and audit.xml into a new project with StorageFolderPath set; programme
    /// and contacts are linked to the given instances, and an unknown Id gives null. Purchase
    /// orders follow in LoadProjectOrganisationData.
    /// </summary>
    public static Project LoadProjectDefinition(string projectFolder, IEnumerable<Organisation> organisations, IEnumerable<ProjectProgramme> programmes)
    {
        var path = Path.Combine(projectFolder, ProjectFileName);
        var root = LoadRoot(path, "Project")
            ?? throw new FileNotFoundException($"The folder '{projectFolder}' holds no project: {ProjectFileName} is missing.", path);
        var project = new Project
        {
            Id = ReadId(root),
            Name = ReadText(root, "Name"),
            Description = ReadNullableText(root, "Description"),
            Active = ReadBool(root, "Active", true),
            Programme = Find(root.Element("ProgrammeId"), ById(programmes)),
            StartDate = ReadDateOnly(root, "StartDate"),
            Duration = ReadDecimal(root, "Duration") ?? 0m,
            DurationUnit = ReadEnum(root, "DurationUnit", DurationUnit.Days),
            StorageFolderPath = projectFolder
        };
        ReadProjectContent(root, projectFolder, project, organisations);
        return project;
    }

    /// <summary>
    /// Reads purchase-orders.xml from the project's folder, linking organisations and financial
    /// periods to the given instances.
    /// </summary>
    public static void LoadProjectOrganisationData(Project project, IEnumerable<Organisation> organisations, IEnumerable<FinancialYear> financialYears)
    {
        ReadPurchaseOrders(project.StorageFolderPath, project, organisations, financialYears.SelectMany(year => year.FinancialPeriods));
    }

    /// <summary>
    /// Fills a new project from whatever project files its folder already holds; an empty folder
    /// changes nothing. The project keeps its own Id and the fields set in the project dialog,
    /// team members included when it has any. No financial years are given, so invoice periods are
    /// left unset.
    /// </summary>
    public static void LoadProjectFiles(string projectFolder, Project project, IEnumerable<Organisation> organisations)
    {
        ReadProjectContent(LoadRoot(Path.Combine(projectFolder, ProjectFileName), "Project"), projectFolder, project, organisations);
        ReadPurchaseOrders(projectFolder, project, organisations, []);
    }

    /// <summary>
    /// Writes project.xml, audit.xml and purchase-orders.xml, creating the folder. The old
    /// project.xml is first copied into Backups/ when the newest backup is at least
    /// backupIntervalMinutes old (0: every save), and only the newest backupRetentionCount backups
    /// are kept. StorageFolderPath is set only when updateStoragePath, so Save As leaves it.
    /// </summary>
    public static void SaveProjectDefinition(string projectFolder, Project project, bool updateStoragePath, int backupRetentionCount, int backupIntervalMinutes)
    {
        Directory.CreateDirectory(projectFolder);
        BackUpProjectFile(projectFolder, backupRetentionCount, backupIntervalMinutes);
        SaveFile(Path.Combine(projectFolder, ProjectFileName), WriteProject(project));
        SaveFile(Path.Combine(projectFolder, AuditFileName), WriteAuditEntries(project));
        SaveFile(Path.Combine(projectFolder, PurchaseOrdersFileName), new XElement("PurchaseOrders", project.PurchaseOrders.Select(WritePurchaseOrder)));
        if (updateStoragePath)
        {
            project.StorageFolderPath = projectFolder;
        }
    }

    /// <summary>
    /// Rewrites only audit.xml. A project without a folder has never been saved; its entries are
    /// written with it on its first save.
    /// </summary>
    public static void SaveProjectAuditEntries(Project project)
    {
        if (!string.IsNullOrWhiteSpace(project.StorageFolderPath))
        {
            SaveFile(Path.Combine(project.StorageFolderPath, AuditFileName), WriteAuditEntries(project));
        }
    }

    /// <summary>
    /// Backups are named project-&lt;UTC time&gt;.xml, so name order is age order and the newest
    /// backup's age comes from its name.
    /// </summary>
    private static void BackUpProjectFile(string projectFolder, int retentionCount, int intervalMinutes)
    {
        var projectPath = Path.Combine(projectFolder, ProjectFileName);
        if (!File.Exists(projectPath))
        {
            return;
        }

        var backupFolder = Path.Combine(projectFolder, BackupsFolderName);
        Directory.CreateDirectory(backupFolder);
        var backups = Directory.GetFiles(backupFolder, $"{BackupFilePrefix}*.xml").Order(StringComparer.Ordinal).ToList();
        var now = DateTime.UtcNow;
        if (backups.Count == 0
            || !DateTime.TryParseExact(Path.GetFileNameWithoutExtension(backups[^1])[BackupFilePrefix.Length..], BackupTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var newest)
            || now - newest >= TimeSpan.FromMinutes(intervalMinutes))
        {
            var backupPath = Path.Combine(backupFolder, $"{BackupFilePrefix}{now.ToString(BackupTimeFormat, CultureInfo.InvariantCulture)}.xml");
            File.Copy(projectPath, backupPath, overwrite: true);
            backups.Add(backupPath);
        }

        foreach (var path in backups.Take(backups.Count - retentionCount))
        {
            File.Delete(path);
        }
    }

    private static XElement WriteProject(Project project) => new("Project",
        new XElement("Id", project.Id),
        new XElement("Name", project.Name),
        new XElement("Description", project.Description),
        new XElement("Active", project.Active),
        new XElement("ProgrammeId", project.Programme?.Id),
        new XElement("StartDate", Format(project.StartDate)),
        new XElement("Duration", project.Duration),
        new XElement("DurationUnit", project.DurationUnit),
        new XElement("BudgetCategories", project.BudgetCategories.Select(category => new XElement("BudgetCategory",
            new XElement("Id", category.Id),
            new XElement("Name", category.Name),
            new XElement("Description", category.Description),
            new XElement("IsActive", category.IsActive)))),
        new XElement("BudgetItems", project.BudgetItems.Select(item => new XElement("BudgetItem",
            new XElement("Id", item.Id),
            new XElement("CategoryId", item.Category?.Id),
            new XElement("Description", item.Description),
            new XElement("Amount", item.Amount),
            new XElement("Rate", item.Rate),
            new XElement("Quantity", item.Quantity),
            new XElement("TransactionDate", Format(item.TransactionDate))))),
        new XElement("TeamMembers", project.TeamMembers.Select(member => new XElement("TeamMember",
            new XElement("Id", member.Id),
            new XElement("ContactId", member.Contact?.Id),
            new XElement("RoleTitle", member.RoleTitle),
            new XElement("SendTaskAllocationEmails", member.SendTaskAllocationEmails)))),
        new XElement("RiskCategories", project.RiskCategories.Select(category => new XElement("RiskCategory",
            new XElement("Id", category.Id),
            new XElement("Name", category.Name)))),
        new XElement("Risks", project.Risks.Select(WriteRisk)),
        new XElement("Tasks", project.Tasks.Select(WriteTask)));

    /// <summary>
    /// Fills the project's lists from a project.xml root (none: only the audit entries) and from
    /// audit.xml. Team members are read only when the project has none.
    /// </summary>
    private static void ReadProjectContent(XElement? root, string projectFolder, Project project, IEnumerable<Organisation> organisations)
    {
        var contacts = ById(organisations.SelectMany(organisation => organisation.Contacts));
        project.BudgetCategories.AddRange(Items(root?.Element("BudgetCategories"), "BudgetCategory").Select(element => new BudgetCategory
        {
            Id = ReadId(element),
            Project = project,
            Name = ReadText(element, "Name"),
            Description = ReadNullableText(element, "Description"),
            IsActive = ReadBool(element, "IsActive", true)
        }));
        var budgetCategories = ById(project.BudgetCategories);
        project.BudgetItems.AddRange(Items(root?.Element("BudgetItems"), "BudgetItem").Select(element => new BudgetItem
        {
            Id = ReadId(element),
            Project = project,
            Category = Find(element.Element("CategoryId"), budgetCategories),
            Description = ReadNullableText(element, "Description"),
            Amount = ReadDecimal(element, "Amount") ?? 0m,
            Rate = ReadDecimal(element, "Rate"),
            Quantity = ReadDecimal(element, "Quantity"),
            TransactionDate = ReadDateTime(element, "TransactionDate")
        }));
        var budgetItems = ById(project.BudgetItems);
        if (project.TeamMembers.Count == 0)
        {
            project.TeamMembers.AddRange(Items(root?.Element("TeamMembers"), "TeamMember").Select(element => new ProjectTeamMember
            {
                Id = ReadId(element),
                Project = project,
                Contact = Find(element.Element("ContactId"), contacts),
                RoleTitle = ReadText(element, "RoleTitle"),
                SendTaskAllocationEmails = ReadBool(element, "SendTaskAllocationEmails", true)
            }));
        }

        project.RiskCategories.AddRange(Items(root?.Element("RiskCategories"), "RiskCategory").Select(element => new RiskCategory
        {
            Id = ReadId(element),
            Name = ReadText(element, "Name")
        }));
        var riskCategories = ById(project.RiskCategories);
        project.Risks.AddRange(Items(root?.Element("Risks"), "Risk").Select(element => ReadRisk(element, project, riskCategories)));

        // Parents and predecessors may name any task of the file, so they are linked once all
        // tasks exist.
        var taskElements = Items(root?.Element("Tasks"), "Task").ToList();
        var tasks = taskElements.Select(element => ReadTask(element, project, contacts, budgetCategories, budgetItems)).ToList();
        project.Tasks.AddRange(tasks);
        var tasksById = ById(tasks);
        foreach (var (task, element) in tasks.Zip(taskElements))
        {
            task.ParentTask = Find(element.Element("ParentTaskId"), tasksById);
            task.Predecessors.AddRange(Items(element.Element("Predecessors"), "TaskId")
                .Select(idElement => Find(idElement, tasksById))
                .OfType<ProjectTask>());
        }

        project.AuditEntries.AddRange(Items(LoadRoot(Path.Combine(projectFolder, AuditFileName), "AuditEntries"), "AuditEntry")
            .Select(element => new ProjectAuditEntry
            {
                Timestamp = ReadDateTime(element, "Timestamp") ?? default,
                Action = ReadEnum(element, "Action", ProjectTaskAuditAction.Edited),
                ProjectId = ReadGuid(element, "ProjectId") ?? Guid.Empty,
                ProjectName = ReadText(element, "ProjectName"),
                TaskId = ReadGuid(element, "TaskId") ?? Guid.Empty,
                TaskName = ReadText(element, "TaskName")
            }));
    }

    private static XElement WriteAuditEntries(Project project) => new("AuditEntries",
        project.AuditEntries.Select(entry => new XElement("AuditEntry",
            new XElement("Timestamp", Format(entry.Timestamp)),
            new XElement("Action", entry.Action),
            new XElement("ProjectId", entry.ProjectId),
            new XElement("ProjectName", entry.ProjectName),
            new XElement("TaskId", entry.TaskId),
            new XElement("TaskName", entry.TaskName))));

    private static XElement WriteTask(ProjectTask task) => new("Task",
        new XElement("Id", task.Id),
        new XElement("TaskType", task.TaskType),
        new XElement("Name", task.Name),
        new XElement("Description", task.Description),
        new XElement("NoteContent", task.NoteContent),
        new XElement("IsCompleted", task.IsCompleted),
        new XElement("CompletedDate", Format(task.CompletedDate)),
        new XElement("Wbs", task.Wbs),
        new XElement("Moscow", task.Moscow),
        new XElement("Priority", task.Priority),
        new XElement("GanttBarColor", task.GanttBarColor),
        new XElement("StartDate", Format(task.StartDate)),
        new XElement("FinishDate", Format(task.FinishDate)),
        new XElement("AnticipatedStartDate", Format(task.AnticipatedStartDate)),
        new XElement("AnticipatedEndDate", Format(task.AnticipatedEndDate)),
        new XElement("StartDateCalculationDetails", task.StartDateCalculationDetails),
        new XElement("Duration", task.Duration),
        new XElement("DurationUnit", task.DurationUnit),
        new XElement("ParentTaskId", task.ParentTask?.Id),
        new XElement("Predecessors", task.Predecessors.Select(predecessor => new XElement("TaskId", predecessor.Id))),
        new XElement("AssignedToId", task.AssignedTo?.Id),
        new XElement("BudgetCategoryId", task.BudgetCategory?.Id),
        new XElement("BudgetItemId", task.BudgetItem?.Id));

    /// <summary>
    /// Parent and predecessors are linked by ReadProjectContent.
    /// </summary>
    private static ProjectTask ReadTask(
        XElement element,
        Project project,
        Dictionary<Guid, Contact> contacts,
        Dictionary<Guid, BudgetCategory> budgetCategories,
        Dictionary<Guid, BudgetItem> budgetItems) => new()
    {
        Project = project,
        Id = ReadId(element),
        TaskType = ReadEnum(element, "TaskType", ProjectTaskType.Standard),
        Name = ReadText(element, "Name"),
        Description = ReadNullableText(element, "Description"),
        NoteContent = ReadNullableText(element, "NoteContent"),
        IsCompleted = ReadBool(element, "IsCompleted", false),
        CompletedDate = ReadDateOnly(element, "CompletedDate"),
        Wbs = ReadText(element, "Wbs", "0"),
        Moscow = ReadEnum(element, "Moscow", MoscowPriority.Should),
        Priority = ReadInt(element, "Priority", 0),
        GanttBarColor = TaskPriorityColor.Normalize(ReadText(element, "GanttBarColor")),
        StartDate = ReadDateOnly(element, "StartDate"),
        FinishDate = ReadDateOnly(element, "FinishDate"),
        AnticipatedStartDate = ReadDateOnly(element, "AnticipatedStartDate"),
        AnticipatedEndDate = ReadDateOnly(element, "AnticipatedEndDate"),
        StartDateCalculationDetails = ReadText(element, "StartDateCalculationDetails"),
        Duration = ReadDecimal(element, "Duration") ?? 0m,
        DurationUnit = ReadEnum(element, "DurationUnit", DurationUnit.Days),
        AssignedTo = Find(element.Element("AssignedToId"), contacts),
        BudgetCategory = Find(element.Element("BudgetCategoryId"), budgetCategories),
        BudgetItem = Find(element.Element("BudgetItemId"), budgetItems)
    };

    private static XElement WriteRisk(ProjectRisk risk) => new("Risk",
        new XElement("Id", risk.Id),
        new XElement("RiskReference", risk.RiskReference),
        new XElement("DateRegistered", Format(risk.DateRegistered)),
        new XElement("Description", risk.Description),
        new XElement("CategoryId", risk.Category?.Id),
        new XElement("Probability", risk.Probability),
        new XElement("Impact", risk.Impact),
        new XElement("Action", risk.Action),
        new XElement("ReviewDate", Format(risk.ReviewDate)),
        new XElement("IsClosed", risk.IsClosed),
        new XElement("ClosedDate", Format(risk.ClosedDate)),
        new XElement("RiskActions", risk.RiskActions.Select(action => new XElement("RiskAction",
            new XElement("Id", action.Id),
            new XElement("Date", Format(action.Date)),
            new XElement("Description", action.Description),
            new XElement("Comments", action.Comments)))));

    private static ProjectRisk ReadRisk(XElement element, Project project, Dictionary<Guid, RiskCategory> riskCategories)
    {
        var risk = new ProjectRisk
        {
            Id = ReadId(element),
            Project = project,
            RiskReference = ReadText(element, "RiskReference"),
            DateRegistered = ReadDateTime(element, "DateRegistered") ?? DateTime.Today,
            Description = ReadText(element, "Description"),
            Category = Find(element.Element("CategoryId"), riskCategories),
            Probability = ReadInt(element, "Probability", 1),
            Impact = ReadInt(element, "Impact", 1),
            Action = ReadEnum(element, "Action", RiskActionType.Reduce),
            ReviewDate = ReadDateTime(element, "ReviewDate") ?? DateTime.Today,
            IsClosed = ReadBool(element, "IsClosed", false),
            ClosedDate = ReadDateTime(element, "ClosedDate")
        };
        risk.RiskActions.AddRange(Items(element.Element("RiskActions"), "RiskAction").Select(action => new ProjectRiskAction
        {
            Id = ReadId(action),
            Date = ReadDateTime(action, "Date") ?? DateTime.Today,
            Description = ReadText(action, "Description"),
            Comments = ReadNullableText(action, "Comments")
        }));
        return risk;
    }

    private static XElement WritePurchaseOrder(PurchaseOrder purchaseOrder) => new("PurchaseOrder",
        new XElement("Id", purchaseOrder.Id),
        new XElement("PoNumber", purchaseOrder.PoNumber),
        new XElement("OrganisationId", purchaseOrder.Organisation?.Id),
        new XElement("BudgetCategoryId", purchaseOrder.BudgetCategory?.Id),
        new XElement("BudgetItemId", purchaseOrder.BudgetItem?.Id),
        new XElement("Amount", purchaseOrder.Amount),
        new XElement("Date", Format(purchaseOrder.Date)),
        new XElement("Invoices", purchaseOrder.Invoices.Select(invoice => new XElement("Invoice",
            new XElement("Id", invoice.Id),
            new XElement("InvoiceNumber", invoice.InvoiceNumber),
            new XElement("Amount", invoice.Amount),
            new XElement("IsApproved", invoice.IsApproved),
            new XElement("DueDate", Format(invoice.DueDate)),
            new XElement("DeliveryDate", Format(invoice.DeliveryDate)),
            new XElement("BudgetItemId", invoice.BudgetItem?.Id),
            new XElement("PeriodReceivedId", invoice.PeriodReceived?.Id),
            new XElement("PeriodPaymentId", invoice.PeriodPayment?.Id)))));

    /// <summary>
    /// Each order goes into its resolved budget category's list, else into ProjectPurchaseOrders,
    /// as the project view places a new one.
    /// </summary>
    private static void ReadPurchaseOrders(string projectFolder, Project project, IEnumerable<Organisation> organisations, IEnumerable<FinancialPeriod> financialPeriods)
    {
        var organisationsById = ById(organisations);
        var periods = ById(financialPeriods);
        var budgetCategories = ById(project.BudgetCategories);
        var budgetItems = ById(project.BudgetItems);
        foreach (var element in Items(LoadRoot(Path.Combine(projectFolder, PurchaseOrdersFileName), "PurchaseOrders"), "PurchaseOrder"))
        {
            var purchaseOrder = new PurchaseOrder
            {
                Id = ReadId(element),
                Project = project,
                PoNumber = ReadText(element, "PoNumber"),
                Organisation = Find(element.Element("OrganisationId"), organisationsById),
                BudgetCategory = Find(element.Element("BudgetCategoryId"), budgetCategories),
                BudgetItem = Find(element.Element("BudgetItemId"), budgetItems),
                Amount = ReadDecimal(element, "Amount") ?? 0m,
                Date = ReadDateTime(element, "Date") ?? default
            };
            purchaseOrder.Invoices.AddRange(Items(element.Element("Invoices"), "Invoice").Select(invoice => new OrganisationInvoice
            {
                Id = ReadId(invoice),
                PurchaseOrder = purchaseOrder,
                InvoiceNumber = ReadText(invoice, "InvoiceNumber"),
                Amount = ReadDecimal(invoice, "Amount") ?? 0m,
                IsApproved = ReadBool(invoice, "IsApproved", false),
                DueDate = ReadDateTime(invoice, "DueDate") ?? default,
                DeliveryDate = ReadDateTime(invoice, "DeliveryDate") ?? default,
                BudgetItem = Find(invoice.Element("BudgetItemId"), budgetItems),
                PeriodReceived = Find(invoice.Element("PeriodReceivedId"), periods),
                PeriodPayment = Find(invoice.Element("PeriodPaymentId"), periods)
            }));
            (purchaseOrder.ResolvedBudgetCategory?.PurchaseOrders ?? project.ProjectPurchaseOrders).Add(purchaseOrder);
        }
    }

    private static XElement WriteOrganisation(Organisation organisation) => new("Organisation",
        new XElement("Id", organisation.Id),
        new XElement("Name", organisation.Name),
        new XElement("Email", organisation.Email),
        new XElement("Phone", organisation.Phone),
        new XElement("Active", organisation.Active),
        new XElement("PrimaryContactId", organisation.PrimaryContact?.Id),
        new XElement("PrimaryAddressId", organisation.PrimaryAddress?.Id),
        new XElement("Addresses", organisation.Addresses.Select(address => new XElement("Address",
            new XElement("Id", address.Id),
            new XElement("Name", address.Name),
            new XElement("Line1", address.Line1),
            new XElement("Line2", address.Line2),
            new XElement("Line3", address.Line3),
            new XElement("PostcodeOrZip", address.PostcodeOrZip),
            new XElement("Active", address.Active)))),
        new XElement("Contacts", organisation.Contacts.Select(contact => new XElement("Contact",
            new XElement("Id", contact.Id),
            new XElement("Name", contact.Name),
            new XElement("FirstName", contact.FirstName),
            new XElement("LastName", contact.LastName),
            new XElement("FullName", contact.FullName),
            new XElement("Email", contact.Email),
            new XElement("Phone", contact.Phone),
            new XElement("AddressId", contact.Address?.Id),
            new XElement("Active", contact.Active)))));

    private static Organisation ReadOrganisation(XElement element)
    {
        var organisation = new Organisation
        {
            Id = ReadId(element),
            Name = ReadText(element, "Name"),
            Email = ReadNullableText(element, "Email"),
            Phone = ReadNullableText(element, "Phone"),
            Active = ReadBool(element, "Active", true)
        };
        organisation.Addresses.AddRange(Items(element.Element("Addresses"), "Address").Select(address => new Address
        {
            Id = ReadId(address),
            Name = ReadText(address, "Name"),
            Line1 = ReadNullableText(address, "Line1"),
            Line2 = ReadNullableText(address, "Line2"),
            Line3 = ReadNullableText(address, "Line3"),
            PostcodeOrZip = ReadNullableText(address, "PostcodeOrZip"),
            Active = ReadBool(address, "Active", true)
        }));
        var addresses = ById(organisation.Addresses);
        organisation.Contacts.AddRange(Items(element.Element("Contacts"), "Contact").Select(contact => new Contact
        {
            Id = ReadId(contact),
            Name = ReadText(contact, "Name"),
            FirstName = ReadNullableText(contact, "FirstName"),
            LastName = ReadNullableText(contact, "LastName"),
            FullName = ReadNullableText(contact, "FullName"),
            Email = ReadNullableText(contact, "Email"),
            Phone = ReadNullableText(contact, "Phone"),
            Address = Find(contact.Element("AddressId"), addresses),
            Active = ReadBool(contact, "Active", true)
        }));
        organisation.PrimaryContact = Find(element.Element("PrimaryContactId"), ById(organisation.Contacts));
        organisation.PrimaryAddress = Find(element.Element("PrimaryAddressId"), addresses);
        return organisation;
    }

    private static XElement WriteProgramme(ProjectProgramme programme) => new("Programme",
        new XElement("Id", programme.Id),
        new XElement("Name", programme.Name));

    private static ProjectProgramme ReadProgramme(XElement element) => new()
    {
        Id = ReadId(element),
        Name = ReadText(element, "Name")
    };

    private static XElement WriteFinancialYear(FinancialYear year) => new("FinancialYear",
        new XElement("Id", year.Id),
        new XElement("Year", year.Year),
        new XElement("FinancialPeriods", year.FinancialPeriods.Select(period => new XElement("FinancialPeriod",
            new XElement("Id", period.Id),
            new XElement("Period", period.Period),
            new XElement("StartDate", Format(period.StartDate)),
            new XElement("EndDate", Format(period.EndDate))))));

    private static FinancialYear ReadFinancialYear(XElement element)
    {
        var year = new FinancialYear { Id = ReadId(element), Year = ReadText(element, "Year") };
        year.FinancialPeriods.AddRange(Items(element.Element("FinancialPeriods"), "FinancialPeriod").Select(period => new FinancialPeriod
        {
            Id = ReadId(period),
            Year = year,
            Period = ReadText(period, "Period"),
            StartDate = ReadDateTime(period, "StartDate") ?? default,
            EndDate = ReadDateTime(period, "EndDate") ?? default
        }));
        return year;
    }

    private static string GetOrganisationFileName(Organisation organisation) => $"{organisation.Id:N}.xml";

    /// <summary>
    /// Invalid file-name characters become '_'. A blank result becomes "item", and the Id in N
    /// format (32 hex digits) is appended so projects with the same name get different folders.
    /// Example: a name containing ':' gets '_' in its place, followed by "_" and the Id.
    /// </summary>
    internal static string GetSafeDirectoryName(Project project)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeName = new string((project.Name ?? string.Empty)
            .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
            .ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "item";
        }

        return $"{safeName}_{project.Id:N}";
    }

    /// <summary>
    /// Adds the version attributes and replaces the whole file, creating its folder.
    /// </summary>
    private static void SaveFile(string path, XElement root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        root.Add(XmlFileVersion.CreateAttributes());
        new XDocument(root).Save(path);
    }

    /// <summary>
    /// Null for a missing file. As in Parameters.Load, malformed XML throws from XDocument.Load
    /// and a missing root throws InvalidDataException.
    /// </summary>
    private static XElement? LoadRoot(string path, string rootName) =>
        File.Exists(path)
            ? XDocument.Load(path).Element(rootName) ?? throw new InvalidDataException($"The file '{path}' has no {rootName} root element.")
            : null;

    private static IEnumerable<XElement> Items(XElement? list, string itemName) => list?.Elements(itemName) ?? [];

    /// <summary>
    /// The first of several items with the same Id wins.
    /// </summary>
    private static Dictionary<Guid, T> ById<T>(IEnumerable<T> items) where T : EntityBase =>
        items.DistinctBy(item => item.Id).ToDictionary(item => item.Id);

    /// <summary>
    /// Null for a missing element, an empty or bad Id, or an Id not among the items.
    /// </summary>
    private static T? Find<T>(XElement? idElement, Dictionary<Guid, T> items) where T : class =>
        Guid.TryParse((string?)idElement, out var id) && items.TryGetValue(id, out var item) ? item : null;

    private static string? Format(DateTime? value) => value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static string? Format(DateOnly? value) => value?.ToString("O", CultureInfo.InvariantCulture);

    private static Guid ReadId(XElement element) => ReadGuid(element, "Id") ?? Guid.NewGuid();

    private static Guid? ReadGuid(XElement element, string name) =>
        Guid.TryParse((string?)element.Element(name), out var value) ? value : null;

    private static string ReadText(XElement element, string name, string fallback = "") =>
        (string?)element.Element(name) ?? fallback;

    /// <summary>
    /// Empty or whitespace-only text reads as null, like the null that Save writes as an empty
    /// element.
    /// </summary>
    private static string? ReadNullableText(XElement element, string name) =>
        (string?)element.Element(name) is { } text && !string.IsNullOrWhiteSpace(text) ? text : null;

    private static bool ReadBool(XElement element, string name, bool fallback) =>
        bool.TryParse((string?)element.Element(name), out var value) ? value : fallback;

    private static int ReadInt(XElement element, string name, int fallback) =>
        int.TryParse((string?)element.Element(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static decimal? ReadDecimal(XElement element, string name) =>
        decimal.TryParse((string?)element.Element(name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Gives local time: the UTC text Save writes is converted back, and text without an offset
    /// is taken as local.
    /// </summary>
    private static DateTime? ReadDateTime(XElement element, string name) =>
        DateTime.TryParse((string?)element.Element(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value) ? value : null;

    private static DateOnly? ReadDateOnly(XElement element, string name) =>
        DateOnly.TryParse((string?)element.Element(name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

    /// <summary>
    /// Matching ignores case, as in Parameters.
    /// </summary>
    private static T ReadEnum<T>(XElement element, string name, T fallback) where T : struct, Enum =>
        Enum.TryParse((string?)element.Element(name), true, out T value) ? value : fallback;
}
