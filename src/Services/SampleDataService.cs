/*
 * Builds the ApplicationData the app starts with. When a save exists at the path named in the
 * parameter file, that data is loaded and its financial years are completed. Otherwise an
 * in-memory sample is built: projects with budgets, tasks and risks, one programme, organisations
 * with contacts and addresses, and a monthly financial year. The sample is then linked together
 * with team members, purchase orders and invoices. The order of steps in Create matters, because
 * the later seeding steps pick projects, organisations and financial periods by list position and
 * assume the earlier lists are already filled.
 */
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class SampleDataService
{
    /// <summary>
    /// Loads the parameters first, because their SavePath decides between the persisted branch and
    /// the sample branch, and they are stored on the result either way.
    /// </summary>
    public static ApplicationData Create(string parameterFilePath)
    {
        var parameters = Parameters.Load(parameterFilePath);

        // In the persisted branch nothing else is seeded. The loaded data is returned as it is,
        // apart from filling in its financial years.
        if (XmlDataStore.HasPersistedData(parameters.SavePath))
        {
            var loaded = XmlDataStore.Load(parameters.SavePath, parameters);
            // A save with no financial years gets the default current-year calendar. A save that
            // has years only gets any missing monthly periods added, and its existing periods are
            // left in place.
            if (loaded.FinancialYears.Count == 0)
            {
                loaded.FinancialYears.AddRange(CreateFinancialYears());
            }
            else
            {
                EnsureMonthlyFinancialPeriods(loaded.FinancialYears);
            }
            return loaded;
        }

        // Projects must exist before programmes, because CreateProgrammes attaches the active
        // projects to the programme it creates.
        var projects = CreateProjects();
        var programmes = CreateProgrammes(projects);

        var applicationData = new ApplicationData
        {
            Parameters = parameters,
            FinancialYears = CreateFinancialYears(),
            Programmes = programmes,
            Projects = projects,
            Organisations = CreateOrganisations()
        };

        // Both seeding calls run after the object is assembled. They index into the Projects,
        // Organisations and FinancialYears lists by position, so those lists must keep the order
        // their factory methods return.
        SeedProjectTeams(applicationData.Projects, applicationData.Organisations);
        SeedPurchaseOrdersAndInvoices(applicationData.Projects, applicationData.Organisations, applicationData.FinancialYears);

        return applicationData;
    }

    /// <summary>
    /// Creates three sample projects with budgets, tasks and risks. All dates are offsets from
    /// today, so the sample always sits around the current date. The return order (two active
    /// projects, then the inactive one) is relied on by the index-based team and purchase order
    /// seeding.
    /// </summary>
    private static List<Project> CreateProjects()
    {
        var today = DateTime.Today;

        var campusUpgrade = new Project
        {
            Name = "Campus Energy Upgrade",
            Description = "Lighting retrofit and smart controls across all buildings.",
            Active = true,
            StartDate = DateOnly.FromDateTime(today.AddDays(-14)),
            Duration = 45,
            DurationUnit = DurationUnit.Days
        };

        var erpPhaseTwo = new Project
        {
            Name = "ERP Phase 2",
            Description = "Rollout of procurement and finance modules.",
            Active = true,
            StartDate = DateOnly.FromDateTime(today.AddDays(-30)),
            Duration = 60,
            DurationUnit = DurationUnit.Days
        };

        var archiveDigitisation = new Project
        {
            Name = "Archive Digitisation",
            Description = "Scan and index historical records for self-service lookup.",
            Active = false,
            StartDate = DateOnly.FromDateTime(today.AddDays(-7)),
            Duration = 80,
            DurationUnit = DurationUnit.Days
        };

        // Each AddCategory call adds one category and two budget items. Purchase orders later read
        // these items by position, so the first amount drives the first order and the second
        // amount drives the second.
        AddCategory(campusUpgrade, "Capital Works", "Physical upgrades and installs", 42000m, "LED fittings and controllers", today, 16500m, "Distribution board upgrades");
        AddCategory(campusUpgrade, "Consultancy", "Technical design and commissioning", 9800m, "Energy modelling and reporting", today, 5400m, "Commissioning oversight");
        // The task tuples are, in order: name, description, completed, priority, finish date,
        // parent name, MoSCoW rating and predecessor names. Names are matched without regard to
        // case.
        AddTasks(
            campusUpgrade,
            ("Survey existing buildings", "Capture site conditions and access constraints.", false, 3, today.AddDays(10), null, MoscowPriority.Must, []),
            ("Audit admin block", "Complete lighting and controls audit for the admin block.", false, 2, today.AddDays(5), "Survey existing buildings", MoscowPriority.Should, ["Survey existing buildings"]),
            ("Audit science wing", "Validate distribution board capacity and switchgear age.", true, 2, today.AddDays(7), "Survey existing buildings", MoscowPriority.Could, ["Survey existing buildings"]),
            ("Install smart controls", "Coordinate device rollout and commissioning windows.", false, 4, today.AddDays(25), null, MoscowPriority.Must, ["Audit admin block", "Audit science wing"]),
            ("Commission control dashboards", "Verify schedules, scenes, and remote monitoring.", false, 3, today.AddDays(30), "Install smart controls", MoscowPriority.Should, ["Install smart controls"]));
        // The risk tuples are, in order: reference, description, category name, probability,
        // impact, action and review date.
        AddRisks(
            campusUpgrade,
            ("RISK-CAMP-001", "Long-lead control hardware may delay the building sequence.", "Delivery", 4, 4, RiskActionType.Reduce, today.AddDays(14)),
            ("RISK-CAMP-002", "Unexpected asbestos findings could pause install works.", "Health and Safety", 2, 5, RiskActionType.Prevent, today.AddDays(10)));

        AddCategory(erpPhaseTwo, "Software", "Licensing and subscriptions", 25500m, "Annual ERP module licences", today, 11400m, "Workflow automation add-on");
        AddCategory(erpPhaseTwo, "Training", "End-user and admin training", 6200m, "Finance team onboarding", today, 4800m, "Procurement team workshops");
        AddCategory(erpPhaseTwo, "Data Migration", "Import and mapping services", 13100m, "Legacy vendor master migration", today, 7600m, "Historical PO data validation");
        AddTasks(
            erpPhaseTwo,
            ("Design procurement workflow", "Finalize approvals, routing, and exception handling.", true, 4, today.AddDays(3), null, MoscowPriority.Must, []),
            ("Configure approval matrix", "Build the final delegation matrix in the ERP environment.", false, 3, today.AddDays(12), "Design procurement workflow", MoscowPriority.Should, ["Design procurement workflow"]),
            ("Migrate vendor master", "Move approved organisation data into the new platform.", false, 5, today.AddDays(18), null, MoscowPriority.Must, []),
            ("Validate historic PO import", "Spot-check converted purchase orders and invoice links.", false, 2, today.AddDays(22), "Migrate vendor master", MoscowPriority.Could, ["Migrate vendor master"]));
        AddRisks(
            erpPhaseTwo,
            ("RISK-ERP-001", "Legacy master data quality may create migration defects.", "Technical", 4, 5, RiskActionType.Reduce, today.AddDays(7)),
            ("RISK-ERP-002", "Business sign-off could slip due to training availability.", "Operational", 3, 3, RiskActionType.Accept, today.AddDays(12)));

        AddCategory(archiveDigitisation, "Operations", "Scanning operations", 7800m, "Temporary scanning contractors", today, 4300m, "Quality assurance checking");
        AddCategory(archiveDigitisation, "Storage", "Archive and backup storage", 3400m, "Cloud archive retention", today, 2800m, "Cold backup media rotation");
        AddTasks(
            archiveDigitisation,
            ("Prepare archive batches", "Sort, label, and prioritize boxes for scanning.", false, 2, today.AddDays(14), null, MoscowPriority.Should, []),
            ("Quality assurance pass", "Check indexing accuracy before publication.", false, 2, today.AddDays(21), "Prepare archive batches", MoscowPriority.Must, ["Prepare archive batches"]));
        AddRisks(
            archiveDigitisation,
            ("RISK-ARC-001", "Scanning throughput may fall below target if temporary staff turnover rises.", "Operational", 3, 4, RiskActionType.Transfer, today.AddDays(21)));

        // The third project is created with Active = false, so CreateProgrammes leaves it outside
        // the programme.
        return [campusUpgrade, erpPhaseTwo, archiveDigitisation];
    }

    /// <summary>
    /// Creates a single programme and sets it as the Programme of every active project. Inactive
    /// projects keep whatever Programme they already had, which for the sample is none.
    /// </summary>
    private static List<ProjectProgramme> CreateProgrammes(IReadOnlyList<Project> projects)
    {
        var programme = new ProjectProgramme
        {
            Name = "Operational Improvement"
        };

        foreach (var project in projects.Where(project => project.Active))
        {
            project.Programme = programme;
        }

        return [programme];
    }

    /// <summary>
    /// Adds a budget category to the project, then two budget items that both point to that
    /// category and project and share the same transaction date. The category is added before its
    /// items, so both appear in project.BudgetItems in call order.
    /// </summary>
    private static void AddCategory(Project project, string categoryName, string description, decimal amount1, string item1Description, DateTime date, decimal amount2, string item2Description)
    {
        var category = new BudgetCategory
        {
            Name = categoryName,
            Description = description,
            IsActive = true,
            Project = project
        };
        project.BudgetCategories.Add(category);

        project.BudgetItems.Add(new BudgetItem
        {
            Amount = amount1,
            Description = item1Description,
            Category = category,
            Project = project,
            TransactionDate = date
        });

        project.BudgetItems.Add(new BudgetItem
        {
            Amount = amount2,
            Description = item2Description,
            Category = category,
            Project = project,
            TransactionDate = date
        });
    }

    /// <summary>
    /// Works in two passes over the tuples. The first pass creates the tasks and links parents.
    /// Because the lookup is filled as it goes, a parent is found only if it was listed earlier; an
    /// unknown or later parent leaves ParentTask unset. The second pass adds predecessors after all
    /// names are known, so predecessors may be listed in any order.
    /// </summary>
    private static void AddTasks(
        Project project,
        params (string Name, string Description, bool IsCompleted, int Priority, DateTime FinishDate, string? Parent, MoscowPriority Moscow, string[] Predecessors)[] tasks)
    {
        // Names are compared case-insensitively. A repeated name overwrites the earlier lookup
        // entry, so later references go to the last task with that name, while both tasks stay in
        // project.Tasks.
        var taskLookup = new Dictionary<string, ProjectTask>(StringComparer.OrdinalIgnoreCase);

        foreach (var task in tasks)
        {
            // The priority doubles as the task length in days, with a minimum of 1. For example,
            // priority 3 with a finish date of today+10 gives a start of today+7 and a duration of
            // 3; priority 0 still gives a one-day task.
            var item = new ProjectTask
            {
                Project = project,
                Name = task.Name,
                Description = task.Description,
                IsCompleted = task.IsCompleted,
                Priority = task.Priority,
                Moscow = task.Moscow,
                StartDate = DateOnly.FromDateTime(task.FinishDate.AddDays(-Math.Max(1, task.Priority))),
                FinishDate = DateOnly.FromDateTime(task.FinishDate),
                Duration = Math.Max(1, task.Priority),
                DurationUnit = DurationUnit.Days
            };

            if (!string.IsNullOrWhiteSpace(task.Parent) && taskLookup.TryGetValue(task.Parent, out var parent))
            {
                item.ParentTask = parent;
            }

            project.Tasks.Add(item);
            taskLookup[item.Name] = item;
        }

        // Predecessor links are only added once every task of the call exists. Each candidate is
        // skipped if it is unknown, is the task itself, is already linked, or is one that
        // TaskScheduleCalculator reports would form a circular predecessor chain given the task's
        // parent.
        foreach (var task in tasks)
        {
            if (!taskLookup.TryGetValue(task.Name, out var item))
            {
                continue;
            }

            foreach (var predecessorName in task.Predecessors)
            {
                if (!taskLookup.TryGetValue(predecessorName, out var predecessor) || ReferenceEquals(predecessor, item))
                {
                    continue;
                }

                if (item.Predecessors.Contains(predecessor) || TaskScheduleCalculator.WouldCreateCircularPredecessor(item, item.ParentTask, predecessor))
                {
                    continue;
                }

                item.Predecessors.Add(predecessor);
            }
        }
    }

    /// <summary>
    /// Creates one risk per tuple, dated today. Its category is obtained through
    /// RiskCatalog.EnsureCategory by name for this project. Each risk gets one initial action,
    /// whose text is built from the enum name in lower case: Reduce gives "Initial reduce response
    /// agreed".
    /// </summary>
    private static void AddRisks(
        Project project,
        params (string Reference, string Description, string Category, int Probability, int Impact, RiskActionType Action, DateTime ReviewDate)[] risks)
    {
        foreach (var risk in risks)
        {
            var item = new ProjectRisk
            {
                Project = project,
                RiskReference = risk.Reference,
                DateRegistered = DateTime.Today,
                Description = risk.Description,
                Category = RiskCatalog.EnsureCategory(project, risk.Category),
                Probability = risk.Probability,
                Impact = risk.Impact,
                Action = risk.Action,
                ReviewDate = risk.ReviewDate
            };

            item.RiskActions.Add(new ProjectRiskAction
            {
                Date = DateTime.Today,
                Description = $"Initial {risk.Action.ToString().ToLowerInvariant()} response agreed",
                Comments = "Seeded sample action"
            });

            project.Risks.Add(item);
        }
    }

    /// <summary>
    /// Builds four sample organisations, each with contacts and addresses. A few contacts are
    /// created without an Address. The fourth organisation is inactive. The list order matters:
    /// team and purchase order seeding pick organisations by index 0 to 3.
    /// </summary>
    private static List<Organisation> CreateOrganisations()
    {
        // Apex primary contact and addresses
        var apexAddress = new Address
        {
            Name = "Head Office",
            Line1 = "12 Northgate",
            Line2 = "Hartford",
            PostcodeOrZip = "HT3 8PL"
        };

        var apexWarehouse = new Address
        {
            Name = "Warehouse",
            Line1 = "88 Logistics Park",
            Line2 = "Dock 2",
            Line3 = "Hartford",
            PostcodeOrZip = "HT5 1QZ"
        };

        var apexReturns = new Address
        {
            Name = "Returns Center",
            Line1 = "90 Logistics Park",
            Line2 = "Unit B",
            Line3 = "Hartford",
            PostcodeOrZip = "HT5 1QZ"
        };

        var apexPrimaryContact = new Contact
        {
            Name = "Commercial Lead",
            FirstName = "Aisha",
            LastName = "Coleman",
            FullName = "Aisha Coleman",
            Email = "aisha.coleman@apex.example",
            Phone = "(555) 101-4401",
            Address = apexAddress
        };

        var apexAccounts = new Contact
        {
            Name = "Accounts Contact",
            FirstName = "Ben",
            LastName = "Irwin",
            FullName = "Ben Irwin",
            Email = "accounts@apex.example",
            Phone = "(555) 101-4402",
            Address = apexAddress
        };

        var apex = new Organisation
        {
            Name = "Apex Facilities",
            PrimaryContact = apexPrimaryContact,
            Email = "sales@apex.example",
            Phone = "(555) 101-4499",
            PrimaryAddress = apexAddress,
            Active = true
        };
        // The primary contact and the primary address are also added to the Contacts and Addresses
        // collections, so they appear in both the primary slot and the lists.
        apex.Contacts.AddRange([apexPrimaryContact, apexAccounts]);
        apex.Addresses.AddRange([apexAddress, apexWarehouse, apexReturns]);

        // Northwind primary contact and addresses
        var northwindAddress = new Address
        {
            Name = "Headquarters",
            Line1 = "410 Copper Way",
            Line2 = "Dover",
            PostcodeOrZip = "DV4 6LM"
        };

        var northwindDepot = new Address
        {
            Name = "Regional Depot",
            Line1 = "22 Harbor Road",
            Line2 = "Unit 7",
            Line3 = "Albany",
            PostcodeOrZip = "AL1 4KB"
        };

        var northwindPrimaryContact = new Contact
        {
            Name = "Framework Manager",
            FirstName = "Carla",
            LastName = "Mendez",
            FullName = "Carla Mendez",
            Email = "carla.mendez@northwind.example",
            Phone = "(555) 202-3301",
            Address = northwindAddress
        };

        var northwindTechnical = new Contact
        {
            Name = "Technical Contact",
            FirstName = "Priya",
            LastName = "Patel",
            FullName = "Priya Patel",
            Email = "technical@northwind.example",
            Phone = "(555) 202-3302",
            Address = northwindAddress
        };

        var northwindScheduling = new Contact
        {
            Name = "Service Scheduling",
            FirstName = "Liam",
            LastName = "Chen",
            FullName = "Liam Chen",
            Email = "scheduling@northwind.example",
            Phone = "(555) 202-3303"
        };

        var northwind = new Organisation
        {
            Name = "Northwind Electrical",
            PrimaryContact = northwindPrimaryContact,
            Email = "contact@northwind.example",
            Phone = "(555) 202-3399",
            PrimaryAddress = northwindAddress,
            Active = true
        };
        northwind.Contacts.AddRange([northwindPrimaryContact, northwindTechnical, northwindScheduling]);
        northwind.Addresses.AddRange([northwindAddress, northwindDepot]);

        // Vertex primary contact and addresses
        var vertexAddress = new Address
        {
            Name = "Main Office",
            Line1 = "55 Paper Mill Road",
            Line2 = "Riverton",
            PostcodeOrZip = "RV8 3YT"
        };

        var vertexPrimaryContact = new Contact
        {
            Name = "Account Director",
            FirstName = "Nina",
            LastName = "Shaw",
            FullName = "Nina Shaw",
            Email = "nina.shaw@vertex.example",
            Phone = "(555) 303-2201",
            Address = vertexAddress
        };

        var vertexSupport = new Contact
        {
            Name = "Support Contact",
            FirstName = "Jordan",
            LastName = "Khan",
            FullName = "Jordan Khan",
            Email = "support@vertex.example",
            Phone = "(555) 303-2202",
            Address = vertexAddress
        };

        var vertex = new Organisation
        {
            Name = "Vertex Office Solutions",
            PrimaryContact = vertexPrimaryContact,
            Email = "info@vertex.example",
            Phone = "(555) 303-2299",
            PrimaryAddress = vertexAddress,
            Active = true
        };
        vertex.Contacts.AddRange([vertexPrimaryContact, vertexSupport]);
        vertex.Addresses.Add(vertexAddress);

        // Zenith primary contact and addresses (inactive)
        var zenithAddress = new Address
        {
            Name = "Operations Hub",
            Line1 = "900 Foundry Street",
            Line2 = "Mason",
            PostcodeOrZip = "MS2 9QH"
        };

        var zenithDispatch = new Address
        {
            Name = "Emergency Dispatch",
            Line1 = "905 Foundry Street",
            Line2 = "Bay 4",
            Line3 = "Mason",
            PostcodeOrZip = "MS2 9QH"
        };

        var zenithPrimaryContact = new Contact
        {
            Name = "Service Lead",
            FirstName = "Oscar",
            LastName = "Dunn",
            FullName = "Oscar Dunn",
            Email = "oscar.dunn@zenith.example",
            Phone = "(555) 404-1101"
        };

        var zenith = new Organisation
        {
            Name = "Zenith Mechanical",
            PrimaryContact = zenithPrimaryContact,
            Email = "service@zenith.example",
            Phone = "(555) 404-1199",
            PrimaryAddress = zenithAddress,
            Active = false
        };
        zenith.Contacts.Add(zenithPrimaryContact);
        zenith.Addresses.AddRange([zenithAddress, zenithDispatch]);

        return [apex, northwind, vertex, zenith];
    }

    /// <summary>
    /// Assigns contacts to project teams by list position and by contact DisplayName. Index 3 is
    /// used, so the method returns without changes unless there are at least three projects and
    /// four organisations. Enumerable.First throws InvalidOperationException if no contact has the
    /// expected DisplayName.
    /// </summary>
    private static void SeedProjectTeams(IReadOnlyList<Project> projects, IReadOnlyList<Organisation> organisations)
    {
        if (projects.Count < 3 || organisations.Count < 4)
        {
            return;
        }

        // A project's team can include contacts from several organisations, and one contact can
        // serve on more than one project under different role titles.
        AddTeamMembers(
            projects[0],
            ("Project Manager", organisations[1].Contacts.First(contact => contact.DisplayName == "Carla Mendez")),
            ("Technical Lead", organisations[1].Contacts.First(contact => contact.DisplayName == "Priya Patel")),
            ("Commercial Lead", organisations[0].Contacts.First(contact => contact.DisplayName == "Aisha Coleman")));

        AddTeamMembers(
            projects[1],
            ("Project Sponsor", organisations[2].Contacts.First(contact => contact.DisplayName == "Nina Shaw")),
            ("Project Manager", organisations[0].Contacts.First(contact => contact.DisplayName == "Aisha Coleman")),
            ("Finance Lead", organisations[2].Contacts.First(contact => contact.DisplayName == "Jordan Khan")));

        AddTeamMembers(
            projects[2],
            ("Project Coordinator", organisations[3].Contacts.First(contact => contact.DisplayName == "Oscar Dunn")),
            ("Stakeholder Lead", organisations[0].Contacts.First(contact => contact.DisplayName == "Ben Irwin")));
    }

    /// <summary>
    /// Builds one financial year for the current calendar year, with twelve periods named P01 to
    /// P12. Each period runs from the first of its month to the day before the next month starts;
    /// for February in a leap year, the end date is the 29th. Dates carry no time of day.
    /// </summary>
    private static List<FinancialYear> CreateFinancialYears()
    {
        var financialYear = new FinancialYear { Year = DateTime.Today.Year.ToString() };

        for (var month = 1; month <= 12; month++)
        {
            var monthStart = new DateTime(DateTime.Today.Year, month, 1);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);

            financialYear.FinancialPeriods.Add(new FinancialPeriod
            {
                Year = financialYear,
                Period = $"P{month:00}",
                StartDate = monthStart,
                EndDate = monthEnd
            });
        }

        return [financialYear];
    }

    /// <summary>
    /// Completes each stored year to twelve monthly periods. Years whose Year text is not an
    /// integer are skipped. Missing codes P01 to P12 are added with calendar-month dates, and the
    /// list is then sorted by code. Periods with other codes are kept and sorted in among them.
    /// </summary>
    private static void EnsureMonthlyFinancialPeriods(IEnumerable<FinancialYear> financialYears)
    {
        foreach (var financialYear in financialYears)
        {
            if (!int.TryParse(financialYear.Year, out var year))
            {
                continue;
            }

            // Existing periods are indexed by code, ignoring case. ToDictionary throws
            // ArgumentException if two periods share a code, and ArgumentNullException for a null
            // code.
            var existingPeriods = financialYear.FinancialPeriods
                .ToDictionary(period => period.Period, StringComparer.OrdinalIgnoreCase);

            for (var month = 1; month <= 12; month++)
            {
                var monthCode = $"P{month:00}";
                if (existingPeriods.ContainsKey(monthCode))
                {
                    continue;
                }

                var monthStart = new DateTime(year, month, 1);
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                financialYear.FinancialPeriods.Add(new FinancialPeriod
                {
                    Year = financialYear,
                    Period = monthCode,
                    StartDate = monthStart,
                    EndDate = monthEnd
                });
            }

            // The codes are zero-padded, so an ordinal string sort gives calendar order. P02 sorts
            // before P10, which would not hold for an unpadded P2.
            financialYear.FinancialPeriods.Sort((left, right) =>
                string.Compare(left.Period, right.Period, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Gives each of the first three projects purchase orders from the organisation at the same
    /// index, with its own prefix and number seeds. All invoices use the first two periods of the
    /// first financial year. That year must have at least one period; with only one period, that
    /// period is used for both.
    /// </summary>
    private static void SeedPurchaseOrdersAndInvoices(
        IReadOnlyList<Project> projects,
        IReadOnlyList<Organisation> organisations,
        IReadOnlyList<FinancialYear> financialYears)
    {
        if (projects.Count < 3 || organisations.Count < 3 || financialYears.Count == 0)
        {
            return;
        }

        var firstPeriod = financialYears[0].FinancialPeriods[0];
        var secondPeriod = financialYears[0].FinancialPeriods[Math.Min(1, financialYears[0].FinancialPeriods.Count - 1)];

        SeedProject(projects[0], organisations[0], "APX", 1000, 500, firstPeriod, secondPeriod);
        SeedProject(projects[1], organisations[1], "NWE", 1100, 600, firstPeriod, secondPeriod);
        SeedProject(projects[2], organisations[2], "VOS", 1200, 700, firstPeriod, secondPeriod);
    }

    /// <summary>
    /// Creates purchase orders per budget category, in the order each category first appears among
    /// the project's budget items. The seeds are passed by value, so numbering restarts for each
    /// project and the prefix keeps numbers distinct. For the first project (seed 1000), the first
    /// category yields PO-APX-1001 for max(500, 42000 × 0.55) = 23100, dated 8 days ago. It also
    /// yields PO-APX-1002 for max(600, 16500 × 0.7) = 11550, dated 16 days ago.
    /// </summary>
    private static void SeedProject(
        Project project,
        Organisation organisation,
        string prefix,
        int poSeed,
        int invoiceSeed,
        FinancialPeriod receivedPeriod,
        FinancialPeriod paymentPeriod)
    {
        // Items without a category are left out. The null-keyed group is dropped, so only
        // categorised spend gets purchase orders.
        foreach (var categoryGroup in project.BudgetItems.GroupBy(item => item.Category).Where(group => group.Key is not null))
        {
            var category = categoryGroup.Key!;
            var items = categoryGroup.ToList();
            if (items.Count == 0)
            {
                continue;
            }

            poSeed++;
            var purchaseOrder = new PurchaseOrder
            {
                PoNumber = $"PO-{prefix}-{poSeed}",
                Organisation = organisation,
                Project = project,
                BudgetCategory = category,
                Amount = Math.Max(500m, items[0].Amount * 0.55m),
                Date = DateTime.Today.AddDays(-(7 + (poSeed % 10)))
            };
            category.PurchaseOrders.Add(purchaseOrder);

            // Only categories with at least two items get the second order and its invoices.
            // AddCategory always supplies two, so every sample category gets both.
            if (items.Count >= 2)
            {
                poSeed++;
                var secondPurchaseOrder = new PurchaseOrder
                {
                    PoNumber = $"PO-{prefix}-{poSeed}",
                    Organisation = organisation,
                    Project = project,
                    BudgetCategory = category,
                    Amount = Math.Max(600m, items[1].Amount * 0.7m),
                    Date = DateTime.Today.AddDays(-(14 + (poSeed % 10)))
                };
                category.PurchaseOrders.Add(secondPurchaseOrder);

                invoiceSeed++;
                // The two invoices share the period values passed in. The first is linked to the
                // second budget item and is for half the order; with the 11550 example above, that
                // is INV-APX-501 for 5775. The second has no budget item and is for a quarter of
                // the order, here INV-APX-502 for 2887.5.
                var closedInvoice = new OrganisationInvoice
                {
                    InvoiceNumber = $"INV-{prefix}-{invoiceSeed}",
                    PurchaseOrder = secondPurchaseOrder,
                    BudgetItem = items[1],
                    Amount = secondPurchaseOrder.Amount * 0.5m,
                    DueDate = DateTime.Today.AddDays(10),
                    DeliveryDate = DateTime.Today.AddDays(-6),
                    PeriodReceived = receivedPeriod,
                    PeriodPayment = paymentPeriod
                };

                invoiceSeed++;
                var openInvoice = new OrganisationInvoice
                {
                    InvoiceNumber = $"INV-{prefix}-{invoiceSeed}",
                    PurchaseOrder = secondPurchaseOrder,
                    Amount = secondPurchaseOrder.Amount * 0.25m,
                    DueDate = DateTime.Today.AddDays(20),
                    DeliveryDate = DateTime.Today.AddDays(-2),
                    PeriodReceived = receivedPeriod,
                    PeriodPayment = paymentPeriod
                };

                secondPurchaseOrder.Invoices.AddRange([closedInvoice, openInvoice]);
            }
        }
    }

    /// <summary>
    /// Adds one team member per tuple, with no check for duplicates, so the same contact can be
    /// added twice to one project.
    /// </summary>
    private static void AddTeamMembers(Project project, params (string Role, Contact Contact)[] members)
    {
        foreach (var member in members)
        {
            project.TeamMembers.Add(new ProjectTeamMember
            {
                Project = project,
                RoleTitle = member.Role,
                Contact = member.Contact
            });
        }
    }
}
