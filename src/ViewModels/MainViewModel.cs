/*
 * Drives the main project window: it loads programmes, projects, organisations and financial years
 * once at construction, exposes them as observable collections, and builds three trees from the
 * selected project: budget and purchasing, tasks, and risks. A tree is rebuilt whenever the
 * selection, a filter, the sort order or the data changes. Each rebuild records expansion state by
 * entity Id and the selection by object reference, creates new nodes, then restores both. Unsaved
 * projects are tracked by Id together with a last-edit time, which drives idle auto-save, while
 * the save methods write project folders and shared data through the XML store. Most Can* flags
 * are computed properties, so each setter that changes selection raises their notifications
 * itself.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ProjectManager.Infrastructure;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used both to create the initial data set and to save parameters later. It falls back to the
    /// default parameter path when the caller passes null or whitespace.
    /// </summary>
    private readonly string _parameterFilePath;
    /// <summary>
    /// Ids of projects with unsaved edits. Dirtiness is keyed by Id, not reference. Entries are
    /// removed when their project leaves the Projects collection.
    /// </summary>
    private readonly HashSet<Guid> _dirtyProjectIds = [];
    /// <summary>
    /// UTC time of the latest edit for each dirty project. Auto-save waits until this is at least
    /// the idle interval in the past. MarkProjectDirty refreshes it on every edit, so continuous
    /// editing keeps pushing the save back.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _dirtyProjectLastEditTimesUtc = [];
    /// <summary>
    /// Tasks in the current multi-selection, in the order they were selected. SelectedTask falls
    /// back to the last entry when no primary node is set.
    /// </summary>
    private readonly List<ProjectTask> _selectedTasks = [];
    private ThemeDefinition _selectedTheme;
    private Project? _selectedProject;
    private Organisation? _selectedOrganisation;
    private ProjectTreeNode? _selectedProjectNode;
    private ProjectTaskTreeNode? _selectedTaskNode;
    /// <summary>
    /// Re-entrancy guard. SetSelectedTaskNodes assigns SelectedTaskNode, and that setter would
    /// otherwise call SetSelectedTaskNodes again and shrink the selection to one node.
    /// </summary>
    private bool _isUpdatingTaskSelection;
    private ProjectRisk? _selectedRisk;
    private ProjectRiskTreeNode? _selectedRiskNode;
    private bool _includeInactiveProjects;
    private bool _hideClosedTasks;
    /// <summary>
    /// Free-text filters for the three trees. Their setters turn null into empty, so these fields
    /// never hold null.
    /// </summary>
    private string _projectTreeFilterText = string.Empty;
    private string _taskTreeFilterText = string.Empty;
    private string _riskTreeFilterText = string.Empty;
    /// <summary>
    /// Per-column filters for each tree. Only trimmed, non-blank text is stored, and any entry
    /// switches that tree into its flat view.
    /// </summary>
    private readonly Dictionary<ProjectTreeSortColumn, string> _projectTreeColumnFilters = [];
    private readonly Dictionary<TaskTreeSortColumn, string> _taskTreeColumnFilters = [];
    private readonly Dictionary<RiskTreeSortColumn, string> _riskTreeColumnFilters = [];
    private bool _isSavingProject;
    /// <summary>
    /// A sort column of None means the natural order. Sorting again by the same column flips the
    /// matching ascending flag.
    /// </summary>
    private ProjectTreeSortColumn _projectTreeSortColumn;
    private bool _isProjectTreeSortAscending = true;
    private TaskTreeSortColumn _taskTreeSortColumn;
    private bool _isTaskTreeSortAscending = true;
    private RiskTreeSortColumn _riskTreeSortColumn;
    private bool _isRiskTreeSortAscending = true;
    /// <summary>
    /// Error-log banner state. RefreshErrorLogNotice clears it and SetErrorLogNotice fills it.
    /// </summary>
    private bool _hasErrorLogNotice;
    private string _errorLogNotice = string.Empty;
    private string? _latestErrorLogPath;
    /// <summary>
    /// Explorer column widths exist only in memory. Unlike the task columns, they are never written
    /// back to Parameters.
    /// </summary>
    private GridLength _explorerTypeWidth = new(90);
    private GridLength _explorerNameWidth = new(220);
    private GridLength _explorerReferenceWidth = new(190);
    private GridLength _explorerBudgetAmountWidth = new(130);
    private GridLength _explorerBudgetOrderedWidth = new(135);
    private GridLength _explorerBudgetRemainingWidth = new(150);
    private GridLength _explorerPeriodReceivedWidth = new(130);
    private GridLength _explorerPeriodDueWidth = new(110);
    private GridLength _explorerAmountWidth = new(110);
    private GridLength _explorerInvoiceAmountWidth = new(110);
    private GridLength _explorerBalanceWidth = new(110);
    /// <summary>
    /// These task column defaults are overwritten from Parameters in the constructor. The same
    /// numbers reappear as fallbacks in the task width setters.
    /// </summary>
    private GridLength _taskNameWidth = new(260);
    private GridLength _taskStatusWidth = new(100);
    private GridLength _taskStartDateWidth = new(120);
    private GridLength _taskDurationWidth = new(90);
    private GridLength _taskDurationUnitWidth = new(110);
    private GridLength _taskPriorityWidth = new(80);
    private GridLength _taskMoscowWidth = new(90);
    private GridLength _taskDueDateWidth = new(120);
    private GridLength _taskAssignedWidth = new(140);
    private GridLength _taskDescriptionWidth = new(320);
    private GridLength _taskPredecessorsWidth = new(240);
    /// <summary>
    /// These defaults match the fallbacks in NormalizeTreeViewLineHeight and
    /// NormalizeTreeViewLineSpacing.
    /// </summary>
    private double _treeViewLineHeight = 28;
    private double _treeViewLineSpacing = 2;

    /// <summary>
    /// Passes null, which makes the other constructor use the default parameter file path.
    /// </summary>
    public MainViewModel()
        : this(null)
    {
    }

    /// <summary>
    /// Construction order matters here. Parameters must be assigned before widths, theme and role
    /// titles are read from it. Project end dates are calculated before purchase order rows and
    /// trees are built from the projects.
    /// </summary>
    public MainViewModel(string? parameterFilePath)
    {
        _parameterFilePath = string.IsNullOrWhiteSpace(parameterFilePath)
            ? Parameters.GetDefaultParameterFilePath()
            : parameterFilePath;

        // Builds the initial data from the parameter file path. The lines below copy its lists
        // into observable collections.
        var data = SampleDataService.Create(_parameterFilePath);
        Programmes = new ObservableCollection<ProjectProgramme>(data.Programmes);
        Projects = new ObservableCollection<Project>(data.Projects);
        // Attached here so that later additions, removals or resets of Projects clear dirty state
        // and rebuild the selection list and trees.
        Projects.CollectionChanged += Projects_OnCollectionChanged;
        Organisations = new ObservableCollection<Organisation>(data.Organisations);
        ProjectSelectionOptions = new ObservableCollection<Project>();
        Parameters = data.Parameters;
        // Assigned to the field rather than the property, so the setter neither writes the value
        // back to Parameters nor rebuilds the task tree during construction.
        _hideClosedTasks = Parameters.HideClosedTasks;
        // Role titles are loaded from a store under SavePath and wrapped one object per title.
        // Duplicates and blanks are filtered out only later, in GetProjectTeamRoleTitleNames.
        ProjectTeamRoleTitles = new ObservableCollection<ProjectTeamRoleTitle>(
            ProjectTeamRoleStore.Load(Parameters.SavePath)
                .Select(title => new ProjectTeamRoleTitle { Name = title }));
        // Copies each priority definition into a new object, ordered by Value and with a
        // normalized colour. Edits made through this collection therefore reach Parameters only
        // when SaveParameters copies them back.
        TaskPriorityDefinitions = new ObservableCollection<TaskPriorityDefinition>(
            Parameters.TaskPriorityDefinitions
                .OrderBy(definition => definition.Value)
                .Select(definition => new TaskPriorityDefinition
                {
                    Value = definition.Value,
                    Name = definition.Name,
                    Color = TaskPriorityColor.Normalize(definition.Color)
                }));
        // Task column widths are taken straight from the saved parameters. Later changes go
        // through SetTaskColumnWidth, which normalizes the value and writes it back.
        _taskNameWidth = new GridLength(Parameters.TaskNameWidth);
        _taskStatusWidth = new GridLength(Parameters.TaskStatusWidth);
        _taskStartDateWidth = new GridLength(Parameters.TaskStartDateWidth);
        _taskDurationWidth = new GridLength(Parameters.TaskDurationWidth);
        _taskDurationUnitWidth = new GridLength(Parameters.TaskDurationUnitWidth);
        _taskPriorityWidth = new GridLength(Parameters.TaskPriorityWidth);
        _taskMoscowWidth = new GridLength(Parameters.TaskMoscowWidth);
        _taskDueDateWidth = new GridLength(Parameters.TaskDueDateWidth);
        _taskAssignedWidth = new GridLength(Parameters.TaskAssignedWidth);
        _taskDescriptionWidth = new GridLength(Parameters.TaskDescriptionWidth);
        _taskPredecessorsWidth = new GridLength(Parameters.TaskPredecessorsWidth);
        // Stored values may be out of range, so they are normalized here. For example, a stored
        // height of 0 becomes 28 and a spacing of -1 becomes 2.
        _treeViewLineHeight = NormalizeTreeViewLineHeight(Parameters.TreeViewLineHeight);
        _treeViewLineSpacing = NormalizeTreeViewLineSpacing(Parameters.TreeViewLineSpacing);
        FinancialYears = new ObservableCollection<FinancialYear>(data.FinancialYears);
        // Flattens the periods of every financial year into one list, in year order.
        FinancialPeriods = new ObservableCollection<FinancialPeriod>(data.FinancialYears.SelectMany(year => year.FinancialPeriods));
        Themes = new ObservableCollection<ThemeDefinition>(ThemeCatalog.Themes);
        // Resolves the saved theme name to a catalog entry for the initial selection.
        _selectedTheme = ThemeCatalog.Get(Parameters.ThemeName);
        ProjectTreeRoots = new ObservableCollection<ProjectTreeNode>();
        TaskTreeRoots = new ObservableCollection<ProjectTaskTreeNode>();
        ProjectRisks = new ObservableCollection<ProjectRisk>();
        RiskTreeRoots = new ObservableCollection<ProjectRiskTreeNode>();
        // End dates are calculated for every project up front, so the first trees and rows already
        // show calculated dates.
        TaskScheduleCalculator.ApplyProjectCalculatedEndDates(Projects);
        // Creates one row per purchase order across all projects. Invoice rows are then derived
        // from these rows' source orders, so PurchaseOrders must be filled first.
        PurchaseOrders = new ObservableCollection<PurchaseOrderRow>(Projects.SelectMany(project => project.PurchaseOrders).Select(po => new PurchaseOrderRow(po)));
        OrganisationInvoices = new ObservableCollection<OrganisationInvoiceRow>(PurchaseOrders.SelectMany(row => row.Source.Invoices.Select(inv => new OrganisationInvoiceRow(inv))));
        RefreshErrorLogNotice();
        // The selection list is refreshed first because it picks the initial SelectedProject, and
        // the trees are built from that selection. The SelectedProject setter already rebuilds the
        // trees, so with at least one project they are built twice.
        RefreshProjectSelectionOptions();
        RefreshProjectTree();
        RefreshTaskTree();
        RefreshRisks();
    }

    public ObservableCollection<Project> Projects { get; }

    /// <summary>
    /// Raised when a project becomes dirty, is cleared, or has its auto-save postponed. Listeners
    /// can use it to recompute the next auto-save time.
    /// </summary>
    public event EventHandler? DirtyProjectsChanged;

    public ObservableCollection<ProjectProgramme> Programmes { get; }

    /// <summary>
    /// Projects offered for selection: active ones only, or all of them when
    /// IncludeInactiveProjects is set. They are sorted by name, then Id, and maintained by
    /// RefreshProjectSelectionOptions.
    /// </summary>
    public ObservableCollection<Project> ProjectSelectionOptions { get; }

    public ObservableCollection<Organisation> Organisations { get; }

    public ObservableCollection<ProjectTeamRoleTitle> ProjectTeamRoleTitles { get; }

    public ObservableCollection<TaskPriorityDefinition> TaskPriorityDefinitions { get; }

    /// <summary>
    /// Instance members cannot be used in a property initializer, so this reads a static member of
    /// the Parameters type, not the loaded Parameters object.
    /// </summary>
    public IReadOnlyList<string> ApplicationVersionOptions { get; } = Parameters.ApplicationVersionOptions;

    public IReadOnlyList<DurationUnit> DurationUnitOptions { get; } = [DurationUnit.Hours, DurationUnit.Days];

    public ObservableCollection<ProjectTreeNode> ProjectTreeRoots { get; }

    /// <summary>
    /// Each rebuild assigns a new collection instead of clearing this one, and a property-change
    /// notification follows every assignment.
    /// </summary>
    public ObservableCollection<ProjectTaskTreeNode> TaskTreeRoots { get; private set; }

    public ObservableCollection<ProjectRisk> ProjectRisks { get; }

    /// <summary>
    /// Like TaskTreeRoots, this is replaced with a new collection on each rebuild, followed by a
    /// notification.
    /// </summary>
    public ObservableCollection<ProjectRiskTreeNode> RiskTreeRoots { get; private set; }

    public ObservableCollection<PurchaseOrderRow> PurchaseOrders { get; }

    public ObservableCollection<OrganisationInvoiceRow> OrganisationInvoices { get; }

    public ObservableCollection<FinancialYear> FinancialYears { get; }

    public ObservableCollection<FinancialPeriod> FinancialPeriods { get; }

    public ObservableCollection<ThemeDefinition> Themes { get; }

    public Parameters Parameters { get; }

    public bool HasErrorLogNotice
    {
        get => _hasErrorLogNotice;
        set => SetProperty(ref _hasErrorLogNotice, value);
    }

    public string ErrorLogNotice
    {
        get => _errorLogNotice;
        set => SetProperty(ref _errorLogNotice, value);
    }

    /// <summary>
    /// CanOpenErrorLog depends on this path, so its notification is raised only when the path
    /// actually changes.
    /// </summary>
    public string? LatestErrorLogPath
    {
        get => _latestErrorLogPath;
        set
        {
            if (!SetProperty(ref _latestErrorLogPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanOpenErrorLog));
        }
    }

    public bool CanOpenErrorLog => !string.IsNullOrWhiteSpace(LatestErrorLogPath);

    /// <summary>
    /// The save flags and the button caption depend on this value. Only the save methods change it,
    /// which is why the setter is private.
    /// </summary>
    public bool IsSavingProject
    {
        get => _isSavingProject;
        private set
        {
            if (!SetProperty(ref _isSavingProject, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SaveProjectButtonText));
            OnPropertyChanged(nameof(CanSaveDirtySelectedProject));
            OnPropertyChanged(nameof(CanSaveProject));
            OnPropertyChanged(nameof(CanSaveProjectAs));
        }
    }

    /// <summary>
    /// Caption shown while the synchronous save runs. BeginProjectSave lets the dispatcher render
    /// before saving, so this text can appear before the thread blocks.
    /// </summary>
    public string SaveProjectButtonText => IsSavingProject ? "Saving" : "Save Project";

    /// <summary>
    /// Explorer width setters accept any GridLength as given, with no normalization and no
    /// persistence.
    /// </summary>
    public GridLength ExplorerTypeWidth
    {
        get => _explorerTypeWidth;
        set => SetProperty(ref _explorerTypeWidth, value);
    }

    public GridLength ExplorerNameWidth
    {
        get => _explorerNameWidth;
        set => SetProperty(ref _explorerNameWidth, value);
    }

    public GridLength ExplorerReferenceWidth
    {
        get => _explorerReferenceWidth;
        set => SetProperty(ref _explorerReferenceWidth, value);
    }

    public GridLength ExplorerBudgetAmountWidth
    {
        get => _explorerBudgetAmountWidth;
        set => SetProperty(ref _explorerBudgetAmountWidth, value);
    }

    public GridLength ExplorerBudgetOrderedWidth
    {
        get => _explorerBudgetOrderedWidth;
        set => SetProperty(ref _explorerBudgetOrderedWidth, value);
    }

    public GridLength ExplorerBudgetRemainingWidth
    {
        get => _explorerBudgetRemainingWidth;
        set => SetProperty(ref _explorerBudgetRemainingWidth, value);
    }

    public GridLength ExplorerPeriodReceivedWidth
    {
        get => _explorerPeriodReceivedWidth;
        set => SetProperty(ref _explorerPeriodReceivedWidth, value);
    }

    public GridLength ExplorerPeriodDueWidth
    {
        get => _explorerPeriodDueWidth;
        set => SetProperty(ref _explorerPeriodDueWidth, value);
    }

    public GridLength ExplorerAmountWidth
    {
        get => _explorerAmountWidth;
        set => SetProperty(ref _explorerAmountWidth, value);
    }

    public GridLength ExplorerInvoiceAmountWidth
    {
        get => _explorerInvoiceAmountWidth;
        set => SetProperty(ref _explorerInvoiceAmountWidth, value);
    }

    public GridLength ExplorerBalanceWidth
    {
        get => _explorerBalanceWidth;
        set => SetProperty(ref _explorerBalanceWidth, value);
    }

    /// <summary>
    /// Each task width setter passes its parameter writer and a fallback. The fallback is used when
    /// the new width is not a positive absolute length, so setting Auto on this column stores 260.
    /// </summary>
    public GridLength TaskNameWidth
    {
        get => _taskNameWidth;
        set => SetTaskColumnWidth(ref _taskNameWidth, value, width => Parameters.TaskNameWidth = width, 260);
    }

    public GridLength TaskStatusWidth
    {
        get => _taskStatusWidth;
        set => SetTaskColumnWidth(ref _taskStatusWidth, value, width => Parameters.TaskStatusWidth = width, 100);
    }

    public GridLength TaskStartDateWidth
    {
        get => _taskStartDateWidth;
        set => SetTaskColumnWidth(ref _taskStartDateWidth, value, width => Parameters.TaskStartDateWidth = width, 120);
    }

    public GridLength TaskDurationWidth
    {
        get => _taskDurationWidth;
        set => SetTaskColumnWidth(ref _taskDurationWidth, value, width => Parameters.TaskDurationWidth = width, 90);
    }

    public GridLength TaskDurationUnitWidth
    {
        get => _taskDurationUnitWidth;
        set => SetTaskColumnWidth(ref _taskDurationUnitWidth, value, width => Parameters.TaskDurationUnitWidth = width, 110);
    }

    public GridLength TaskPriorityWidth
    {
        get => _taskPriorityWidth;
        set => SetTaskColumnWidth(ref _taskPriorityWidth, value, width => Parameters.TaskPriorityWidth = width, 80);
    }

    public GridLength TaskMoscowWidth
    {
        get => _taskMoscowWidth;
        set => SetTaskColumnWidth(ref _taskMoscowWidth, value, width => Parameters.TaskMoscowWidth = width, 90);
    }

    public GridLength TaskDueDateWidth
    {
        get => _taskDueDateWidth;
        set => SetTaskColumnWidth(ref _taskDueDateWidth, value, width => Parameters.TaskDueDateWidth = width, 120);
    }

    public GridLength TaskAssignedWidth
    {
        get => _taskAssignedWidth;
        set => SetTaskColumnWidth(ref _taskAssignedWidth, value, width => Parameters.TaskAssignedWidth = width, 140);
    }

    public GridLength TaskDescriptionWidth
    {
        get => _taskDescriptionWidth;
        set => SetTaskColumnWidth(ref _taskDescriptionWidth, value, width => Parameters.TaskDescriptionWidth = width, 320);
    }

    public GridLength TaskPredecessorsWidth
    {
        get => _taskPredecessorsWidth;
        set => SetTaskColumnWidth(ref _taskPredecessorsWidth, value, width => Parameters.TaskPredecessorsWidth = width, 240);
    }

    /// <summary>
    /// Stores the normalized value, so a binding that sets 0 reads back 28. Parameters is updated
    /// only when the stored value changes.
    /// </summary>
    public double TreeViewLineHeight
    {
        get => _treeViewLineHeight;
        set
        {
            var normalized = NormalizeTreeViewLineHeight(value);
            if (!SetProperty(ref _treeViewLineHeight, normalized))
            {
                return;
            }

            Parameters.TreeViewLineHeight = normalized;
        }
    }

    /// <summary>
    /// Unlike the line height, a spacing of zero is kept. The margin notification is raised because
    /// the margin is computed from this value.
    /// </summary>
    public double TreeViewLineSpacing
    {
        get => _treeViewLineSpacing;
        set
        {
            var normalized = NormalizeTreeViewLineSpacing(value);
            if (!SetProperty(ref _treeViewLineSpacing, normalized))
            {
                return;
            }

            Parameters.TreeViewLineSpacing = normalized;
            OnPropertyChanged(nameof(TreeViewLineMargin));
        }
    }

    /// <summary>
    /// Splits the spacing evenly above and below each row: a spacing of 6 gives a top and a bottom
    /// margin of 3.
    /// </summary>
    public Thickness TreeViewLineMargin => new(0, TreeViewLineSpacing / 2, 0, TreeViewLineSpacing / 2);

    public bool CanAddProject => true;

    /// <summary>
    /// Requires a selected project that has unsaved edits and no save in progress. MarkProjectDirty
    /// and ClearProjectDirty raise this flag when the selected project changes state.
    /// </summary>
    public bool CanSaveDirtySelectedProject => SelectedProject is not null && IsProjectDirty(SelectedProject) && !IsSavingProject;

    /// <summary>
    /// Both save flags require the project row itself to be selected in the tree, not just any node
    /// belonging to that project.
    /// </summary>
    public bool CanSaveProject => IsSelected(ProjectTreeNodeKind.Project) && !IsSavingProject;

    public bool CanSaveProjectAs => IsSelected(ProjectTreeNodeKind.Project) && !IsSavingProject;

    public bool CanEditProject => SelectedProject is not null;

    /// <summary>
    /// A project can be deleted only when it has no categories, budget items, tasks, risks or
    /// project-level purchase orders.
    /// </summary>
    public bool CanDeleteProject => SelectedProject is not null && !ProjectHasChildren(SelectedProject);

    public bool CanAddTask => SelectedProject is not null;

    public bool CanEditTask => SelectedTaskNode is not null;

    /// <summary>
    /// Copy, move and delete work on exactly one task, so they are disabled while several tasks are
    /// selected.
    /// </summary>
    public bool CanCopyTask => SelectedTasks.Count == 1 && SelectedTask is not null;

    /// <summary>
    /// Moving needs a single selected task that belongs to a project, plus at least one other
    /// project to move it to.
    /// </summary>
    public bool CanMoveSelectedTask => SelectedTasks.Count == 1
        && SelectedTask?.Project is { } selectedTaskProject
        && Projects.Any(project => project != selectedTaskProject);

    /// <summary>
    /// Close is enabled when any selected standard task is open, and reopen when any is completed.
    /// Notes never count for either.
    /// </summary>
    public bool CanCloseTask => SelectedTasks.Any(task => task.TaskType == ProjectTaskType.Standard && !task.IsCompleted);

    public bool CanReopenTask => SelectedTasks.Any(task => task.TaskType == ProjectTaskType.Standard && task.IsCompleted);

    public bool CanDeleteTask => SelectedTasks.Count == 1 && SelectedTask is not null && !TaskHasChildren(SelectedTask);

    public bool CanBulkUpdateTasks => SelectedTasks.Any(task => task.TaskType == ProjectTaskType.Standard);

    public bool CanAddRisk => SelectedProject is not null;

    /// <summary>
    /// Editing or deleting requires the selected node to be flagged as a risk node. Selecting any
    /// node still sets SelectedRisk to that node's risk, which keeps CanAddRiskAction enabled.
    /// </summary>
    public bool CanEditRisk => SelectedRiskNode?.IsRiskNode == true;

    public bool CanDeleteRisk => SelectedRiskNode?.IsRiskNode == true;

    public bool CanAddRiskAction => SelectedRisk is not null;

    public bool CanEditRiskAction => SelectedRiskAction is not null;

    public bool CanDeleteRiskAction => SelectedRiskAction is not null;

    /// <summary>
    /// A category can be added from any node that belongs to a project, at any depth.
    /// </summary>
    public bool CanAddCategory => HasSelectedProjectContext();

    public bool CanEditCategory => IsSelected(ProjectTreeNodeKind.Category);

    /// <summary>
    /// Deletion is blocked while budget items, purchase orders or tasks still refer to the
    /// category.
    /// </summary>
    public bool CanDeleteCategory => SelectedProjectNode?.Kind == ProjectTreeNodeKind.Category
        && SelectedCategory is not null
        && !CategoryHasChildren(SelectedCategory);

    public bool CanAddBudgetItem => IsSelected(ProjectTreeNodeKind.Category);

    public bool CanEditBudgetItem => IsSelected(ProjectTreeNodeKind.BudgetItem);

    public bool CanDeleteBudgetItem => SelectedProjectNode?.Kind == ProjectTreeNodeKind.BudgetItem
        && SelectedBudgetItem is not null
        && !BudgetItemHasChildren(SelectedBudgetItem);

    /// <summary>
    /// A purchase order can be started from a project, category or budget item row. It can also be
    /// started from a selected organisation when no such row is selected.
    /// </summary>
    public bool CanAddPurchaseOrder => IsSelected(ProjectTreeNodeKind.Project)
        || IsSelected(ProjectTreeNodeKind.Category)
        || IsSelected(ProjectTreeNodeKind.BudgetItem)
        || SelectedOrganisation is not null;

    public bool CanEditPurchaseOrder => IsSelected(ProjectTreeNodeKind.PurchaseOrder);

    public bool CanCopyPurchaseOrder => IsSelected(ProjectTreeNodeKind.PurchaseOrder);

    public bool CanAmendPurchaseOrder => IsSelected(ProjectTreeNodeKind.PurchaseOrder);

    /// <summary>
    /// Purchase orders that already have invoices cannot be deleted.
    /// </summary>
    public bool CanDeletePurchaseOrder => SelectedProjectNode?.Kind == ProjectTreeNodeKind.PurchaseOrder
        && SelectedPurchaseOrder is not null
        && SelectedPurchaseOrder.Invoices.Count == 0;

    public bool CanAddOrganisationInvoice => IsSelected(ProjectTreeNodeKind.PurchaseOrder);

    public bool CanEditOrganisationInvoice => IsSelected(ProjectTreeNodeKind.Invoice);

    public bool CanCopyOrganisationInvoice => IsSelected(ProjectTreeNodeKind.Invoice);

    public bool CanAmendOrganisationInvoice => IsSelected(ProjectTreeNodeKind.Invoice);

    public bool CanDeleteOrganisationInvoice => IsSelected(ProjectTreeNodeKind.Invoice);

    /// <summary>
    /// Changing this rebuilds the selection list first, which can change SelectedProject if the
    /// current project becomes hidden. The project tree is rebuilt after that.
    /// </summary>
    public bool IncludeInactiveProjects
    {
        get => _includeInactiveProjects;
        set
        {
            if (!SetProperty(ref _includeInactiveProjects, value))
            {
                return;
            }

            RefreshProjectSelectionOptions();
            RefreshProjectTree();
        }
    }

    /// <summary>
    /// Saved to Parameters straight away. Only the task tree depends on this value.
    /// </summary>
    public bool HideClosedTasks
    {
        get => _hideClosedTasks;
        set
        {
            if (!SetProperty(ref _hideClosedTasks, value))
            {
                return;
            }

            Parameters.HideClosedTasks = value;
            RefreshTaskTree();
        }
    }

    /// <summary>
    /// Null is stored as empty, so the filter checks never see a null string.
    /// </summary>
    public string ProjectTreeFilterText
    {
        get => _projectTreeFilterText;
        set
        {
            if (!SetProperty(ref _projectTreeFilterText, value ?? string.Empty))
            {
                return;
            }

            RefreshProjectTree();
        }
    }

    public string TaskTreeFilterText
    {
        get => _taskTreeFilterText;
        set
        {
            if (!SetProperty(ref _taskTreeFilterText, value ?? string.Empty))
            {
                return;
            }

            RefreshTaskTree();
        }
    }

    public string RiskTreeFilterText
    {
        get => _riskTreeFilterText;
        set
        {
            if (!SetProperty(ref _riskTreeFilterText, value ?? string.Empty))
            {
                return;
            }

            RefreshRisks();
        }
    }

    /// <summary>
    /// Sort state is read-only from outside. Change it through the Sort*By methods, which also
    /// rebuild the trees.
    /// </summary>
    public ProjectTreeSortColumn ProjectTreeSortColumn => _projectTreeSortColumn;

    public TaskTreeSortColumn TaskTreeSortColumn => _taskTreeSortColumn;

    public RiskTreeSortColumn RiskTreeSortColumn => _riskTreeSortColumn;

    public bool IsProjectTreeSortAscending => _isProjectTreeSortAscending;

    public bool IsTaskTreeSortAscending => _isTaskTreeSortAscending;

    public bool IsRiskTreeSortAscending => _isRiskTreeSortAscending;

    /// <summary>
    /// A filter set on None is ignored. Blank text removes the column's filter, and the tree is
    /// rebuilt in either case.
    /// </summary>
    public void SetProjectTreeColumnFilter(ProjectTreeSortColumn column, string? filterText)
    {
        if (column == ProjectTreeSortColumn.None)
        {
            return;
        }

        SetColumnFilter(_projectTreeColumnFilters, column, filterText);
        RefreshProjectTree();
    }

    public void SetTaskTreeColumnFilter(TaskTreeSortColumn column, string? filterText)
    {
        if (column == TaskTreeSortColumn.None)
        {
            return;
        }

        SetColumnFilter(_taskTreeColumnFilters, column, filterText);
        RefreshTaskTree();
    }

    public void SetRiskTreeColumnFilter(RiskTreeSortColumn column, string? filterText)
    {
        if (column == RiskTreeSortColumn.None)
        {
            return;
        }

        SetColumnFilter(_riskTreeColumnFilters, column, filterText);
        RefreshRisks();
    }

    /// <summary>
    /// Sorting again by the current column flips the direction, and a different column starts
    /// ascending. For example, Name, Name, Type gives ascending Name, then descending Name, then
    /// ascending Type. None cannot be chosen again through this method.
    /// </summary>
    public void SortProjectTreeBy(ProjectTreeSortColumn column)
    {
        if (column == ProjectTreeSortColumn.None)
        {
            return;
        }

        if (_projectTreeSortColumn == column)
        {
            _isProjectTreeSortAscending = !_isProjectTreeSortAscending;
            OnPropertyChanged(nameof(IsProjectTreeSortAscending));
        }
        else
        {
            _projectTreeSortColumn = column;
            _isProjectTreeSortAscending = true;
            OnPropertyChanged(nameof(ProjectTreeSortColumn));
            OnPropertyChanged(nameof(IsProjectTreeSortAscending));
        }

        RefreshProjectTree();
    }

    /// <summary>
    /// Same toggle rules as SortProjectTreeBy, applied to the task tree.
    /// </summary>
    public void SortTaskTreeBy(TaskTreeSortColumn column)
    {
        if (column == TaskTreeSortColumn.None)
        {
            return;
        }

        if (_taskTreeSortColumn == column)
        {
            _isTaskTreeSortAscending = !_isTaskTreeSortAscending;
            OnPropertyChanged(nameof(IsTaskTreeSortAscending));
        }
        else
        {
            _taskTreeSortColumn = column;
            _isTaskTreeSortAscending = true;
            OnPropertyChanged(nameof(TaskTreeSortColumn));
            OnPropertyChanged(nameof(IsTaskTreeSortAscending));
        }

        RefreshTaskTree();
    }

    /// <summary>
    /// Same toggle rules as SortProjectTreeBy, applied to the risk tree.
    /// </summary>
    public void SortRiskTreeBy(RiskTreeSortColumn column)
    {
        if (column == RiskTreeSortColumn.None)
        {
            return;
        }

        if (_riskTreeSortColumn == column)
        {
            _isRiskTreeSortAscending = !_isRiskTreeSortAscending;
            OnPropertyChanged(nameof(IsRiskTreeSortAscending));
        }
        else
        {
            _riskTreeSortColumn = column;
            _isRiskTreeSortAscending = true;
            OnPropertyChanged(nameof(RiskTreeSortColumn));
            OnPropertyChanged(nameof(IsRiskTreeSortAscending));
        }

        RefreshRisks();
    }

    /// <summary>
    /// Only the theme's name is saved to Parameters.
    /// </summary>
    public ThemeDefinition SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (!SetProperty(ref _selectedTheme, value))
            {
                return;
            }

            Parameters.ThemeName = value.Name;
        }
    }

    /// <summary>
    /// Changing the project selects its tree node, recalculates its end date and raises the
    /// dependent Can* flags. It then rebuilds all three trees, because RefreshProjectTree shows
    /// only the selected project when one is set.
    /// </summary>
    public Project? SelectedProject
    {
        get => _selectedProject;
        set
        {
            if (!SetProperty(ref _selectedProject, value))
            {
                return;
            }

            // Skips reselection when the current tree node already belongs to this project, so a
            // deeper node of that project stays selected.
            if (value is not null && (SelectedProjectNode is null || !ReferenceEquals(SelectedProjectNode.Project, value)))
            {
                SelectNodeForProject(value);
            }

            if (value is not null)
            {
                // The schedule is recalculated on every selection, so the rebuilt trees below show
                // current end dates.
                TaskScheduleCalculator.ApplyProjectCalculatedEndDate(value);
            }

            OnPropertyChanged(nameof(CanAddTask));
            OnPropertyChanged(nameof(CanSaveDirtySelectedProject));
            OnPropertyChanged(nameof(CanEditProject));
            OnPropertyChanged(nameof(CanDeleteProject));
            OnPropertyChanged(nameof(CanEditTask));
            OnPropertyChanged(nameof(CanCopyTask));
            OnPropertyChanged(nameof(CanMoveSelectedTask));
            OnPropertyChanged(nameof(CanCloseTask));
            OnPropertyChanged(nameof(CanReopenTask));
            OnPropertyChanged(nameof(CanDeleteTask));
            OnPropertyChanged(nameof(CanBulkUpdateTasks));
            OnPropertyChanged(nameof(CanAddRisk));
            RefreshProjectTree();
            RefreshTaskTree();
            RefreshRisks();
        }
    }

    /// <summary>
    /// Only CanAddPurchaseOrder depends on this selection.
    /// </summary>
    public Organisation? SelectedOrganisation
    {
        get => _selectedOrganisation;
        set
        {
            if (!SetProperty(ref _selectedOrganisation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanAddPurchaseOrder));
        }
    }

    /// <summary>
    /// Looks up the organisation by its stored Id first, then falls back to a case-insensitive name
    /// match. A match is found even when the Id no longer exists in Organisations. Returns null
    /// when neither lookup matches.
    /// </summary>
    public Organisation? DefaultProjectTeamOrganisation
    {
        get
        {
            if (Parameters.DefaultProjectTeamOrganisationId is { } organisationId)
            {
                var organisation = Organisations.FirstOrDefault(organisation => organisation.Id == organisationId);
                if (organisation is not null)
                {
                    return organisation;
                }
            }

            return string.IsNullOrWhiteSpace(Parameters.DefaultProjectTeamOrganisationName)
                ? null
                : Organisations.FirstOrDefault(organisation =>
                    string.Equals(organisation.Name, Parameters.DefaultProjectTeamOrganisationName, StringComparison.CurrentCultureIgnoreCase));
        }
        set
        {
            // Compares by Id only, so assigning another instance with the same Id does nothing.
            // Null clears both the Id and the name.
            if (Parameters.DefaultProjectTeamOrganisationId == value?.Id)
            {
                return;
            }

            Parameters.DefaultProjectTeamOrganisationId = value?.Id;
            Parameters.DefaultProjectTeamOrganisationName = value?.Name;
            OnPropertyChanged(nameof(DefaultProjectTeamOrganisation));
        }
    }

    /// <summary>
    /// Builds a new sorted list from every organisation's contacts on each read.
    /// RefreshAllDerivedCollections raises its notification after data changes.
    /// </summary>
    public IReadOnlyList<Contact> ContactSelectionOptions => GetAllContacts()
        .OrderBy(contact => contact.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>
    /// Uses the same Id-then-name fallback as DefaultProjectTeamOrganisation, but the name may
    /// match either the contact's display name or its plain name.
    /// </summary>
    public Contact? CurrentUserContact
    {
        get
        {
            if (Parameters.CurrentUserContactId is { } contactId)
            {
                var contact = GetAllContacts().FirstOrDefault(contact => contact.Id == contactId);
                if (contact is not null)
                {
                    return contact;
                }
            }

            return string.IsNullOrWhiteSpace(Parameters.CurrentUserContactName)
                ? null
                : GetAllContacts().FirstOrDefault(contact =>
                    string.Equals(contact.DisplayName, Parameters.CurrentUserContactName, StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(contact.Name, Parameters.CurrentUserContactName, StringComparison.CurrentCultureIgnoreCase));
        }
        set
        {
            if (Parameters.CurrentUserContactId == value?.Id)
            {
                return;
            }

            Parameters.CurrentUserContactId = value?.Id;
            Parameters.CurrentUserContactName = value?.DisplayName;
            OnPropertyChanged(nameof(CurrentUserContact));
        }
    }

    /// <summary>
    /// Selecting a node of another project switches the project by assigning the field directly.
    /// SelectedProject's setter, with its end-date and tree rebuilds, does not run; only the
    /// notification is raised.
    /// </summary>
    public ProjectTreeNode? SelectedProjectNode
    {
        get => _selectedProjectNode;
        set
        {
            if (!SetProperty(ref _selectedProjectNode, value))
            {
                return;
            }

            if (value?.Project is not null && !ReferenceEquals(_selectedProject, value.Project))
            {
                _selectedProject = value.Project;
                OnPropertyChanged(nameof(SelectedProject));
            }

            // The Selected* entity properties and every tree-dependent Can* flag are derived from
            // this node, so all of them are raised again.
            OnPropertyChanged(nameof(SelectedCategory));
            OnPropertyChanged(nameof(SelectedBudgetItem));
            OnPropertyChanged(nameof(SelectedPurchaseOrder));
            OnPropertyChanged(nameof(SelectedInvoice));
            OnPropertyChanged(nameof(CanSaveProject));
            OnPropertyChanged(nameof(CanSaveProjectAs));
            OnPropertyChanged(nameof(CanEditProject));
            OnPropertyChanged(nameof(CanDeleteProject));
            OnPropertyChanged(nameof(CanAddTask));
            OnPropertyChanged(nameof(CanAddCategory));
            OnPropertyChanged(nameof(CanEditCategory));
            OnPropertyChanged(nameof(CanDeleteCategory));
            OnPropertyChanged(nameof(CanAddBudgetItem));
            OnPropertyChanged(nameof(CanEditBudgetItem));
            OnPropertyChanged(nameof(CanDeleteBudgetItem));
            OnPropertyChanged(nameof(CanAddPurchaseOrder));
            OnPropertyChanged(nameof(CanEditPurchaseOrder));
            OnPropertyChanged(nameof(CanCopyPurchaseOrder));
            OnPropertyChanged(nameof(CanAmendPurchaseOrder));
            OnPropertyChanged(nameof(CanDeletePurchaseOrder));
            OnPropertyChanged(nameof(CanAddOrganisationInvoice));
            OnPropertyChanged(nameof(CanEditOrganisationInvoice));
            OnPropertyChanged(nameof(CanCopyOrganisationInvoice));
            OnPropertyChanged(nameof(CanAmendOrganisationInvoice));
            OnPropertyChanged(nameof(CanDeleteOrganisationInvoice));
        }
    }

    public BudgetCategory? SelectedCategory => SelectedProjectNode?.Category;

    public BudgetItem? SelectedBudgetItem => SelectedProjectNode?.BudgetItem;

    public PurchaseOrder? SelectedPurchaseOrder => SelectedProjectNode?.PurchaseOrder;

    public OrganisationInvoice? SelectedInvoice => SelectedProjectNode?.Invoice;

    /// <summary>
    /// Keeps each node's IsSelected in step with this property: the previous node is cleared and
    /// the new one set. Unless SetSelectedTaskNodes is running, assigning a node here also replaces
    /// the whole multi-selection with that node alone.
    /// </summary>
    public ProjectTaskTreeNode? SelectedTaskNode
    {
        get => _selectedTaskNode;
        set
        {
            var previousNode = _selectedTaskNode;
            if (!SetProperty(ref _selectedTaskNode, value))
            {
                return;
            }

            if (previousNode is not null && !ReferenceEquals(previousNode, value))
            {
                previousNode.IsSelected = false;
            }

            if (value is not null && !value.IsSelected)
            {
                value.IsSelected = true;
            }

            OnPropertyChanged(nameof(SelectedTask));
            OnPropertyChanged(nameof(CanEditTask));
            OnPropertyChanged(nameof(CanCopyTask));
            OnPropertyChanged(nameof(CanMoveSelectedTask));
            OnPropertyChanged(nameof(CanCloseTask));
            OnPropertyChanged(nameof(CanReopenTask));
            OnPropertyChanged(nameof(CanDeleteTask));
            OnPropertyChanged(nameof(CanBulkUpdateTasks));
            if (!_isUpdatingTaskSelection)
            {
                SetSelectedTaskNodes(value is null ? [] : [value], value);
            }
        }
    }

    /// <summary>
    /// Exposes the same list instance. SetSelectedTaskNodes changes it in place and raises the
    /// notification afterwards.
    /// </summary>
    public IReadOnlyList<ProjectTask> SelectedTasks => _selectedTasks;

    public int SelectedTaskCount => _selectedTasks.Count;

    public bool HasMultipleSelectedTasks => _selectedTasks.Count > 1;

    /// <summary>
    /// Uses the primary node's task. When there is no primary node, it uses the last task of the
    /// multi-selection.
    /// </summary>
    public ProjectTask? SelectedTask => SelectedTaskNode?.Task ?? _selectedTasks.LastOrDefault();

    /// <summary>
    /// Replaces the multi-selection. Nodes whose task has no project are dropped, and duplicate
    /// tasks by Id are kept once. The primary node must be one of the remaining nodes; otherwise
    /// the last one is used. For example, nodes A, B, A with primary C give the selection A, B with
    /// primary B.
    /// </summary>
    public void SetSelectedTaskNodes(IEnumerable<ProjectTaskTreeNode> nodes, ProjectTaskTreeNode? primaryNode = null)
    {
        var selectedNodes = nodes
            .Where(node => node.Task.Project is not null)
            .DistinctBy(node => node.Task.Id)
            .ToList();
        var effectivePrimaryNode = primaryNode is not null && selectedNodes.Any(node => ReferenceEquals(node, primaryNode))
            ? primaryNode
            : selectedNodes.LastOrDefault();

        // The guard stops SelectedTaskNode's setter from calling back into this method and
        // collapsing the selection to a single node.
        _isUpdatingTaskSelection = true;
        try
        {
            // Clears the multi-select mark on every node in the tree first, so nodes dropped from
            // the selection lose their highlight.
            ClearTaskMultiSelectionVisuals();
            _selectedTasks.Clear();
            foreach (var node in selectedNodes)
            {
                _selectedTasks.Add(node.Task);
                node.IsMultiSelected = true;
            }

            SelectedTaskNode = effectivePrimaryNode;
        }
        finally
        {
            _isUpdatingTaskSelection = false;
        }

        // Raised after the guard is reset, so bound controls see the final selection.
        RaiseTaskSelectionProperties();
    }

    /// <summary>
    /// Passing no nodes also sets SelectedTaskNode to null.
    /// </summary>
    public void ClearSelectedTaskNodes()
    {
        SetSelectedTaskNodes([]);
    }

    private void RaiseTaskSelectionProperties()
    {
        OnPropertyChanged(nameof(SelectedTasks));
        OnPropertyChanged(nameof(SelectedTaskCount));
        OnPropertyChanged(nameof(HasMultipleSelectedTasks));
        OnPropertyChanged(nameof(SelectedTask));
        OnPropertyChanged(nameof(CanEditTask));
        OnPropertyChanged(nameof(CanCopyTask));
        OnPropertyChanged(nameof(CanMoveSelectedTask));
        OnPropertyChanged(nameof(CanCloseTask));
        OnPropertyChanged(nameof(CanReopenTask));
        OnPropertyChanged(nameof(CanDeleteTask));
        OnPropertyChanged(nameof(CanBulkUpdateTasks));
    }

    /// <summary>
    /// Walks the whole current task tree, collapsed branches included.
    /// </summary>
    private void ClearTaskMultiSelectionVisuals()
    {
        foreach (var node in EnumerateTaskNodes(TaskTreeRoots))
        {
            node.IsMultiSelected = false;
        }
    }

    /// <summary>
    /// Only raises the risk-dependent Can* flags. SelectedRiskNode keeps this value in step with
    /// the node.
    /// </summary>
    public ProjectRisk? SelectedRisk
    {
        get => _selectedRisk;
        set
        {
            if (!SetProperty(ref _selectedRisk, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanEditRisk));
            OnPropertyChanged(nameof(CanDeleteRisk));
            OnPropertyChanged(nameof(CanAddRiskAction));
            OnPropertyChanged(nameof(CanEditRiskAction));
            OnPropertyChanged(nameof(CanDeleteRiskAction));
        }
    }

    /// <summary>
    /// Keeps the nodes' IsSelected flags in step, as SelectedTaskNode does. It also sets
    /// SelectedRisk to the node's risk, which for an action node is the risk that node was built
    /// with.
    /// </summary>
    public ProjectRiskTreeNode? SelectedRiskNode
    {
        get => _selectedRiskNode;
        set
        {
            var previousNode = _selectedRiskNode;
            if (!SetProperty(ref _selectedRiskNode, value))
            {
                return;
            }

            if (previousNode is not null && !ReferenceEquals(previousNode, value))
            {
                previousNode.IsSelected = false;
            }

            if (value is not null && !value.IsSelected)
            {
                value.IsSelected = true;
            }

            SelectedRisk = value?.Risk;
            OnPropertyChanged(nameof(SelectedRiskAction));
            OnPropertyChanged(nameof(CanEditRisk));
            OnPropertyChanged(nameof(CanDeleteRisk));
            OnPropertyChanged(nameof(CanAddRiskAction));
            OnPropertyChanged(nameof(CanEditRiskAction));
            OnPropertyChanged(nameof(CanDeleteRiskAction));
        }
    }

    public ProjectRiskAction? SelectedRiskAction => SelectedRiskNode?.RiskAction;

    /// <summary>
    /// Trims the names, drops blanks, removes case-insensitive duplicates keeping the first, then
    /// sorts. For example, " Lead", "lead" and "" give a single "Lead".
    /// </summary>
    public IReadOnlyList<string> GetProjectTeamRoleTitleNames()
    {
        return ProjectTeamRoleTitles
            .Select(roleTitle => roleTitle.Name.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A valid definition needs a positive Value and a non-blank name. For a repeated Value, only
    /// the first in collection order survives. For example, values 2, 1, 1 keep the first 1 and the
    /// 2, ordered 1 then 2.
    /// </summary>
    public IReadOnlyList<TaskPriorityDefinition> GetTaskPriorityDefinitions()
    {
        return TaskPriorityDefinitions
            .Where(definition => definition.Value > 0 && !string.IsNullOrWhiteSpace(definition.Name))
            .GroupBy(definition => definition.Value)
            .Select(group => group.First())
            .OrderBy(definition => definition.Value)
            .ToList();
    }

    /// <summary>
    /// Zero or negative means no priority and gives empty text. A positive value with no definition
    /// falls back to a generic label, so 7 gives "P7".
    /// </summary>
    public string GetTaskPriorityLabel(int priority)
    {
        if (priority <= 0)
        {
            return string.Empty;
        }

        return GetTaskPriorityDefinitions().FirstOrDefault(definition => definition.Value == priority)?.Name
            ?? $"P{priority}";
    }

    /// <summary>
    /// Returns empty both for no priority and for an undefined one, so callers get no colour rather
    /// than a default.
    /// </summary>
    public string GetTaskPriorityColor(int priority)
    {
        return priority <= 0
            ? string.Empty
            : GetTaskPriorityDefinitions().FirstOrDefault(definition => definition.Value == priority)?.Color ?? string.Empty;
    }

    /// <summary>
    /// A subtask inherits its parent's assignee only when the parameter flag is set. A task without
    /// a parent gets no default assignee.
    /// </summary>
    public Contact? GetDefaultTaskAssignee(ProjectTask? parentTask)
    {
        if (parentTask is null || !Parameters.AssignSubtasksToParentAssignee)
        {
            return null;
        }

        return parentTask.AssignedTo;
    }

    /// <summary>
    /// A negative stored lead time is reported as zero.
    /// </summary>
    public decimal GetDefaultTaskLeadTime()
    {
        return Math.Max(0m, Parameters.DefaultTaskLeadTimeValue);
    }

    public DurationUnit GetDefaultTaskLeadTimeUnit()
    {
        return Parameters.DefaultTaskLeadTimeUnitValue;
    }

    /// <summary>
    /// Candidate building is left to the service, which also receives the current user's contact.
    /// </summary>
    public IReadOnlyList<Contact> GetTaskAssigneeCandidates(Project? project)
    {
        return TaskAssigneeCandidateService.Build(project, CurrentUserContact);
    }

    private IEnumerable<Contact> GetAllContacts()
    {
        return Organisations.SelectMany(organisation => organisation.Contacts);
    }

    /// <summary>
    /// Writes the cleaned priority definitions back to Parameters before saving, so invalid or
    /// duplicate entries in the editable collection are never saved. The parameters file goes to
    /// the path chosen at construction, and the role titles go under SavePath.
    /// </summary>
    public void SaveParameters()
    {
        Parameters.TaskPriorityDefinitions.Clear();
        Parameters.TaskPriorityDefinitions.AddRange(GetTaskPriorityDefinitions()
            .Select(definition => new TaskPriorityDefinition
            {
                Value = definition.Value,
                Name = definition.Name,
                Color = TaskPriorityColor.Normalize(definition.Color)
            }));
        Parameters.Save(_parameterFilePath);
        ProjectTeamRoleStore.Save(Parameters.SavePath, GetProjectTeamRoleTitleNames());
    }

    /// <summary>
    /// Captures Parameters plus snapshot lists of all top-level collections, and writes them
    /// through the XML store at SavePath.
    /// </summary>
    public void SaveData()
    {
        var data = new ApplicationData
        {
            Parameters = Parameters,
            Programmes = Programmes.ToList(),
            Projects = Projects.ToList(),
            Organisations = Organisations.ToList(),
            FinancialYears = FinancialYears.ToList()
        };

        XmlDataStore.Save(Parameters.SavePath, data);
    }

    /// <summary>
    /// Builds the same snapshot as SaveData but calls the store's non-project save method.
    /// </summary>
    public void SaveNonProjectData()
    {
        var data = new ApplicationData
        {
            Parameters = Parameters,
            Programmes = Programmes.ToList(),
            Projects = Projects.ToList(),
            Organisations = Organisations.ToList(),
            FinancialYears = FinancialYears.ToList()
        };

        XmlDataStore.SaveNonProjectData(Parameters.SavePath, data);
    }

    /// <summary>
    /// Saves to the project's storage folder or, when it has none, to a folder under
    /// SavePath\Projects named by the store from the project. The store is asked to update the
    /// storage path. IsSavingProject is reset in finally even if saving throws; in that case the
    /// project stays dirty, because the flag is cleared only after a successful save.
    /// </summary>
    public void SaveProject(Project project)
    {
        BeginProjectSave();

        try
        {
            var folder = project.StorageFolderPath ?? Path.Combine(Parameters.SavePath, "Projects", XmlDataStore.GetSafeDirectoryName(project));
            SaveProjectCore(folder, project, updateStoragePath: true);
            ClearProjectDirty(project);
        }
        finally
        {
            IsSavingProject = false;
        }
    }

    /// <summary>
    /// GetDirtyProjects returns a copy, so clearing dirty flags during the loop does not disturb
    /// it. The count returned is of projects passed to SaveProject. An exception stops the loop and
    /// leaves the remaining projects dirty.
    /// </summary>
    public int SaveDirtyProjects()
    {
        var dirtyProjects = GetDirtyProjects();
        foreach (var project in dirtyProjects)
        {
            SaveProject(project);
        }

        return dirtyProjects.Count;
    }

    /// <summary>
    /// Saves into the chosen folder without asking the store to update the storage path, and still
    /// clears the dirty flag.
    /// </summary>
    public void SaveProjectAs(string folder, Project project)
    {
        BeginProjectSave();

        try
        {
            SaveProjectCore(folder, project, updateStoragePath: false);
            ClearProjectDirty(project);
        }
        finally
        {
            IsSavingProject = false;
        }
    }

    /// <summary>
    /// Binds a project to a folder. It rejects a blank folder or one used by any other open
    /// project, creates the folder if needed, sets it as the storage path, loads the project files
    /// from it and recalculates end dates.
    /// </summary>
    public void InitializeProjectFolder(Project project, string folder)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new InvalidOperationException("A project folder is required.");
        }

        // Normalizing first makes "C:\Work\P1\" and "C:\Work\P1" compare equal.
        var normalizedFolder = NormalizeDirectoryPath(folder);
        if (IsProjectFolderInUse(normalizedFolder, project))
        {
            throw new InvalidOperationException("The selected folder is already in use by another open project.");
        }

        Directory.CreateDirectory(normalizedFolder);
        project.StorageFolderPath = normalizedFolder;
        XmlDataStore.LoadProjectFiles(normalizedFolder, project, Organisations);
        TaskScheduleCalculator.ApplyProjectCalculatedEndDate(project);
    }

    /// <summary>
    /// Returns the already open project whose storage folder matches, compared case-insensitively
    /// after normalization. Otherwise it loads the definition, and rejects it if a project with the
    /// same Id is already open from a different folder.
    /// </summary>
    public Project OpenProjectFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new InvalidOperationException("A project folder is required.");
        }

        var normalizedFolder = NormalizeDirectoryPath(folder);
        var existingProject = Projects.FirstOrDefault(project =>
            !string.IsNullOrWhiteSpace(project.StorageFolderPath)
            && string.Equals(NormalizeDirectoryPath(project.StorageFolderPath), normalizedFolder, StringComparison.OrdinalIgnoreCase));
        if (existingProject is not null)
        {
            TaskScheduleCalculator.ApplyProjectCalculatedEndDate(existingProject);
            return existingProject;
        }

        var project = XmlDataStore.LoadProjectDefinition(normalizedFolder, Organisations, Programmes);
        if (Projects.Any(existing => existing.Id == project.Id))
        {
            throw new InvalidOperationException($"The project '{project.Name}' is already open from another folder.");
        }

        XmlDataStore.LoadProjectOrganisationData(project, Organisations, FinancialYears);
        TaskScheduleCalculator.ApplyProjectCalculatedEndDate(project);
        // Adding the project raises CollectionChanged, whose handler rebuilds the selection list
        // and trees. Purchase order and invoice rows are not covered there, so they are rebuilt
        // next, orders first because invoice rows come from them.
        Projects.Add(project);
        RefreshPurchaseOrders();
        RefreshInvoices();
        RefreshRisks();
        return project;
    }

    /// <summary>
    /// Keeps the newest log path so the log can still be opened, but hides the notice banner.
    /// </summary>
    public void RefreshErrorLogNotice(string? rootPath = null)
    {
        var logPath = ErrorLogService.GetLatestLogPath(rootPath);
        LatestErrorLogPath = logPath;
        HasErrorLogNotice = false;
        ErrorLogNotice = string.Empty;
    }

    /// <summary>
    /// Shows the banner. For example, a context of "saving project" gives "An error was logged:
    /// saving project."
    /// </summary>
    public void SetErrorLogNotice(string logPath, string context)
    {
        LatestErrorLogPath = logPath;
        HasErrorLogNotice = true;
        ErrorLogNotice = $"An error was logged: {context}.";
    }

    /// <summary>
    /// Returns false for null; otherwise dirtiness is looked up by Id.
    /// </summary>
    public bool IsProjectDirty(Project project)
    {
        return project is not null && _dirtyProjectIds.Contains(project.Id);
    }

    /// <summary>
    /// Compares normalized full paths case-insensitively. The excluded project is skipped by
    /// reference, so a project never conflicts with its own folder. A blank folder is never in use.
    /// </summary>
    public bool IsProjectFolderInUse(string folder, Project? excludedProject = null)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        var normalizedFolder = NormalizeDirectoryPath(folder);
        return Projects.Any(project =>
            !ReferenceEquals(project, excludedProject)
            && !string.IsNullOrWhiteSpace(project.StorageFolderPath)
            && string.Equals(NormalizeDirectoryPath(project.StorageFolderPath), normalizedFolder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same rule as SaveProject: the stored folder, or else the derived folder under
    /// SavePath\Projects.
    /// </summary>
    public string GetExpectedProjectFolderPath(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return project.StorageFolderPath ?? Path.Combine(Parameters.SavePath, "Projects", XmlDataStore.GetSafeDirectoryName(project));
    }

    /// <summary>
    /// Files count as available only when the folder exists and contains project.xml.
    /// </summary>
    public bool AreProjectFilesAvailable(Project project)
    {
        var folder = GetExpectedProjectFolderPath(project);
        return Directory.Exists(folder) && File.Exists(Path.Combine(folder, "project.xml"));
    }

    public IReadOnlyList<Project> GetDirtyProjects()
    {
        return Projects.Where(project => _dirtyProjectIds.Contains(project.Id)).ToList();
    }

    /// <summary>
    /// A dirty project is ready once the idle interval has passed since its last edit, or at once
    /// when no edit time is recorded. A negative interval counts as zero. Example: last edit at
    /// 10:00:00 with a 30-second interval is not ready at 10:00:20 and is ready at 10:00:30.
    /// </summary>
    public IReadOnlyList<Project> GetDirtyProjectsReadyForAutoSave(TimeSpan idleInterval, DateTime utcNow)
    {
        var normalizedInterval = idleInterval < TimeSpan.Zero ? TimeSpan.Zero : idleInterval;
        return Projects
            .Where(project =>
                _dirtyProjectIds.Contains(project.Id)
                && (!_dirtyProjectLastEditTimesUtc.TryGetValue(project.Id, out var lastEditUtc)
                    || utcNow - lastEditUtc >= normalizedInterval))
            .ToList();
    }

    /// <summary>
    /// Each dirty project is due at its last edit plus the interval, or now when no edit time is
    /// recorded; the earliest of these is returned. Min over an empty sequence of nullable values
    /// gives null, meaning nothing is pending. Example: edits at 10:00 and 10:05 with a 2-minute
    /// interval give 10:02.
    /// </summary>
    public DateTime? GetNextDirtyProjectAutoSaveDueUtc(TimeSpan idleInterval)
    {
        var normalizedInterval = idleInterval < TimeSpan.Zero ? TimeSpan.Zero : idleInterval;
        return Projects
            .Where(project => _dirtyProjectIds.Contains(project.Id))
            .Select(project => (DateTime?)(_dirtyProjectLastEditTimesUtc.TryGetValue(project.Id, out var lastEditUtc)
                ? lastEditUtc + normalizedInterval
                : DateTime.UtcNow))
            .Min();
    }

    /// <summary>
    /// Every call restarts the project's idle timer and raises DirtyProjectsChanged, even when the
    /// project was already dirty.
    /// </summary>
    public void MarkProjectDirty(Project project)
    {
        if (project is null)
        {
            return;
        }

        _dirtyProjectIds.Add(project.Id);
        _dirtyProjectLastEditTimesUtc[project.Id] = DateTime.UtcNow;
        if (ReferenceEquals(project, SelectedProject))
        {
            OnPropertyChanged(nameof(CanSaveDirtySelectedProject));
        }

        DirtyProjectsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing, and raises no event, when the project was not dirty.
    /// </summary>
    public void ClearProjectDirty(Project project)
    {
        if (project is null)
        {
            return;
        }

        if (_dirtyProjectIds.Remove(project.Id))
        {
            _dirtyProjectLastEditTimesUtc.Remove(project.Id);
            if (ReferenceEquals(project, SelectedProject))
            {
                OnPropertyChanged(nameof(CanSaveDirtySelectedProject));
            }

            DirtyProjectsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Sets the idle timer of each dirty project in the list to now, delaying its auto-save by a
    /// full interval. Clean projects are skipped, and the event fires once if anything changed.
    /// </summary>
    public void PostponeDirtyProjectAutoSave(IEnumerable<Project> projects)
    {
        var now = DateTime.UtcNow;
        var changed = false;
        foreach (var project in projects)
        {
            if (!_dirtyProjectIds.Contains(project.Id))
            {
                continue;
            }

            _dirtyProjectLastEditTimesUtc[project.Id] = now;
            changed = true;
        }

        if (changed)
        {
            DirtyProjectsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Writes the project definition with a backup retention of at least 1 and a backup interval of
    /// at least 0 minutes. It then saves the organisations referenced by this project's purchase
    /// orders, passing all open projects to the store. Next come the recent-projects list and
    /// finally the store's legacy suppliers directory cleanup.
    /// </summary>
    private void SaveProjectCore(string projectFolder, Project project, bool updateStoragePath)
    {
        XmlDataStore.SaveProjectDefinition(
            projectFolder,
            project,
            updateStoragePath,
            Math.Max(1, Parameters.ProjectBackupRetentionCount),
            Math.Max(0, Parameters.ProjectBackupIntervalMinutes));

        var referencedOrganisations = project.PurchaseOrders
            .Select(po => po.Organisation)
            .OfType<Organisation>()
            .Distinct()
            .ToList();
        XmlDataStore.SaveOrganisations(Path.Combine(Parameters.SavePath, "Organisations"), referencedOrganisations, Projects);
        XmlDataStore.SaveRecentProjects(Parameters.SavePath, Projects);
        XmlDataStore.DeleteLegacySuppliersDirectory(Parameters.SavePath);
    }

    /// <summary>
    /// Sets the busy flag. On the UI thread, it then synchronously invokes an empty action at
    /// Render priority. The dispatcher first processes pending work of that priority or higher, so
    /// the "Saving" caption can render before the synchronous save begins. Off the UI thread, or
    /// with no application, it only sets the flag.
    /// </summary>
    private void BeginProjectSave()
    {
        IsSavingProject = true;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.CheckAccess() == true)
        {
            dispatcher.Invoke(DispatcherPriority.Render, () => { });
        }
    }

    /// <summary>
    /// Produces an absolute path with trailing separators removed. For example, "Projects\P1\" with
    /// a current directory of C:\Data gives "C:\Data\Projects\P1".
    /// </summary>
    private static string NormalizeDirectoryPath(string path)
    {
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Rebuilds the rows from every project's purchase orders in place, keeping the same collection
    /// instance for bindings.
    /// </summary>
    public void RefreshPurchaseOrders()
    {
        PurchaseOrders.Clear();
        foreach (var row in Projects.SelectMany(project => project.PurchaseOrders).Select(po => new PurchaseOrderRow(po)))
        {
            PurchaseOrders.Add(row);
        }
    }

    /// <summary>
    /// Reads the purchase order rows, so RefreshPurchaseOrders must run first or invoices of added
    /// or removed orders are missed.
    /// </summary>
    public void RefreshInvoices()
    {
        OrganisationInvoices.Clear();
        foreach (var row in PurchaseOrders.SelectMany(po => po.Source.Invoices.Select(invoice => new OrganisationInvoiceRow(invoice))))
        {
            OrganisationInvoices.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds the project tree while keeping expansion and selection. When a project is selected,
    /// only that project is shown. Flat view lists each matching entity as its own root row;
    /// otherwise each visible project becomes a root with nested children.
    /// </summary>
    public void RefreshProjectTree(bool refreshProjectSelectionOptions = false, Project? preferredProjectSelection = null)
    {
        if (refreshProjectSelectionOptions)
        {
            RefreshProjectSelectionOptions(forceRebuild: true, preferredProjectSelection: preferredProjectSelection);
        }

        // Read before Clear, because clearing drops the nodes that the selection and expansion
        // states are read from.
        var previousSource = SelectedProjectNode?.Source;
        var expansionStates = CaptureProjectTreeExpansionState();
        ProjectTreeRoots.Clear();
        var visibleProjects = SelectedProject is null
            ? Projects
            : Projects.Where(project => ReferenceEquals(project, SelectedProject));
        if (IsProjectTreeFlatView)
        {
            foreach (var child in OrderProjectNodesForCurrentView(visibleProjects.SelectMany(BuildProjectFlatNodes)))
            {
                ProjectTreeRoots.Add(child);
            }
        }
        else
        {
            foreach (var project in visibleProjects)
            {
                var root = BuildProjectNode(project);
                if (root is not null)
                {
                    ProjectTreeRoots.Add(root);
                }
            }
        }

        ApplyProjectTreeExpansionState(expansionStates);

        // Restores the previous node if its source object still appears, expanding only its
        // ancestors so its own expansion stays as recorded. Otherwise it falls back to the
        // selected project's root, then to the first root, which is null for an empty tree.
        if (previousSource is not null)
        {
            var nodeToSelect = FindNodeBySource(previousSource);
            if (nodeToSelect is not null)
            {
                ExpandAncestorPath(nodeToSelect);
                SelectedProjectNode = nodeToSelect;
                return;
            }
        }

        if (SelectedProject is not null && SelectNodeForProject(SelectedProject))
        {
            return;
        }

        SelectedProjectNode = ProjectTreeRoots.FirstOrDefault();
    }

    /// <summary>
    /// Purchase orders are refreshed before invoices, since invoice rows come from order rows. The
    /// contact properties are raised because they are computed on each read.
    /// </summary>
    public void RefreshAllDerivedCollections()
    {
        RefreshPurchaseOrders();
        RefreshInvoices();
        OnPropertyChanged(nameof(ContactSelectionOptions));
        OnPropertyChanged(nameof(CurrentUserContact));
        RefreshProjectTree();
        RefreshTaskTree();
        RefreshRisks();
    }

    /// <summary>
    /// Applies to every node, including those inside collapsed branches.
    /// </summary>
    public void ExpandAllProjectNodes()
    {
        foreach (var root in ProjectTreeRoots)
        {
            SetExpansionState(root, isExpanded: true);
        }
    }

    public void CollapseAllProjectNodes()
    {
        foreach (var root in ProjectTreeRoots)
        {
            SetExpansionState(root, isExpanded: false);
        }
    }

    /// <summary>
    /// Rebuilds the task tree for the selected project, keeping expansion by task Id and the
    /// multi-selection by task reference. With no project, the tree is emptied and the selection
    /// cleared. A task passed in is expanded into view only if it sits under a collapsed ancestor,
    /// and the selected nodes' paths are then not expanded.
    /// </summary>
    public void RefreshTaskTree(ProjectTask? taskToReveal = null)
    {
        var previouslySelectedTask = SelectedTask;
        // Keeps the task objects of the current selection. When the multi-selection is empty, it
        // keeps the single selected task, if any.
        var selectedTaskIds = _selectedTasks.Count > 0
            ? _selectedTasks.ToList()
            : previouslySelectedTask is not null ? [previouslySelectedTask] : [];
        var expansionStates = CaptureTaskTreeExpansionState();

        if (SelectedProject is null)
        {
            TaskTreeRoots = new ObservableCollection<ProjectTaskTreeNode>();
            OnPropertyChanged(nameof(TaskTreeRoots));
            ClearSelectedTaskNodes();
            return;
        }

        TaskScheduleCalculator.ApplyProjectCalculatedEndDate(SelectedProject);

        var treeRoots = new ObservableCollection<ProjectTaskTreeNode>();
        // Maps each task to its children, counting only tasks whose parent is also in this
        // project. A task whose parent lies elsewhere becomes a root below.
        var childrenLookup = SelectedProject.Tasks
            .Where(task => task.ParentTask is not null && SelectedProject.Tasks.Contains(task.ParentTask))
            .ToLookup(task => task.ParentTask!);
        if (IsTaskTreeFlatView)
        {
            foreach (var root in OrderTaskNodesForCurrentView(BuildTaskFlatNodes(SelectedProject)))
            {
                treeRoots.Add(root);
            }
        }
        else
        {
            foreach (var task in OrderTasksForCurrentView(SelectedProject.Tasks
                .Where(task => task.ParentTask is null || !SelectedProject.Tasks.Contains(task.ParentTask))))
            {
                var root = BuildTaskNode(task, childrenLookup, HideClosedTasks);
                if (root is not null)
                {
                    treeRoots.Add(root);
                }
            }
        }

        // A new collection is assigned, so the notification must be raised for bindings to pick it
        // up. Expansion is applied only after the nodes exist.
        TaskTreeRoots = treeRoots;
        OnPropertyChanged(nameof(TaskTreeRoots));
        ApplyTaskTreeExpansionState(expansionStates);

        var nodesToSelect = selectedTaskIds
            .Select(FindTaskNodeByTask)
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        if (nodesToSelect.Count > 0)
        {
            if (taskToReveal is null)
            {
                foreach (var node in nodesToSelect)
                {
                    ExpandPath(node);
                }
            }

            // The primary node is the previously selected task if it is still shown, otherwise the
            // last restored node.
            SetSelectedTaskNodes(nodesToSelect, nodesToSelect.FirstOrDefault(node => ReferenceEquals(node.Task, previouslySelectedTask)) ?? nodesToSelect.Last());
        }
        else
        {
            ClearSelectedTaskNodes();
        }

        if (taskToReveal is not null)
        {
            var taskNode = FindTaskNodeByTask(taskToReveal);
            if (taskNode is not null && IsInCollapsedTaskSection(taskNode))
            {
                ExpandPath(taskNode);
            }
        }
    }

    public void ExpandAllTaskNodes()
    {
        foreach (var root in TaskTreeRoots)
        {
            SetExpansionState(root, isExpanded: true);
        }
    }

    public void CollapseAllTaskNodes()
    {
        foreach (var root in TaskTreeRoots)
        {
            SetExpansionState(root, isExpanded: false);
        }
    }

    /// <summary>
    /// Fills ProjectRisks ordered by reference, then registration date, and builds risk nodes or
    /// flat rows from them. It then restores the selection: the previous action first, then the
    /// previous risk, otherwise none. With no selected project, the tree is emptied.
    /// </summary>
    public void RefreshRisks()
    {
        var previousRisk = SelectedRisk;
        var previousRiskAction = SelectedRiskAction;
        ProjectRisks.Clear();
        if (SelectedProject is null)
        {
            RiskTreeRoots = new ObservableCollection<ProjectRiskTreeNode>();
            OnPropertyChanged(nameof(RiskTreeRoots));
            SelectedRiskNode = null;
            SelectedRisk = null;
            return;
        }

        foreach (var risk in SelectedProject.Risks
            .OrderBy(risk => risk.RiskReference, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(risk => risk.DateRegistered))
        {
            ProjectRisks.Add(risk);
        }

        // In flat view, all risk and action rows are sorted together. In the tree, only the risk
        // roots are sorted here; actions are sorted inside BuildRiskNode.
        RiskTreeRoots = new ObservableCollection<ProjectRiskTreeNode>(
            IsRiskTreeFlatView
                ? OrderRiskNodesForCurrentView(ProjectRisks.SelectMany(BuildRiskFlatNodes))
                : OrderRiskNodesForCurrentView(ProjectRisks
                    .Select(BuildRiskNode)
                    .Where(node => node is not null)
                    .Select(node => node!)));
        OnPropertyChanged(nameof(RiskTreeRoots));

        // The action is tried first because it is the more specific selection. Selecting its node
        // also sets SelectedRisk to the action's risk.
        if (previousRiskAction is not null)
        {
            var actionNode = FindRiskNode(previousRiskAction);
            if (actionNode is not null)
            {
                ExpandPath(actionNode);
                actionNode.IsSelected = true;
                SelectedRiskNode = actionNode;
                return;
            }
        }

        if (previousRisk is not null)
        {
            var riskNode = FindRiskNode(previousRisk);
            if (riskNode is not null)
            {
                ExpandPath(riskNode);
                riskNode.IsSelected = true;
                SelectedRiskNode = riskNode;
                return;
            }
        }

        // Both are cleared when neither previous item survived the rebuild, for example after a
        // filter hid them.
        SelectedRiskNode = null;
        SelectedRisk = null;
    }

    public void ExpandAllRiskNodes()
    {
        foreach (var root in RiskTreeRoots)
        {
            SetExpansionState(root, isExpanded: true);
        }
    }

    public void CollapseAllRiskNodes()
    {
        foreach (var root in RiskTreeRoots)
        {
            SetExpansionState(root, isExpanded: false);
        }
    }

    /// <summary>
    /// Does nothing for a task without a project, a note, or a task already in the requested state.
    /// Completing with descendants completes every open standard task in the subtree, the task
    /// itself included, recording each as Completed. Otherwise only this task changes, recorded as
    /// Closed or Reopened. Each change is audited and queues a notification, after which the
    /// project is marked dirty and the tree rebuilt.
    /// </summary>
    public void SetTaskCompletion(ProjectTask? task, bool isCompleted, bool includeDescendants = false)
    {
        var project = task?.Project;
        if (project is null || task!.TaskType != ProjectTaskType.Standard || task.IsCompleted == isCompleted)
        {
            return;
        }

        if (isCompleted && includeDescendants)
        {
            // The subtree is collected before any state changes, so the filter sees the original
            // states.
            foreach (var subtreeTask in EnumerateTaskSubtree(task, project)
                .Where(subtreeTask => subtreeTask.TaskType == ProjectTaskType.Standard && subtreeTask.IsCompleted != isCompleted)
                .ToList())
            {
                SetTaskCompletionState(subtreeTask, true);
                ProjectAuditLog.RecordTaskEvent(project, subtreeTask, ProjectTaskAuditAction.Completed);
                TaskAllocationEmailService.QueueNotification(Parameters, subtreeTask, TaskEmailNotificationKind.Completed);
            }
        }
        else
        {
            SetTaskCompletionState(task, isCompleted);
            ProjectAuditLog.RecordTaskEvent(project, task, isCompleted ? ProjectTaskAuditAction.Closed : ProjectTaskAuditAction.Reopened);
            TaskAllocationEmailService.QueueNotification(
                Parameters,
                task,
                isCompleted ? TaskEmailNotificationKind.Completed : TaskEmailNotificationKind.Reopened);
        }

        MarkProjectDirty(project);
        RefreshTaskTree();
    }

    /// <summary>
    /// Tasks are filtered and de-duplicated by Id up front, then handled like the single-task form.
    /// Each affected project is marked dirty once, followed by one tree rebuild. Example:
    /// completing a parent and its child with descendants lets the parent's pass complete the
    /// child; the child's own pass then finds nothing open, so the child is not recorded twice.
    /// </summary>
    public void SetTaskCompletion(IEnumerable<ProjectTask?> tasks, bool isCompleted, bool includeDescendants = false)
    {
        var updatedProjects = new HashSet<Project>();
        foreach (var selectedTask in tasks
            .Where(task => task?.Project is not null && task.TaskType == ProjectTaskType.Standard && task.IsCompleted != isCompleted)
            .DistinctBy(task => task!.Id)
            .Select(task => task!)
            .ToList())
        {
            var project = selectedTask.Project;
            if (project is null)
            {
                continue;
            }

            if (isCompleted && includeDescendants)
            {
                foreach (var subtreeTask in EnumerateTaskSubtree(selectedTask, project)
                    .Where(subtreeTask => subtreeTask.TaskType == ProjectTaskType.Standard && subtreeTask.IsCompleted != isCompleted)
                    .ToList())
                {
                    SetTaskCompletionState(subtreeTask, isCompleted: true);
                    ProjectAuditLog.RecordTaskEvent(project, subtreeTask, ProjectTaskAuditAction.Completed);
                    TaskAllocationEmailService.QueueNotification(Parameters, subtreeTask, TaskEmailNotificationKind.Completed);
                }
            }
            else
            {
                SetTaskCompletionState(selectedTask, isCompleted);
                ProjectAuditLog.RecordTaskEvent(project, selectedTask, isCompleted ? ProjectTaskAuditAction.Closed : ProjectTaskAuditAction.Reopened);
                TaskAllocationEmailService.QueueNotification(
                    Parameters,
                    selectedTask,
                    isCompleted ? TaskEmailNotificationKind.Completed : TaskEmailNotificationKind.Reopened);
            }

            updatedProjects.Add(project);
        }

        // Nothing changed, so there is no dirty marking and no rebuild.
        if (updatedProjects.Count == 0)
        {
            return;
        }

        foreach (var project in updatedProjects)
        {
            MarkProjectDirty(project);
        }

        RefreshTaskTree();
    }

    /// <summary>
    /// The completion date is today's local date; reopening clears it.
    /// </summary>
    private static void SetTaskCompletionState(ProjectTask task, bool isCompleted)
    {
        task.IsCompleted = isCompleted;
        task.CompletedDate = isCompleted ? DateOnly.FromDateTime(DateTime.Today) : null;
    }

    /// <summary>
    /// Scans the task's project for any task whose parent is this one. Returns false for null or
    /// for a task without a project.
    /// </summary>
    public bool TaskHasChildren(ProjectTask? task)
    {
        return task?.Project?.Tasks.Any(existing => ReferenceEquals(existing.ParentTask, task)) == true;
    }

    /// <summary>
    /// Moves a task and its descendants to another project and returns the moved tasks, or an empty
    /// list when the target is the source project. Predecessor links that cross the new project
    /// boundary are removed, and budget references not found in the target are cleared. The
    /// affected projects are then marked dirty and the target project is selected.
    /// </summary>
    public IReadOnlyList<ProjectTask> MoveTaskSubtreeToProject(ProjectTask task, Project targetProject)
    {
        var sourceProject = task.Project;
        if (ReferenceEquals(sourceProject, targetProject))
        {
            return Array.Empty<ProjectTask>();
        }

        var subtree = EnumerateTaskSubtree(task, sourceProject).ToList();
        if (subtree.Count == 0)
        {
            return Array.Empty<ProjectTask>();
        }

        var movedTaskIds = subtree.Select(movedTask => movedTask.Id).ToHashSet();
        var updatedProjects = new HashSet<Project> { sourceProject, targetProject };
        // Removes links from tasks that stay behind, in any project, to the moved tasks, and marks
        // each such project dirty. For example, if task C stays and had moved task B as a
        // predecessor, C loses B.
        foreach (var existingTask in Projects.SelectMany(project => project.Tasks).Where(existingTask => !movedTaskIds.Contains(existingTask.Id)))
        {
            if (existingTask.Predecessors.RemoveAll(predecessor => movedTaskIds.Contains(predecessor.Id)) > 0)
            {
                updatedProjects.Add(existingTask.Project!);
            }
        }

        foreach (var movedTask in subtree)
        {
            // Tasks are removed from the source before being added to the target, so no moved task
            // stays listed in the source.
            sourceProject.Tasks.Remove(movedTask);
        }

        // Only the root is detached from its parent. The descendants keep their parents, which
        // move with them.
        task.ParentTask = null;
        foreach (var movedTask in subtree)
        {
            movedTask.Project = targetProject;
            ClearInvalidBudgetReferences(movedTask, targetProject);
            // A moved task keeps predecessors that move with it or already belong to the target;
            // others are dropped. For example, moved B keeps moved A and target task D but loses
            // task E left in the source.
            movedTask.Predecessors.RemoveAll(predecessor => !movedTaskIds.Contains(predecessor.Id) && !ReferenceEquals(predecessor.Project, targetProject));
            if (!targetProject.Tasks.Contains(movedTask))
            {
                targetProject.Tasks.Add(movedTask);
            }
        }

        foreach (var updatedProject in updatedProjects)
        {
            MarkProjectDirty(updatedProject);
        }

        // Selecting the target rebuilds the trees through the setter. The explicit refreshes cover
        // the case where the target was already selected and the setter returned early.
        SelectedProject = targetProject;
        RefreshProjectTree();
        RefreshTaskTree();

        return subtree;
    }

    /// <summary>
    /// Depth-first search across all roots for the node whose source is this exact object; the
    /// first match is returned.
    /// </summary>
    public ProjectTreeNode? FindNodeBySource(object source)
    {
        foreach (var root in ProjectTreeRoots)
        {
            var node = FindNodeBySource(root, source);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search by task reference; the first node found wins.
    /// </summary>
    public ProjectTaskTreeNode? FindTaskNodeByTask(ProjectTask task)
    {
        foreach (var root in TaskTreeRoots)
        {
            var node = FindTaskNodeByTask(root, task);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches only nodes flagged as risk nodes, so an action node built with the same risk is
    /// never returned.
    /// </summary>
    public ProjectRiskTreeNode? FindRiskNode(ProjectRisk risk)
    {
        foreach (var root in RiskTreeRoots)
        {
            var node = FindRiskNode(root, risk);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    public ProjectRiskTreeNode? FindRiskNode(ProjectRiskAction riskAction)
    {
        foreach (var root in RiskTreeRoots)
        {
            var node = FindRiskNode(root, riskAction);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches only the root nodes, matching the first whose Project is the given one; in flat
    /// view that can be any row of that project. The match is fully expanded and selected. Returns
    /// false when no root matches.
    /// </summary>
    private bool SelectNodeForProject(Project project)
    {
        var root = ProjectTreeRoots.FirstOrDefault(root => ReferenceEquals(root.Project, project));
        if (root is null)
        {
            return false;
        }

        ExpandSubtree(root);
        ExpandPath(root);
        SelectedProjectNode = root;
        return true;
    }

    /// <summary>
    /// Keyed by entity Id so the states survive the rebuild, which creates new node objects.
    /// </summary>
    private Dictionary<Guid, bool> CaptureProjectTreeExpansionState()
    {
        var expansionStates = new Dictionary<Guid, bool>();
        foreach (var root in ProjectTreeRoots)
        {
            CaptureProjectTreeExpansionState(root, expansionStates);
        }

        return expansionStates;
    }

    private Dictionary<Guid, bool> CaptureTaskTreeExpansionState()
    {
        var expansionStates = new Dictionary<Guid, bool>();
        foreach (var root in TaskTreeRoots)
        {
            CaptureTaskTreeExpansionState(root, expansionStates);
        }

        return expansionStates;
    }

    private static void CaptureTaskTreeExpansionState(ProjectTaskTreeNode node, IDictionary<Guid, bool> expansionStates)
    {
        expansionStates[node.Task.Id] = node.IsExpanded;
        foreach (var child in node.Children)
        {
            CaptureTaskTreeExpansionState(child, expansionStates);
        }
    }

    /// <summary>
    /// Nodes whose source is not an EntityBase have no key, so their state is not recorded.
    /// </summary>
    private static void CaptureProjectTreeExpansionState(ProjectTreeNode node, IDictionary<Guid, bool> expansionStates)
    {
        if (node.Source is EntityBase entity)
        {
            expansionStates[entity.Id] = node.IsExpanded;
        }

        foreach (var child in node.Children)
        {
            CaptureProjectTreeExpansionState(child, expansionStates);
        }
    }

    private void ApplyProjectTreeExpansionState(IReadOnlyDictionary<Guid, bool> expansionStates)
    {
        foreach (var root in ProjectTreeRoots)
        {
            ApplyProjectTreeExpansionState(root, expansionStates);
        }
    }

    private void ApplyTaskTreeExpansionState(IReadOnlyDictionary<Guid, bool> expansionStates)
    {
        foreach (var root in TaskTreeRoots)
        {
            ApplyTaskTreeExpansionState(root, expansionStates);
        }
    }

    /// <summary>
    /// Tasks missing from the dictionary, such as new ones, keep the node's default expansion.
    /// </summary>
    private static void ApplyTaskTreeExpansionState(ProjectTaskTreeNode node, IReadOnlyDictionary<Guid, bool> expansionStates)
    {
        if (expansionStates.TryGetValue(node.Task.Id, out var isExpanded))
        {
            node.IsExpanded = isExpanded;
        }

        foreach (var child in node.Children)
        {
            ApplyTaskTreeExpansionState(child, expansionStates);
        }
    }

    private static void ApplyProjectTreeExpansionState(ProjectTreeNode node, IReadOnlyDictionary<Guid, bool> expansionStates)
    {
        if (node.Source is EntityBase entity && expansionStates.TryGetValue(entity.Id, out var isExpanded))
        {
            node.IsExpanded = isExpanded;
        }

        foreach (var child in node.Children)
        {
            ApplyProjectTreeExpansionState(child, expansionStates);
        }
    }

    private static void ExpandSubtree(ProjectTreeNode node)
    {
        node.IsExpanded = true;
        foreach (var child in node.Children)
        {
            ExpandSubtree(child);
        }
    }

    private static void SetExpansionState(ProjectTreeNode node, bool isExpanded)
    {
        node.IsExpanded = isExpanded;
        foreach (var child in node.Children)
        {
            SetExpansionState(child, isExpanded);
        }
    }

    private static void SetExpansionState(ProjectTaskTreeNode node, bool isExpanded)
    {
        node.IsExpanded = isExpanded;
        foreach (var child in node.Children)
        {
            SetExpansionState(child, isExpanded);
        }
    }

    /// <summary>
    /// Pre-order and lazy: each node is yielded before its descendants.
    /// </summary>
    private static IEnumerable<ProjectTaskTreeNode> EnumerateTaskNodes(IEnumerable<ProjectTaskTreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var childNode in EnumerateTaskNodes(node.Children))
            {
                yield return childNode;
            }
        }
    }

    private static void SetExpansionState(ProjectRiskTreeNode node, bool isExpanded)
    {
        node.IsExpanded = isExpanded;
        foreach (var child in node.Children)
        {
            SetExpansionState(child, isExpanded);
        }
    }

    /// <summary>
    /// Drops dirty flags for removed projects. A Reset carries no old items, so the set is instead
    /// intersected with the projects that remain. Every project-dependent view is then rebuilt.
    /// </summary>
    private void Projects_OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var project in e.OldItems.OfType<Project>())
            {
                _dirtyProjectIds.Remove(project.Id);
            }
        }

        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            _dirtyProjectIds.IntersectWith(Projects.Select(project => project.Id));
        }

        RefreshProjectSelectionOptions();
        RefreshProjectTree();
        RefreshTaskTree();
        RefreshRisks();
        OnPropertyChanged(nameof(CanMoveSelectedTask));
    }

    /// <summary>
    /// Rebuilds the list only when forced, or when its contents or order differ. Selection then
    /// prefers the given project if it is selectable, keeps the current project if it is still
    /// selectable, and otherwise picks the first option, or null when there is none.
    /// </summary>
    private void RefreshProjectSelectionOptions(bool forceRebuild = false, Project? preferredProjectSelection = null)
    {
        var availableProjects = Projects
            .Where(project => IncludeInactiveProjects || project.Active)
            .OrderBy(project => project.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(project => project.Id)
            .ToList();

        var optionsChanged = forceRebuild || !ProjectSelectionOptions.SequenceEqual(availableProjects);
        if (optionsChanged)
        {
            ProjectSelectionOptions.Clear();
            foreach (var project in availableProjects)
            {
                ProjectSelectionOptions.Add(project);
            }
        }

        if (preferredProjectSelection is not null && availableProjects.Any(project => ReferenceEquals(project, preferredProjectSelection)))
        {
            if (!ReferenceEquals(_selectedProject, preferredProjectSelection))
            {
                SelectedProject = preferredProjectSelection;
            }
            else if (optionsChanged)
            {
                // Raised again after the list was refilled, so bindings read the selection against
                // the new items.
                OnPropertyChanged(nameof(SelectedProject));
            }

            return;
        }

        if (_selectedProject is not null && availableProjects.Any(project => ReferenceEquals(project, _selectedProject)))
        {
            if (optionsChanged)
            {
                OnPropertyChanged(nameof(SelectedProject));
            }

            return;
        }

        SelectedProject = availableProjects.FirstOrDefault();
    }

    /// <summary>
    /// Orders project-level purchase orders by number and categories by name, then re-sorts the
    /// combined list only when a sort column is set; with no sort, orders come before categories. A
    /// node that fails the filters is dropped unless it keeps matching children.
    /// </summary>
    private ProjectTreeNode? BuildProjectNode(Project project)
    {
        var purchaseOrderNodes = project.ProjectPurchaseOrders
            .OrderBy(po => po.PoNumber)
            .Select(po => BuildPurchaseOrderNode(project, category: null, po))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        var categoryNodes = project.BudgetCategories
            .OrderBy(category => category.Name)
            .Select(category => BuildCategoryNode(project, category))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        var childNodes = OrderProjectNodesForCurrentView(purchaseOrderNodes.Concat(categoryNodes));
        var projectNode = new ProjectTreeNode(
            ProjectTreeNodeKind.Project,
            project.Name,
            project.Description,
            source: project,
            project: project,
            budgetCategory: null,
            budgetItem: null,
            purchaseOrder: null,
            children: childNodes);

        return ShouldIncludeProjectNode(projectNode) ? projectNode : null;
    }

    private ProjectTreeNode? BuildCategoryNode(Project project, BudgetCategory category)
    {
        var budgetItemNodes = project.BudgetItems
            .Where(item => ReferenceEquals(item.Category, category))
            .OrderBy(item => item.Description)
            .Select(item => BuildBudgetItemNode(project, category, item))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        // Orders allocated to the category but to no budget item sit directly under the category,
        // ahead of the item nodes when no sort applies.
        var categoryAllocationNodes = category.PurchaseOrders
            .Where(po => po.BudgetItem is null)
            .OrderBy(po => po.PoNumber)
            .Select(po => BuildPurchaseOrderNode(project, category, po))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        var childNodes = OrderProjectNodesForCurrentView(categoryAllocationNodes.Concat(budgetItemNodes));
        var categoryNode = new ProjectTreeNode(
            ProjectTreeNodeKind.Category,
            category.Name,
            category.Description,
            source: category,
            project: project,
            budgetCategory: category,
            budgetItem: null,
            purchaseOrder: null,
            children: childNodes);

        return ShouldIncludeProjectNode(categoryNode) ? categoryNode : null;
    }

    private ProjectTreeNode? BuildBudgetItemNode(Project project, BudgetCategory category, BudgetItem item)
    {
        var purchaseOrderNodes = category.PurchaseOrders
            .Where(po => ReferenceEquals(po.BudgetItem, item))
            .OrderBy(po => po.PoNumber)
            .Select(po => BuildPurchaseOrderNode(project, category, po))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        // Summary line with the amounts in the current culture's currency format. A missing
        // description is shown as "(No description)".
        var detailSecondary = $"{item.Amount:C} budget, {item.TotalInvoiced:C} invoiced, {item.RemainingBalance:C} remaining";
        var itemNode = new ProjectTreeNode(
            ProjectTreeNodeKind.BudgetItem,
            item.Description ?? "(No description)",
            detailSecondary,
            source: item,
            project: project,
            budgetCategory: category,
            budgetItem: item,
            purchaseOrder: null,
            children: OrderProjectNodesForCurrentView(purchaseOrderNodes));

        return ShouldIncludeProjectNode(itemNode) ? itemNode : null;
    }

    private ProjectTreeNode? BuildPurchaseOrderNode(Project project, BudgetCategory? category, PurchaseOrder purchaseOrder)
    {
        var invoiceNodes = purchaseOrder.Invoices
            .OrderBy(invoice => invoice.InvoiceNumber)
            .Select(invoice => BuildInvoiceNode(project, category, purchaseOrder, invoice))
            .Where(node => node is not null)
            .Select(node => node!)
            .ToList();
        // Summary of the amount, the organisation (or "No organisation") and the short date.
        var detailSecondary = $"{purchaseOrder.Amount:C} with {purchaseOrder.Organisation?.Name ?? "No organisation"} on {purchaseOrder.Date:d}";
        var poNode = new ProjectTreeNode(
            ProjectTreeNodeKind.PurchaseOrder,
            purchaseOrder.PoNumber,
            detailSecondary,
            source: purchaseOrder,
            project: project,
            budgetCategory: category,
            budgetItem: purchaseOrder.BudgetItem,
            purchaseOrder: purchaseOrder,
            children: OrderProjectNodesForCurrentView(invoiceNodes));

        return ShouldIncludeProjectNode(poNode) ? poNode : null;
    }

    private ProjectTreeNode? BuildInvoiceNode(Project project, BudgetCategory? category, PurchaseOrder purchaseOrder, OrganisationInvoice invoice)
    {
        var detailSecondary = $"{invoice.Amount:C} due {invoice.DueDate:d}";
        var purchaseOrderNode = new ProjectTreeNode(
            ProjectTreeNodeKind.Invoice,
            invoice.InvoiceNumber,
            detailSecondary,
            source: invoice,
            project: project,
            budgetCategory: category,
            budgetItem: invoice.BudgetItem,
            purchaseOrder: purchaseOrder,
            children: []);

        return ShouldIncludeProjectNode(purchaseOrderNode) ? purchaseOrderNode : null;
    }

    /// <summary>
    /// Flat view emits every entity as a row without children: the project, its project-level
    /// orders with their invoices, categories, budget items that have a category, then category
    /// orders with their invoices. Each row is kept only if it matches the filters itself.
    /// </summary>
    private IEnumerable<ProjectTreeNode> BuildProjectFlatNodes(Project project)
    {
        var projectNode = new ProjectTreeNode(
            ProjectTreeNodeKind.Project,
            project.Name,
            project.Description,
            source: project,
            project: project,
            budgetCategory: null,
            budgetItem: null,
            purchaseOrder: null,
            children: []);
        if (ShouldIncludeProjectNode(projectNode))
        {
            yield return projectNode;
        }

        foreach (var po in project.ProjectPurchaseOrders)
        {
            foreach (var poNode in BuildPurchaseOrderFlatNodes(project, category: null, po))
            {
                yield return poNode;
            }
        }

        foreach (var category in project.BudgetCategories)
        {
            var categoryNode = new ProjectTreeNode(
                ProjectTreeNodeKind.Category,
                category.Name,
                category.Description,
                source: category,
                project: project,
                budgetCategory: category,
                budgetItem: null,
                purchaseOrder: null,
                children: []);
            if (ShouldIncludeProjectNode(categoryNode))
            {
                yield return categoryNode;
            }
        }

        // Budget items without a category are skipped here, just as the tree shows items only
        // under their category.
        foreach (var item in project.BudgetItems)
        {
            if (item.Category is null)
            {
                continue;
            }

            var detailSecondary = $"{item.Amount:C} budget, {item.TotalInvoiced:C} invoiced, {item.RemainingBalance:C} remaining";
            var itemNode = new ProjectTreeNode(
                ProjectTreeNodeKind.BudgetItem,
                item.Description ?? "(No description)",
                detailSecondary,
                source: item,
                project: project,
                budgetCategory: item.Category,
                budgetItem: item,
                purchaseOrder: null,
                children: []);
            if (ShouldIncludeProjectNode(itemNode))
            {
                yield return itemNode;
            }
        }

        foreach (var po in project.BudgetCategories.SelectMany(category => category.PurchaseOrders))
        {
            // Uses the order's resolved category for its rows, not the category it was listed
            // under.
            foreach (var poNode in BuildPurchaseOrderFlatNodes(project, po.ResolvedBudgetCategory, po))
            {
                yield return poNode;
            }
        }
    }

    private IEnumerable<ProjectTreeNode> BuildPurchaseOrderFlatNodes(Project project, BudgetCategory? category, PurchaseOrder purchaseOrder)
    {
        var detailSecondary = $"{purchaseOrder.Amount:C} with {purchaseOrder.Organisation?.Name ?? "No organisation"} on {purchaseOrder.Date:d}";
        var poNode = new ProjectTreeNode(
            ProjectTreeNodeKind.PurchaseOrder,
            purchaseOrder.PoNumber,
            detailSecondary,
            source: purchaseOrder,
            project: project,
            budgetCategory: category,
            budgetItem: purchaseOrder.BudgetItem,
            purchaseOrder: purchaseOrder,
            children: []);
        if (ShouldIncludeProjectNode(poNode))
        {
            yield return poNode;
        }

        foreach (var invoice in purchaseOrder.Invoices)
        {
            var invoiceDetailSecondary = $"{invoice.Amount:C} due {invoice.DueDate:d}";
            var invoiceNode = new ProjectTreeNode(
                ProjectTreeNodeKind.Invoice,
                invoice.InvoiceNumber,
                invoiceDetailSecondary,
                source: invoice,
                project: project,
                budgetCategory: category,
                budgetItem: invoice.BudgetItem,
                purchaseOrder: purchaseOrder,
                children: []);
            if (ShouldIncludeProjectNode(invoiceNode))
            {
                yield return invoiceNode;
            }
        }
    }

    /// <summary>
    /// Children are built first, so a parent survives the filters when any descendant does. With
    /// closed tasks hidden, a completed standard task is dropped when all its remaining children
    /// are notes, which includes having no children at all; an open child keeps it visible. Its
    /// note children are dropped with it.
    /// </summary>
    private ProjectTaskTreeNode? BuildTaskNode(ProjectTask task, ILookup<ProjectTask, ProjectTask> taskLookup, bool hideClosedTasks)
    {
        var children = OrderTasksForCurrentView(taskLookup[task])
            .Select(child => BuildTaskNode(child, taskLookup, hideClosedTasks))
            .Where(child => child is not null)
            .Select(child => child!)
            .ToList();

        if (hideClosedTasks && task.TaskType == ProjectTaskType.Standard && task.IsCompleted)
        {
            var hasOnlyNoteChildren = children.All(child => child.Task.TaskType == ProjectTaskType.Note);
            if (hasOnlyNoteChildren)
            {
                return null;
            }
        }

        // The fifth argument is true when the free-text task filter is active.
        var taskNode = new ProjectTaskTreeNode(
            task,
            children,
            GetTaskPriorityLabel(task.Priority),
            GetTaskPriorityColor(task.Priority),
            IsFilterActive(TaskTreeFilterText),
            Parameters.CompletedTaskColor,
            Parameters.ProgrammeOverScheduleColor);
        return ShouldIncludeTaskNode(taskNode) ? taskNode : null;
    }

    /// <summary>
    /// Emits one row per task, with no children. Completed standard tasks are skipped when closed
    /// tasks are hidden, and the fifth argument is always true here.
    /// </summary>
    private IEnumerable<ProjectTaskTreeNode> BuildTaskFlatNodes(Project project)
    {
        foreach (var task in project.Tasks)
        {
            if (HideClosedTasks && task.TaskType == ProjectTaskType.Standard && task.IsCompleted)
            {
                continue;
            }

            var taskNode = new ProjectTaskTreeNode(
                task,
                [],
                GetTaskPriorityLabel(task.Priority),
                GetTaskPriorityColor(task.Priority),
                showAllChildren: true,
                Parameters.CompletedTaskColor,
                Parameters.ProgrammeOverScheduleColor);
            if (ShouldIncludeTaskNode(taskNode))
            {
                yield return taskNode;
            }
        }
    }

    /// <summary>
    /// Actions are ordered by date, then description, and filtered one by one. The risk is kept
    /// when it matches or has any remaining action.
    /// </summary>
    private ProjectRiskTreeNode? BuildRiskNode(ProjectRisk risk)
    {
        var childNodes = risk.RiskActions
            .OrderBy(action => action.Date)
            .ThenBy(action => action.Description, StringComparer.CurrentCultureIgnoreCase)
            .Select(action => new ProjectRiskTreeNode(risk, action))
            .Where(ShouldIncludeRiskNode)
            .ToList();
        var riskNode = new ProjectRiskTreeNode(risk, OrderRiskNodesForCurrentView(childNodes));

        return ShouldIncludeRiskNode(riskNode) ? riskNode : null;
    }

    private IEnumerable<ProjectRiskTreeNode> BuildRiskFlatNodes(ProjectRisk risk)
    {
        var riskNode = new ProjectRiskTreeNode(risk, []);
        if (ShouldIncludeRiskNode(riskNode))
        {
            yield return riskNode;
        }

        foreach (var action in risk.RiskActions)
        {
            var actionNode = new ProjectRiskTreeNode(risk, action);
            if (ShouldIncludeRiskNode(actionNode))
            {
                yield return actionNode;
            }
        }
    }

    private static ProjectTreeNode? FindNodeBySource(ProjectTreeNode node, object source)
    {
        if (ReferenceEquals(node.Source, source))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindNodeBySource(child, source);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private static ProjectTaskTreeNode? FindTaskNodeByTask(ProjectTaskTreeNode node, ProjectTask task)
    {
        if (ReferenceEquals(node.Task, task))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindTaskNodeByTask(child, task);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private static ProjectRiskTreeNode? FindRiskNode(ProjectRiskTreeNode node, ProjectRisk risk)
    {
        if (ReferenceEquals(node.Risk, risk) && node.IsRiskNode)
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindRiskNode(child, risk);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private static ProjectRiskTreeNode? FindRiskNode(ProjectRiskTreeNode node, ProjectRiskAction riskAction)
    {
        if (ReferenceEquals(node.RiskAction, riskAction))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindRiskNode(child, riskAction);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Expands the node itself and every ancestor up to the root.
    /// </summary>
    private static void ExpandPath(ProjectTreeNode node)
    {
        node.IsExpanded = true;

        var current = node.Parent;
        while (current is not null)
        {
            current.IsExpanded = true;
            current = current.Parent;
        }
    }

    /// <summary>
    /// Expands the ancestors only, leaving the node's own expansion as it was.
    /// </summary>
    private static void ExpandAncestorPath(ProjectTreeNode node)
    {
        var current = node.Parent;
        while (current is not null)
        {
            current.IsExpanded = true;
            current = current.Parent;
        }
    }

    private static void ExpandPath(ProjectTaskTreeNode node)
    {
        node.IsExpanded = true;

        var current = node.Parent;
        while (current is not null)
        {
            current.IsExpanded = true;
            current = current.Parent;
        }
    }

    /// <summary>
    /// True when any ancestor is collapsed, meaning the node is hidden. The node's own expansion
    /// does not count.
    /// </summary>
    private static bool IsInCollapsedTaskSection(ProjectTaskTreeNode node)
    {
        var current = node.Parent;
        while (current is not null)
        {
            if (!current.IsExpanded)
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    private static void ExpandPath(ProjectRiskTreeNode node)
    {
        node.IsExpanded = true;

        var current = node.Parent;
        while (current is not null)
        {
            current.IsExpanded = true;
            current = current.Parent;
        }
    }

    /// <summary>
    /// Normalizes the width, stores it with a change notification under the calling property's
    /// name, and writes the pixel value to Parameters only when it changed.
    /// </summary>
    private void SetTaskColumnWidth(ref GridLength field, GridLength value, Action<double> updateParameter, double fallback, [CallerMemberName] string? propertyName = null)
    {
        var normalized = NormalizeTaskColumnWidth(value, fallback);
        if (!SetProperty(ref field, normalized, propertyName))
        {
            return;
        }

        updateParameter(normalized.Value);
    }

    /// <summary>
    /// Only positive absolute widths are kept; Auto, star and zero widths become the fallback. For
    /// example, a star width with a fallback of 120 gives 120 pixels.
    /// </summary>
    private static GridLength NormalizeTaskColumnWidth(GridLength value, double fallback)
    {
        return value.IsAbsolute && value.Value > 0
            ? new GridLength(value.Value)
            : new GridLength(fallback);
    }

    /// <summary>
    /// Zero or negative heights become 28.
    /// </summary>
    private static double NormalizeTreeViewLineHeight(double value)
    {
        return value > 0 ? value : 28;
    }

    /// <summary>
    /// Negative spacings become 2; zero is kept.
    /// </summary>
    private static double NormalizeTreeViewLineSpacing(double value)
    {
        return value >= 0 ? value : 2;
    }

    /// <summary>
    /// True only when the selected project-tree node is exactly of this kind.
    /// </summary>
    private bool IsSelected(ProjectTreeNodeKind kind) => SelectedProjectNode?.Kind == kind;

    private bool HasSelectedProjectContext() => SelectedProjectNode?.Project is not null;

    private static bool ProjectHasChildren(Project project)
    {
        return project.BudgetCategories.Count > 0
            || project.BudgetItems.Count > 0
            || project.Tasks.Count > 0
            || project.Risks.Count > 0
            || project.ProjectPurchaseOrders.Count > 0;
    }

    /// <summary>
    /// Counts budget items in the category, its purchase orders, and tasks that refer to it
    /// directly or through a budget item in it.
    /// </summary>
    private static bool CategoryHasChildren(BudgetCategory category)
    {
        return category.Project?.BudgetItems.Any(item => ReferenceEquals(item.Category, category)) == true
            || category.PurchaseOrders.Count > 0
            || category.Project?.Tasks.Any(task => ReferenceEquals(task.BudgetCategory, category) || ReferenceEquals(task.BudgetItem?.Category, category)) == true;
    }

    /// <summary>
    /// Counts purchase orders or invoices assigned to the item, and tasks that refer to it.
    /// </summary>
    private static bool BudgetItemHasChildren(BudgetItem item)
    {
        return item.Project?.PurchaseOrders.Any(purchaseOrder =>
            ReferenceEquals(purchaseOrder.BudgetItem, item)
            || purchaseOrder.Invoices.Any(invoice => ReferenceEquals(invoice.BudgetItem, item))) == true
            || item.Project?.Tasks.Any(task => ReferenceEquals(task.BudgetItem, item)) == true;
    }

    /// <summary>
    /// A budget item not found in the target is cleared first. A category not found in the target
    /// is then replaced by the remaining item's category, which is null if the item was just
    /// cleared. For example, when both come from the source project, both end up null.
    /// </summary>
    private static void ClearInvalidBudgetReferences(ProjectTask task, Project targetProject)
    {
        if (task.BudgetItem is not null && !targetProject.BudgetItems.Contains(task.BudgetItem))
        {
            task.BudgetItem = null;
        }

        if (task.BudgetCategory is not null && !targetProject.BudgetCategories.Contains(task.BudgetCategory))
        {
            task.BudgetCategory = task.BudgetItem?.Category;
        }
    }

    /// <summary>
    /// With no sort column, the given order is kept. Otherwise nodes sort by column value with
    /// blanks last, and ties are broken by title.
    /// </summary>
    private List<ProjectTreeNode> OrderProjectNodesForCurrentView(IEnumerable<ProjectTreeNode> nodes)
    {
        var list = nodes.ToList();
        if (_projectTreeSortColumn == ProjectTreeSortColumn.None)
        {
            return list;
        }

        return list
            .OrderBy(node => GetProjectTreeSortValue(node, _projectTreeSortColumn), new TreeSortValueComparer(_isProjectTreeSortAscending))
            .ThenBy(node => node.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// With no sort column, tasks go by title, then higher priority first, then earlier finish date
    /// with missing dates last, then open before completed.
    /// </summary>
    private List<ProjectTaskTreeNode> OrderTaskNodesForCurrentView(IEnumerable<ProjectTaskTreeNode> nodes)
    {
        var list = nodes.ToList();
        if (_taskTreeSortColumn == TaskTreeSortColumn.None)
        {
            return list
                .OrderBy(node => node.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(node => node.Task.Priority)
                .ThenBy(node => node.Task.FinishDate ?? DateOnly.MaxValue)
                .ThenBy(node => node.Task.IsCompleted)
                .ToList();
        }

        return list
            .OrderBy(node => GetTaskTreeSortValue(node.Task, _taskTreeSortColumn), new TreeSortValueComparer(_isTaskTreeSortAscending))
            .ThenBy(node => node.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns a lazy sequence. OrderTasks applies the same default order to task objects.
    /// </summary>
    private IEnumerable<ProjectTask> OrderTasksForCurrentView(IEnumerable<ProjectTask> tasks)
    {
        if (_taskTreeSortColumn == TaskTreeSortColumn.None)
        {
            return OrderTasks(tasks);
        }

        return tasks
            .OrderBy(task => GetTaskTreeSortValue(task, _taskTreeSortColumn), new TreeSortValueComparer(_isTaskTreeSortAscending))
            .ThenBy(task => task.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    private List<ProjectRiskTreeNode> OrderRiskNodesForCurrentView(IEnumerable<ProjectRiskTreeNode> nodes)
    {
        var list = nodes.ToList();
        if (_riskTreeSortColumn == RiskTreeSortColumn.None)
        {
            return list;
        }

        return list
            .OrderBy(node => GetRiskTreeSortValue(node, _riskTreeSortColumn), new TreeSortValueComparer(_isRiskTreeSortAscending))
            .ThenBy(node => node.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Flat view is used whenever a column filter is active or the sort column is anything other
    /// than None or Name. Sorting by Name keeps the hierarchy and sorts siblings.
    /// </summary>
    private bool IsProjectTreeFlatView => HasActiveColumnFilters(_projectTreeColumnFilters)
        || _projectTreeSortColumn is not (ProjectTreeSortColumn.None or ProjectTreeSortColumn.Name);

    /// <summary>
    /// Same rule for tasks; sorting by the Task column keeps the hierarchy.
    /// </summary>
    private bool IsTaskTreeFlatView => HasActiveColumnFilters(_taskTreeColumnFilters)
        || _taskTreeSortColumn is not (TaskTreeSortColumn.None or TaskTreeSortColumn.Task);

    /// <summary>
    /// Same rule for risks; sorting by the Title column keeps the hierarchy.
    /// </summary>
    private bool IsRiskTreeFlatView => HasActiveColumnFilters(_riskTreeColumnFilters)
        || _riskTreeSortColumn is not (RiskTreeSortColumn.None or RiskTreeSortColumn.Title);

    /// <summary>
    /// In the tree, a node that fails the filters stays when it still has children, so the
    /// ancestors of matches remain visible. Flat rows must match on their own.
    /// </summary>
    private bool ShouldIncludeProjectNode(ProjectTreeNode node)
    {
        return ProjectNodeMatchesFilters(node)
            || (!IsProjectTreeFlatView && node.Children.Count > 0);
    }

    private bool ShouldIncludeTaskNode(ProjectTaskTreeNode node)
    {
        return TaskNodeMatchesFilters(node)
            || (!IsTaskTreeFlatView && node.Children.Count > 0);
    }

    private bool ShouldIncludeRiskNode(ProjectRiskTreeNode node)
    {
        return RiskNodeMatchesFilters(node)
            || (!IsRiskTreeFlatView && node.Children.Count > 0);
    }

    /// <summary>
    /// The free-text filter must match some field, and every column filter must match its own
    /// column.
    /// </summary>
    private bool ProjectNodeMatchesFilters(ProjectTreeNode node)
    {
        return (!IsFilterActive(ProjectTreeFilterText) || ProjectNodeMatchesFilter(node, ProjectTreeFilterText))
            && ColumnFiltersMatch(_projectTreeColumnFilters, column => GetProjectTreeColumnText(node, column));
    }

    private bool TaskNodeMatchesFilters(ProjectTaskTreeNode node)
    {
        return (!IsFilterActive(TaskTreeFilterText) || TaskNodeMatchesFilter(node, TaskTreeFilterText))
            && ColumnFiltersMatch(_taskTreeColumnFilters, column => GetTaskTreeColumnText(node, column));
    }

    private bool RiskNodeMatchesFilters(ProjectRiskTreeNode node)
    {
        return (!IsFilterActive(RiskTreeFilterText) || RiskNodeMatchesFilter(node, RiskTreeFilterText))
            && ColumnFiltersMatch(_riskTreeColumnFilters, column => GetRiskTreeColumnText(node, column));
    }

    /// <summary>
    /// Fields searched by the free-text filter; a hit in any one of them is enough.
    /// </summary>
    private static bool ProjectNodeMatchesFilter(ProjectTreeNode node, string filterText)
    {
        return TextMatchesFilter(
            filterText,
            node.TypeLabel,
            node.Title,
            node.DetailPrimary,
            node.BudgetAmount,
            node.BudgetOrdered,
            node.BudgetRemaining,
            node.PeriodReceived,
            node.PeriodDue,
            node.Amount,
            node.Balance,
            node.InvoiceAmount,
            node.DetailSecondary,
            node.Subtitle);
    }

    private static bool TaskNodeMatchesFilter(ProjectTaskTreeNode node, string filterText)
    {
        return TextMatchesFilter(
            filterText,
            node.Title,
            node.Status,
            node.CompletedDate,
            node.StartDate,
            node.FinishDate,
            node.AnticipatedStartDate,
            node.AnticipatedEndDate,
            node.Duration,
            node.DurationType,
            node.Priority,
            node.Moscow,
            node.AssignedTo,
            node.Description,
            node.Predecessors);
    }

    private static bool RiskNodeMatchesFilter(ProjectRiskTreeNode node, string filterText)
    {
        return TextMatchesFilter(
            filterText,
            node.Title,
            node.Status,
            node.Probability,
            node.Impact,
            node.Action,
            node.ReviewOrActionDate,
            node.ClosedDate,
            node.Description);
    }

    /// <summary>
    /// Unknown columns give null, which fails any active filter set on them.
    /// </summary>
    private static string? GetProjectTreeColumnText(ProjectTreeNode node, ProjectTreeSortColumn column)
    {
        return column switch
        {
            ProjectTreeSortColumn.Type => node.TypeLabel,
            ProjectTreeSortColumn.Name => node.Title,
            ProjectTreeSortColumn.Reference => node.DetailPrimary,
            ProjectTreeSortColumn.BudgetAmount => node.BudgetAmount,
            ProjectTreeSortColumn.BudgetOrdered => node.BudgetOrdered,
            ProjectTreeSortColumn.BudgetRemaining => node.BudgetRemaining,
            ProjectTreeSortColumn.PeriodReceived => node.PeriodReceived,
            ProjectTreeSortColumn.PeriodDue => node.PeriodDue,
            ProjectTreeSortColumn.Amount => node.Amount,
            ProjectTreeSortColumn.Balance => node.Balance,
            ProjectTreeSortColumn.InvoiceAmount => node.InvoiceAmount,
            ProjectTreeSortColumn.Details => node.DetailSecondary,
            _ => null
        };
    }

    private static string? GetTaskTreeColumnText(ProjectTaskTreeNode node, TaskTreeSortColumn column)
    {
        return column switch
        {
            TaskTreeSortColumn.Task => node.Title,
            TaskTreeSortColumn.Status => node.Status,
            TaskTreeSortColumn.CompletedDate => node.CompletedDate,
            TaskTreeSortColumn.StartDate => node.StartDate,
            TaskTreeSortColumn.FinishDate => node.FinishDate,
            TaskTreeSortColumn.AnticipatedStartDate => node.AnticipatedStartDate,
            TaskTreeSortColumn.AnticipatedEndDate => node.AnticipatedEndDate,
            TaskTreeSortColumn.Duration => node.Duration,
            TaskTreeSortColumn.DurationType => node.DurationType,
            TaskTreeSortColumn.Priority => node.Priority,
            TaskTreeSortColumn.Moscow => node.Moscow,
            TaskTreeSortColumn.AssignedTo => node.AssignedTo,
            TaskTreeSortColumn.BudgetCategory => node.BudgetCategory,
            TaskTreeSortColumn.BudgetItem => node.BudgetItem,
            TaskTreeSortColumn.Description => node.Description,
            TaskTreeSortColumn.Predecessors => node.Predecessors,
            _ => null
        };
    }

    private static string? GetRiskTreeColumnText(ProjectRiskTreeNode node, RiskTreeSortColumn column)
    {
        return column switch
        {
            RiskTreeSortColumn.Title => node.Title,
            RiskTreeSortColumn.Status => node.Status,
            RiskTreeSortColumn.Probability => node.Probability,
            RiskTreeSortColumn.Impact => node.Impact,
            RiskTreeSortColumn.Action => node.Action,
            RiskTreeSortColumn.ReviewOrActionDate => node.ReviewOrActionDate,
            RiskTreeSortColumn.ClosedDate => node.ClosedDate,
            RiskTreeSortColumn.Description => node.Description,
            _ => null
        };
    }

    /// <summary>
    /// Returns comparable values: numbers for amount columns and display text for the others, so
    /// amounts sort numerically. A category's budget amount is its remaining plus ordered value, so
    /// 400 remaining and 600 ordered sort as 1000. Kinds with no value give null and sort last.
    /// </summary>
    private static object? GetProjectTreeSortValue(ProjectTreeNode node, ProjectTreeSortColumn column)
    {
        return column switch
        {
            ProjectTreeSortColumn.Type => node.TypeLabel,
            ProjectTreeSortColumn.Name => node.Title,
            ProjectTreeSortColumn.Reference => node.DetailPrimary,
            ProjectTreeSortColumn.BudgetAmount => node.Kind switch
            {
                ProjectTreeNodeKind.Project when node.Project is not null => node.Project.TotalBudget,
                ProjectTreeNodeKind.Category when node.HasBudgetRemaining => node.BudgetRemainingValue + GetProjectNodeBudgetOrderedValue(node),
                ProjectTreeNodeKind.BudgetItem when node.BudgetItem is not null => node.BudgetItem.Amount,
                _ => null
            },
            ProjectTreeSortColumn.BudgetOrdered => GetProjectNodeBudgetOrderedValue(node),
            ProjectTreeSortColumn.BudgetRemaining => node.HasBudgetRemaining ? node.BudgetRemainingValue : null,
            ProjectTreeSortColumn.PeriodReceived => node.PeriodReceived,
            ProjectTreeSortColumn.PeriodDue => node.PeriodDue,
            ProjectTreeSortColumn.Amount => node.Kind == ProjectTreeNodeKind.PurchaseOrder ? node.PurchaseOrder?.Amount : null,
            ProjectTreeSortColumn.Balance => node.HasBalance ? node.BalanceValue : null,
            ProjectTreeSortColumn.InvoiceAmount => node.Invoice?.Amount,
            ProjectTreeSortColumn.Details => node.DetailSecondary,
            _ => node.Title
        };
    }

    /// <summary>
    /// The ordered value is the project's committed total, the sum of a category's order amounts,
    /// or the sum of the project's orders linked to the budget item.
    /// </summary>
    private static decimal? GetProjectNodeBudgetOrderedValue(ProjectTreeNode node)
    {
        return node.Kind switch
        {
            ProjectTreeNodeKind.Project when node.Project is not null => node.Project.TotalCommitted,
            ProjectTreeNodeKind.Category when node.Category is not null => node.Category.PurchaseOrders.Sum(po => po.Amount),
            ProjectTreeNodeKind.BudgetItem when node.Project is not null && node.BudgetItem is not null => node.Project.PurchaseOrders
                .Where(purchaseOrder => ReferenceEquals(purchaseOrder.BudgetItem, node.BudgetItem))
                .Sum(purchaseOrder => purchaseOrder.Amount),
            _ => null
        };
    }

    /// <summary>
    /// Notes give null for the standard-only columns, so they sort after tasks in either direction.
    /// Status maps to "Note", "Completed" or "Open". Duration columns are null for zero or negative
    /// durations, and a note's description is its plain text.
    /// </summary>
    private object? GetTaskTreeSortValue(ProjectTask task, TaskTreeSortColumn column)
    {
        return column switch
        {
            TaskTreeSortColumn.Task => task.Name,
            TaskTreeSortColumn.Status => task.TaskType == ProjectTaskType.Note
                ? "Note"
                : task.IsCompleted ? "Completed" : "Open",
            TaskTreeSortColumn.CompletedDate => task.TaskType == ProjectTaskType.Standard ? task.CompletedDate : null,
            TaskTreeSortColumn.StartDate => task.TaskType == ProjectTaskType.Standard ? task.StartDate : null,
            TaskTreeSortColumn.FinishDate => task.TaskType == ProjectTaskType.Standard ? task.FinishDate : null,
            TaskTreeSortColumn.AnticipatedStartDate => task.TaskType == ProjectTaskType.Standard ? task.AnticipatedStartDate : null,
            TaskTreeSortColumn.AnticipatedEndDate => task.TaskType == ProjectTaskType.Standard ? task.AnticipatedEndDate : null,
            TaskTreeSortColumn.Duration => task.TaskType == ProjectTaskType.Standard && task.Duration > 0 ? task.Duration : null,
            TaskTreeSortColumn.DurationType => task.TaskType == ProjectTaskType.Standard && task.Duration > 0 ? task.DurationUnit.ToString() : null,
            TaskTreeSortColumn.Priority => task.TaskType == ProjectTaskType.Standard ? task.Priority : null,
            TaskTreeSortColumn.Moscow => task.TaskType == ProjectTaskType.Standard ? task.Moscow : null,
            TaskTreeSortColumn.AssignedTo => task.TaskType == ProjectTaskType.Standard ? task.AssignedTo?.FullName ?? task.AssignedTo?.Name : null,
            TaskTreeSortColumn.BudgetCategory => task.TaskType == ProjectTaskType.Standard ? task.BudgetCategory?.Name ?? task.BudgetItem?.Category?.Name : null,
            TaskTreeSortColumn.BudgetItem => task.TaskType == ProjectTaskType.Standard ? task.BudgetItem?.Description : null,
            TaskTreeSortColumn.Description => task.TaskType == ProjectTaskType.Note
                ? TaskNoteRichTextService.ExtractPlainText(task.NoteContent, task.Description)
                : task.Description,
            TaskTreeSortColumn.Predecessors => task.TaskType == ProjectTaskType.Standard
                ? string.Join(", ", task.Predecessors.Select(predecessor => predecessor.Name))
                : null,
            _ => task.Name
        };
    }

    /// <summary>
    /// Action rows have no probability, impact or closed date, so they sort last on those columns.
    /// The review column uses the risk's review date or the action's date.
    /// </summary>
    private static object? GetRiskTreeSortValue(ProjectRiskTreeNode node, RiskTreeSortColumn column)
    {
        var risk = node.Risk;
        return column switch
        {
            RiskTreeSortColumn.Title => node.Title,
            RiskTreeSortColumn.Status => node.Status,
            RiskTreeSortColumn.Probability => node.IsRiskNode ? risk.Probability : null,
            RiskTreeSortColumn.Impact => node.IsRiskNode ? risk.Impact : null,
            RiskTreeSortColumn.Action => node.Action,
            RiskTreeSortColumn.ReviewOrActionDate => node.IsRiskNode ? risk.ReviewDate : node.RiskAction?.Date,
            RiskTreeSortColumn.ClosedDate => node.IsRiskNode ? risk.ClosedDate : null,
            RiskTreeSortColumn.Description => node.Description,
            _ => node.Title
        };
    }

    private static bool IsFilterActive(string filterText)
    {
        return !string.IsNullOrWhiteSpace(filterText);
    }

    /// <summary>
    /// Trims the text; blank input removes the column's entry instead of storing it.
    /// </summary>
    private static void SetColumnFilter<TColumn>(IDictionary<TColumn, string> filters, TColumn column, string? filterText)
        where TColumn : struct, Enum
    {
        var normalized = filterText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            filters.Remove(column);
            return;
        }

        filters[column] = normalized;
    }

    private static bool HasActiveColumnFilters<TColumn>(IReadOnlyDictionary<TColumn, string> filters)
        where TColumn : struct, Enum
    {
        return filters.Values.Any(IsFilterActive);
    }

    /// <summary>
    /// Every stored filter must match its column text; with no filters the result is true.
    /// </summary>
    private static bool ColumnFiltersMatch<TColumn>(
        IReadOnlyDictionary<TColumn, string> filters,
        Func<TColumn, string?> resolveColumnText)
        where TColumn : struct, Enum
    {
        return filters.All(filter => TextMatchesFilter(filter.Value, resolveColumnText(filter.Key)));
    }

    /// <summary>
    /// An inactive filter matches everything. Otherwise the trimmed filter must appear,
    /// case-insensitively in the current culture, in at least one non-blank value. For example, "
    /// cab " matches "Cable".
    /// </summary>
    private static bool TextMatchesFilter(string? filterText, params string?[] values)
    {
        if (!IsFilterActive(filterText))
        {
            return true;
        }

        var normalizedFilter = filterText!.Trim();
        return values.Any(value => !string.IsNullOrWhiteSpace(value)
            && value.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Sorts null and whitespace-only strings last in both directions, since only the non-blank
    /// comparison is negated. For example, descending order gives 5, 3, then blank.
    /// </summary>
    private sealed class TreeSortValueComparer(bool ascending) : IComparer<object?>
    {
        private readonly bool _ascending = ascending;

        public int Compare(object? x, object? y)
        {
            var xBlank = IsBlank(x);
            var yBlank = IsBlank(y);
            if (xBlank && yBlank)
            {
                return 0;
            }

            if (xBlank)
            {
                return 1;
            }

            if (yBlank)
            {
                return -1;
            }

            var comparison = CompareNonBlank(x, y);
            return _ascending ? comparison : -comparison;
        }

        /// <summary>
        /// Whitespace-only strings count as blank, the same as null.
        /// </summary>
        private static bool IsBlank(object? value)
        {
            return value is null || value is string text && string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Strings compare case-insensitively, and same-type IComparable values use their own
        /// comparison. Mixed types fall back to comparing their text, for example a decimal against
        /// a date.
        /// </summary>
        private static int CompareNonBlank(object? x, object? y)
        {
            if (x is string xText && y is string yText)
            {
                return StringComparer.CurrentCultureIgnoreCase.Compare(xText, yText);
            }

            if (x!.GetType() == y!.GetType() && x is IComparable comparable)
            {
                return comparable.CompareTo(y);
            }

            return StringComparer.CurrentCultureIgnoreCase.Compare(x.ToString(), y.ToString());
        }
    }

    /// <summary>
    /// Default task order: name, then higher priority first, then earlier finish date with none
    /// last, then open before completed.
    /// </summary>
    private static IEnumerable<ProjectTask> OrderTasks(IEnumerable<ProjectTask> tasks)
    {
        return tasks
            .OrderBy(task => task.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(task => task.Priority)
            .ThenBy(task => task.FinishDate ?? DateOnly.MaxValue)
            .ThenBy(task => task.IsCompleted);
    }

    /// <summary>
    /// Yields the root, then each child's subtree depth-first. Children are the tasks in the
    /// project list whose parent is this task, collected into a list before recursing.
    /// </summary>
    private static IEnumerable<ProjectTask> EnumerateTaskSubtree(ProjectTask rootTask, Project project)
    {
        yield return rootTask;
        foreach (var child in project.Tasks.Where(task => ReferenceEquals(task.ParentTask, rootTask)).ToList())
        {
            foreach (var descendant in EnumerateTaskSubtree(child, project))
            {
                yield return descendant;
            }
        }
    }
}
