/*
 * Presents a modal form for changing several fields at once on a set of project tasks: budget
 * category, budget item, MoSCoW rating, assignee and priority, each gated by its own check box. A
 * private view model builds the choice lists from the project, the priority definitions and the
 * tasks, and preselects a value where every task agrees, otherwise falling back to a default or
 * the list's first entry. Picking a budget category rebuilds the budget item list, so item choices
 * belong to the selected category. The window exposes its results by reading straight from the
 * view model, and acceptance requires at least one check box to be ticked.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

public sealed class ProjectTaskBulkUpdateDialog : Window
{
    private readonly ProjectTaskBulkUpdateDialogViewModel _viewModel;

    public ProjectTaskBulkUpdateDialog(
        Project project,
        Contact? currentUserContact,
        IEnumerable<TaskPriorityDefinition> taskPriorities,
        IReadOnlyList<ProjectTask> tasks)
    {
        // A single task gets a singular title; otherwise the count is shown, so three tasks give
        // "Update 3 Selected Tasks".
        Title = tasks.Count == 1 ? "Update Selected Task Details" : $"Update {tasks.Count} Selected Tasks";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 660, 430);

        // Each control below binds by property name to this view model through the DataContext;
        // nameof keeps those names in step with the view model's members.
        _viewModel = new ProjectTaskBulkUpdateDialogViewModel(project, currentUserContact, taskPriorities, tasks);
        DataContext = _viewModel;

        // Each field pairs a check box bound to an Update flag with a combo box bound to an
        // options list, its selected option, and the option member shown as text, which is Label
        // for priority and Name for the others.
        var budgetCategoryCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTaskBulkUpdateDialogViewModel.UpdateBudgetCategory));
        var budgetCategoryComboBox = DialogLayout.BoundComboBox(nameof(ProjectTaskBulkUpdateDialogViewModel.BudgetCategoryOptions), nameof(ProjectTaskBulkUpdateDialogViewModel.SelectedBudgetCategoryOption), nameof(BudgetCategoryOption.Name));
        var budgetItemCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTaskBulkUpdateDialogViewModel.UpdateBudgetItem));
        var budgetItemComboBox = DialogLayout.BoundComboBox(nameof(ProjectTaskBulkUpdateDialogViewModel.BudgetItemOptions), nameof(ProjectTaskBulkUpdateDialogViewModel.SelectedBudgetItemOption), nameof(BudgetItemOption.Name));
        var moscowCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTaskBulkUpdateDialogViewModel.UpdateMoscow));
        var moscowComboBox = DialogLayout.BoundComboBox(nameof(ProjectTaskBulkUpdateDialogViewModel.MoscowOptions), nameof(ProjectTaskBulkUpdateDialogViewModel.SelectedMoscowOption), nameof(MoscowOption.Name));
        var assignedToCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTaskBulkUpdateDialogViewModel.UpdateAssignedTo));
        var assignedToComboBox = DialogLayout.BoundComboBox(nameof(ProjectTaskBulkUpdateDialogViewModel.AssigneeOptions), nameof(ProjectTaskBulkUpdateDialogViewModel.SelectedAssigneeOption), nameof(AssigneeOption.Name));
        var priorityCheckBox = DialogLayout.BoundCheckBox(nameof(ProjectTaskBulkUpdateDialogViewModel.UpdatePriority));
        var priorityComboBox = DialogLayout.BoundComboBox(nameof(ProjectTaskBulkUpdateDialogViewModel.PriorityOptions), nameof(ProjectTaskBulkUpdateDialogViewModel.SelectedPriorityOption), nameof(PriorityOption.Label));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Budget Category", BuildUpdateField(budgetCategoryCheckBox, budgetCategoryComboBox));
        DialogLayout.AddRow(grid, "Budget Item", BuildUpdateField(budgetItemCheckBox, budgetItemComboBox));
        DialogLayout.AddRow(grid, "MoSCoW", BuildUpdateField(moscowCheckBox, moscowComboBox));
        DialogLayout.AddRow(grid, "Allocated To", BuildUpdateField(assignedToCheckBox, assignedToComboBox));
        DialogLayout.AddRow(grid, "Priority", BuildUpdateField(priorityCheckBox, priorityComboBox));

        var okButton = DialogLayout.SaveButton(this, _viewModel, "Apply");
        // IsCancel lets the Escape key trigger this button as well as a click.
        var cancelButton = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.WrapWithoutScroll(grid, cancelButton, okButton);
    }

    /// <summary>
    /// The value properties below report the current selection whether or not its flag is ticked,
    /// so the matching Update flag decides whether the value means anything.
    /// </summary>
    public bool UpdateBudgetCategory => _viewModel.UpdateBudgetCategory;

    public BudgetCategory? BudgetCategory => _viewModel.BudgetCategory;

    public bool UpdateBudgetItem => _viewModel.UpdateBudgetItem;

    public BudgetItem? BudgetItem => _viewModel.BudgetItem;

    public bool UpdateMoscow => _viewModel.UpdateMoscow;

    public MoscowPriority Moscow => _viewModel.Moscow;

    public bool UpdateAssignedTo => _viewModel.UpdateAssignedTo;

    public Contact? AssignedTo => _viewModel.AssignedTo;

    public bool UpdatePriority => _viewModel.UpdatePriority;

    public int Priority => _viewModel.Priority;

    private static FrameworkElement BuildUpdateField(CheckBox checkBox, ComboBox comboBox)
    {
        // The check box is docked left with a gap, and the combo box, added last, fills the rest
        // of the DockPanel through its default last-child fill.
        checkBox.Margin = new Thickness(0, 0, 10, 0);
        comboBox.MinWidth = 320;
        comboBox.VerticalAlignment = VerticalAlignment.Center;

        var panel = new DockPanel();
        DockPanel.SetDock(checkBox, Dock.Left);
        panel.Children.Add(checkBox);
        panel.Children.Add(comboBox);

        return panel;
    }

    /// <summary>
    /// Returns the one object shared by every value, compared by reference, or null when the list
    /// is empty or the values differ; [a, a] gives a, [a, a, b] gives null, and all-null input
    /// gives null because the first value is null.
    /// </summary>
    private static T? ResolveCommonReference<T>(IEnumerable<T> values) where T : class
    {
        // Materialized once so the source is enumerated a single time for both the count and the
        // comparison.
        var items = values.ToList();
        if (items.Count == 0)
        {
            return null;
        }

        var first = items[0];
        return items.All(value => ReferenceEquals(value, first)) ? first : null;
    }

    private static IReadOnlyList<PriorityOption> BuildPriorityOptions(
        IEnumerable<TaskPriorityDefinition> definitions,
        IEnumerable<ProjectTask> tasks)
    {
        // None with value 0 is added first so tasks without a priority have an entry to select.
        var options = new List<PriorityOption>
        {
            new PriorityOption("None", 0)
        };

        // Only definitions with a positive value and a non-blank name become options, labelled
        // with both name and value.
        options.AddRange(definitions
            .Where(definition => definition.Value > 0 && !string.IsNullOrWhiteSpace(definition.Name))
            .OrderByDescending(definition => definition.Value)
            .Select(definition => new PriorityOption($"{definition.Name} ({definition.Value})", definition.Value)));

        // Priorities found on tasks but missing from the definitions get a generated P label so a
        // common value can still be preselected; OrderByDescending buffers the whole query before
        // the loop body runs, so the options.All check sees the list as it was before these adds,
        // and Distinct prevents repeats.
        foreach (var priority in tasks
                     .Select(task => task.Priority)
                     .Where(priority => priority > 0 && options.All(option => option.Value != priority))
                     .Distinct()
                     .OrderByDescending(priority => priority))
        {
            options.Add(new PriorityOption($"P{priority}", priority));
        }

        // Definitions High = 3 and Low = 1 with task priorities 5, 5 and 0 give P5, High (3), Low
        // (1), None, highest value first.
        return options.OrderByDescending(option => option.Value).ToList();
    }

    /// <summary>
    /// The four fixed MoSCoW choices; the constructor's First lookup expects the common or default
    /// value to be among them.
    /// </summary>
    private static IReadOnlyList<MoscowOption> BuildMoscowOptions()
    {
        return new[]
        {
            new MoscowOption("Must", MoscowPriority.Must),
            new MoscowOption("Should", MoscowPriority.Should),
            new MoscowOption("Could", MoscowPriority.Could),
            new MoscowOption("Won't", MoscowPriority.Wont)
        };
    }

    private static IReadOnlyList<AssigneeOption> BuildAssigneeOptions(Project project, Contact? currentUserContact)
    {
        // (Unassigned) carries a null contact and sits first, so it is both the fallback selection
        // and the direct match when the tasks have no common assignee.
        var options = new List<AssigneeOption>
        {
            new AssigneeOption("(Unassigned)", null)
        };

        // Remaining entries come from TaskAssigneeCandidateService in the order it returns them,
        // labelled by display name.
        options.AddRange(TaskAssigneeCandidateService.Build(project, currentUserContact)
            .Select(contact => new AssigneeOption(contact.DisplayName, contact)));

        return options;
    }

    /// <summary>
    /// Each option record pairs display text with a domain value; the view model locates options by
    /// reference to that value.
    /// </summary>
    private sealed record BudgetCategoryOption(string Name, BudgetCategory? BudgetCategory);

    private sealed record BudgetItemOption(string Name, BudgetItem? BudgetItem);

    private sealed record PriorityOption(string Label, int Value);

    private sealed record MoscowOption(string Name, MoscowPriority Value);

    private sealed record AssigneeOption(string Name, Contact? Contact);

    /// <summary>
    /// Holds the five update flags and the five selections, raising change notifications through
    /// SetProperty inherited from DialogViewModelBase.
    /// </summary>
    private sealed class ProjectTaskBulkUpdateDialogViewModel : DialogViewModelBase
    {
        private readonly Project _project;
        /// <summary>
        /// The budget item shared by every task, kept so each rebuild of the item list can reselect
        /// it when it belongs to the newly chosen category.
        /// </summary>
        private readonly BudgetItem? _initialBudgetItem;
        private BudgetCategoryOption? _selectedBudgetCategoryOption;
        private BudgetItemOption? _selectedBudgetItemOption;
        private MoscowOption? _selectedMoscowOption;
        private AssigneeOption? _selectedAssigneeOption;
        private PriorityOption? _selectedPriorityOption;
        private bool _updateBudgetCategory;
        private bool _updateBudgetItem;
        private bool _updateMoscow;
        private bool _updateAssignedTo;
        private bool _updatePriority;

        public ProjectTaskBulkUpdateDialogViewModel(
            Project project,
            Contact? currentUserContact,
            IEnumerable<TaskPriorityDefinition> taskPriorities,
            IReadOnlyList<ProjectTask> tasks)
        {
            _project = project;
            // Resolved before RefreshBudgetCategories runs, because selecting a category rebuilds
            // the item list and that rebuild reads this field.
            _initialBudgetItem = ResolveCommonReference(tasks.Select(task => task.BudgetItem));
            BudgetCategoryOptions = new ObservableCollection<BudgetCategoryOption>();
            // Created before any category is selected, since the category setter clears and
            // refills this collection.
            BudgetItemOptions = new ObservableCollection<BudgetItemOption>();
            MoscowOptions = new ObservableCollection<MoscowOption>(BuildMoscowOptions());
            AssigneeOptions = new ObservableCollection<AssigneeOption>(BuildAssigneeOptions(project, currentUserContact));
            PriorityOptions = new ObservableCollection<PriorityOption>(BuildPriorityOptions(taskPriorities, tasks));

            // A task with no category of its own counts under its budget item's category; tasks
            // whose categories differ leave (No budget category) selected.
            RefreshBudgetCategories(ResolveCommonReference(tasks.Select(task => task.BudgetCategory ?? task.BudgetItem?.Category)));
            // Builds the item list for whichever category ended up selected and reselects the
            // shared initial item if that category contains it.
            RefreshBudgetItems();

            // First throws if no option matches, so the value from ResolveCommonMoscow has to be
            // one of the four listed.
            SelectedMoscowOption = MoscowOptions.First(option => option.Value == ResolveCommonMoscow(tasks));

            var commonAssignee = ResolveCommonReference(tasks.Select(task => task.AssignedTo));
            // Tasks assigned to different contacts resolve to null, which matches (Unassigned); a
            // shared contact absent from the candidate list also falls back to that first entry.
            SelectedAssigneeOption = AssigneeOptions.FirstOrDefault(option => ReferenceEquals(option.Contact, commonAssignee))
                ?? AssigneeOptions[0];

            var commonPriority = ResolveCommonPriority(tasks);
            // The fallback is the first option, which after the descending sort holds the highest
            // value.
            SelectedPriorityOption = PriorityOptions.FirstOrDefault(option => option.Value == commonPriority)
                ?? PriorityOptions[0];
        }

        public ObservableCollection<BudgetCategoryOption> BudgetCategoryOptions { get; }

        public ObservableCollection<BudgetItemOption> BudgetItemOptions { get; }

        public ObservableCollection<MoscowOption> MoscowOptions { get; }

        public ObservableCollection<AssigneeOption> AssigneeOptions { get; }

        public ObservableCollection<PriorityOption> PriorityOptions { get; }

        public bool UpdateBudgetCategory
        {
            get => _updateBudgetCategory;
            set => SetProperty(ref _updateBudgetCategory, value);
        }

        public BudgetCategory? BudgetCategory => SelectedBudgetCategoryOption?.BudgetCategory;

        public BudgetCategoryOption? SelectedBudgetCategoryOption
        {
            get => _selectedBudgetCategoryOption;
            set
            {
                // Only a reported change of category rebuilds the items, which also resets the
                // item selection; switching to a category that lacks the initial item selects (No
                // budget item).
                if (SetProperty(ref _selectedBudgetCategoryOption, value))
                {
                    RefreshBudgetItems();
                }
            }
        }

        public bool UpdateBudgetItem
        {
            get => _updateBudgetItem;
            set => SetProperty(ref _updateBudgetItem, value);
        }

        public BudgetItem? BudgetItem => SelectedBudgetItemOption?.BudgetItem;

        public BudgetItemOption? SelectedBudgetItemOption
        {
            get => _selectedBudgetItemOption;
            set => SetProperty(ref _selectedBudgetItemOption, value);
        }

        public bool UpdateMoscow
        {
            get => _updateMoscow;
            set => SetProperty(ref _updateMoscow, value);
        }

        /// <summary>
        /// Without a selection the value reads as Should, the same default used when tasks
        /// disagree.
        /// </summary>
        public MoscowPriority Moscow => SelectedMoscowOption?.Value ?? MoscowPriority.Should;

        public MoscowOption? SelectedMoscowOption
        {
            get => _selectedMoscowOption;
            set => SetProperty(ref _selectedMoscowOption, value);
        }

        public bool UpdateAssignedTo
        {
            get => _updateAssignedTo;
            set => SetProperty(ref _updateAssignedTo, value);
        }

        public Contact? AssignedTo => SelectedAssigneeOption?.Contact;

        public AssigneeOption? SelectedAssigneeOption
        {
            get => _selectedAssigneeOption;
            set => SetProperty(ref _selectedAssigneeOption, value);
        }

        public bool UpdatePriority
        {
            get => _updatePriority;
            set => SetProperty(ref _updatePriority, value);
        }

        /// <summary>
        /// Without a selection the priority reads as 0, the value of None.
        /// </summary>
        public int Priority => SelectedPriorityOption?.Value ?? 0;

        public PriorityOption? SelectedPriorityOption
        {
            get => _selectedPriorityOption;
            set => SetProperty(ref _selectedPriorityOption, value);
        }

        protected override bool TryAccept(out string? validationMessage)
        {
            // Only checks that some flag is set; a null or zero selection under a ticked flag is
            // accepted, so ticking Allocated To with (Unassigned) selected passes.
            if (!UpdateBudgetCategory && !UpdateBudgetItem && !UpdateMoscow && !UpdateAssignedTo && !UpdatePriority)
            {
                validationMessage = "Select at least one task detail to update.";
                return false;
            }

            validationMessage = null;
            return true;
        }

        private void RefreshBudgetCategories(BudgetCategory? selected)
        {
            // The list is rebuilt in place so the bound combo box keeps the same collection
            // instance.
            BudgetCategoryOptions.Clear();
            BudgetCategoryOptions.Add(new BudgetCategoryOption("(No budget category)", null));

            foreach (var option in _project.BudgetCategories
                         .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
                         .Select(category => new BudgetCategoryOption(category.Name, category)))
            {
                BudgetCategoryOptions.Add(option);
            }

            // Falls back to (No budget category) when the requested category is not one of the
            // project's categories; a null request matches that entry directly.
            SelectedBudgetCategoryOption = BudgetCategoryOptions.FirstOrDefault(option => ReferenceEquals(option.BudgetCategory, selected))
                ?? BudgetCategoryOptions[0];
        }

        private void RefreshBudgetItems()
        {
            BudgetItemOptions.Clear();
            BudgetItemOptions.Add(new BudgetItemOption("(No budget item)", null));

            // Without a category only the (No budget item) entry is offered.
            var category = SelectedBudgetCategoryOption?.BudgetCategory;
            if (category is not null)
            {
                // Items join the category by reference; a null description sorts ahead of others
                // under the comparer and is shown as (No description).
                foreach (var item in _project.BudgetItems
                             .Where(item => ReferenceEquals(item.Category, category))
                             .OrderBy(item => item.Description, StringComparer.CurrentCultureIgnoreCase)
                             .Select(item => new BudgetItemOption(item.Description ?? "(No description)", item)))
                {
                    BudgetItemOptions.Add(item);
                }
            }

            SelectedBudgetItemOption = BudgetItemOptions.FirstOrDefault(option => ReferenceEquals(option.BudgetItem, _initialBudgetItem))
                ?? BudgetItemOptions[0];
        }

        /// <summary>
        /// Exactly one distinct value among the tasks is used as is; an empty list or mixed values
        /// give Should.
        /// </summary>
        private static MoscowPriority ResolveCommonMoscow(IReadOnlyList<ProjectTask> tasks)
            => tasks.Select(task => task.Moscow).Distinct().Count() == 1 ? tasks[0].Moscow : MoscowPriority.Should;

        /// <summary>
        /// Priorities 2, 2, 2 give 2, while 2 and 3 give 0; an empty list also gives 0 without
        /// indexing tasks[0].
        /// </summary>
        private static int ResolveCommonPriority(IReadOnlyList<ProjectTask> tasks)
            => tasks.Select(task => task.Priority).Distinct().Count() == 1 ? tasks[0].Priority : 0;
    }
}
