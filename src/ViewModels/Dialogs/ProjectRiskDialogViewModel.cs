/*
 * Edits a risk for a project through bindable copies of its fields, then writes them back to the
 * risk only when TryAccept passes every check. The constructor seeds each field from the given
 * risk, or from defaults for a new one. Risk actions are cloned on the way in and again on the way
 * out, so edits in the dialog stay apart from the risk's own list until acceptance. Category
 * choices merge the project's categories, the catalog defaults and the risk's original category.
 * They are rebuilt whenever the selected project changes.
 */
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using System.Collections.ObjectModel;

namespace ProjectManager.ViewModels.Dialogs;

internal sealed class ProjectRiskDialogViewModel : DialogViewModelBase
{
    private readonly ProjectRisk _risk;
    /// <summary>
    /// Null when creating a new risk; it is used in TryAccept so the risk being edited is not
    /// counted as a duplicate of itself.
    /// </summary>
    private readonly ProjectRisk? _editingRisk;
    /// <summary>
    /// Kept so RefreshCategories can still offer the risk's original category after the project
    /// changes, even when the new project lacks it.
    /// </summary>
    private readonly RiskCategory? _initialCategory;
    private Project? _selectedProject;
    private string _riskReference;
    private DateTime? _dateRegistered;
    private string _description;
    private string _categoryName;
    private RatingOption? _selectedProbability;
    private RatingOption? _selectedImpact;
    private RiskActionOption? _selectedAction;
    private DateTime? _reviewDate;
    private bool _isClosed;
    private DateTime? _closedDate;

    public ProjectRiskDialogViewModel(IEnumerable<Project> projects, ProjectRisk? risk, Project? selectedProject)
    {
        _risk = risk ?? new ProjectRisk();
        _editingRisk = risk;
        _initialCategory = risk?.Category;
        Projects = new ObservableCollection<Project>(projects);
        CategoryOptions = new ObservableCollection<RiskCategory>();
        RatingOptions = new ObservableCollection<RatingOption>(BuildRatingOptions());
        ActionOptions = new ObservableCollection<RiskActionOption>(BuildRiskActionOptions());
        RiskActions = new ObservableCollection<ProjectRiskAction>(risk?.RiskActions.Select(CloneRiskAction) ?? Array.Empty<ProjectRiskAction>());
        _selectedProject = risk?.Project ?? selectedProject;
        _riskReference = risk?.RiskReference ?? string.Empty;
        _dateRegistered = risk == null ? DateTime.Today : risk.DateRegistered;
        _description = risk?.Description ?? string.Empty;
        _categoryName = risk?.Category?.Name ?? string.Empty;
        // The stored rating is clamped to 1..5, so First always finds a match among the five
        // options; for example, a stored 7 selects option 5, and a new risk gets 3.
        _selectedProbability = RatingOptions.First(option => option.Value == Math.Clamp(risk?.Probability ?? 3, 1, 5));
        _selectedImpact = RatingOptions.First(option => option.Value == Math.Clamp(risk?.Impact ?? 3, 1, 5));
        _selectedAction = ActionOptions.First(option => option.Value == (risk?.Action ?? RiskActionType.Reduce));
        _reviewDate = risk == null ? DateTime.Today.AddDays(30) : risk.ReviewDate;
        _isClosed = risk?.IsClosed ?? false;
        // A stored closed date is kept; a risk marked closed without one shows today, and an open
        // risk without one stays null.
        _closedDate = risk?.ClosedDate ?? (_isClosed ? DateTime.Today : null);
        RefreshCategories();
    }

    public ObservableCollection<Project> Projects { get; }

    public ObservableCollection<RiskCategory> CategoryOptions { get; }

    public ObservableCollection<RatingOption> RatingOptions { get; }

    public ObservableCollection<RiskActionOption> ActionOptions { get; }

    public ObservableCollection<ProjectRiskAction> RiskActions { get; }

    public ProjectRisk Risk => _risk;

    public Project? SelectedProject
    {
        get => _selectedProject;
        set
        {
            if (SetProperty(ref _selectedProject, value))
            {
                // Categories depend on the project, so switching projects rebuilds the options.
                RefreshCategories();
            }
        }
    }

    public string RiskReference
    {
        get => _riskReference;
        set => SetProperty(ref _riskReference, value);
    }

    public DateTime? DateRegistered
    {
        get => _dateRegistered;
        set => SetProperty(ref _dateRegistered, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string CategoryName
    {
        get => _categoryName;
        set => SetProperty(ref _categoryName, value);
    }

    public RatingOption? SelectedProbability
    {
        get => _selectedProbability;
        set => SetProperty(ref _selectedProbability, value);
    }

    public RatingOption? SelectedImpact
    {
        get => _selectedImpact;
        set => SetProperty(ref _selectedImpact, value);
    }

    public RiskActionOption? SelectedAction
    {
        get => _selectedAction;
        set => SetProperty(ref _selectedAction, value);
    }

    public DateTime? ReviewDate
    {
        get => _reviewDate;
        set => SetProperty(ref _reviewDate, value);
    }

    public bool IsClosed
    {
        get => _isClosed;
        set
        {
            if (SetProperty(ref _isClosed, value))
            {
                // Ticking keeps any existing closed date or falls back to today; unticking clears
                // it, so the date only has a value while the risk is closed.
                ClosedDate = value ? ClosedDate ?? DateTime.Today : null;
            }
        }
    }

    public DateTime? ClosedDate
    {
        get => _closedDate;
        set => SetProperty(ref _closedDate, value);
    }

    /// <summary>
    /// The checks run in a fixed order and return the first failure. Nothing is written to Risk
    /// until all of them pass, so a rejected attempt leaves the risk unchanged.
    /// </summary>
    protected override bool TryAccept(out string? validationMessage)
    {
        if (SelectedProject == null)
        {
            validationMessage = "Select a project.";
            return false;
        }

        var riskReference = RiskReference.Trim();
        var description = Description.Trim();
        var categoryName = CategoryName.Trim();

        if (string.IsNullOrWhiteSpace(riskReference))
        {
            validationMessage = "Risk reference is required.";
            return false;
        }

        // The comparison ignores case under the current culture, so "R-01" clashes with an
        // existing "r-01"; the risk being edited is skipped by reference.
        if (SelectedProject.Risks.Any(existing => !ReferenceEquals(existing, _editingRisk)
            && string.Equals(existing.RiskReference, riskReference, StringComparison.CurrentCultureIgnoreCase)))
        {
            validationMessage = $"Risk reference '{riskReference}' is already in use for this project.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            validationMessage = "Risk description is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(categoryName))
        {
            validationMessage = "Risk category is required.";
            return false;
        }

        if (DateRegistered == null || ReviewDate == null)
        {
            validationMessage = "Select both the date registered and review date.";
            return false;
        }

        if (IsClosed && ClosedDate == null)
        {
            validationMessage = "Select a closed date when the risk is marked as closed.";
            return false;
        }

        Risk.Project = SelectedProject;
        Risk.RiskReference = riskReference;
        Risk.DateRegistered = DateRegistered.Value;
        Risk.Description = description;
        // The typed name is turned into a category through the catalog for the selected project
        // rather than taken from the option list, so a new name can be entered freely.
        Risk.Category = RiskCatalog.EnsureCategory(SelectedProject, categoryName);
        // These fallbacks apply only if a selection was cleared; the constructor always selects an
        // option.
        Risk.Probability = SelectedProbability?.Value ?? 1;
        Risk.Impact = SelectedImpact?.Value ?? 1;
        Risk.Action = SelectedAction?.Value ?? RiskActionType.Reduce;
        Risk.ReviewDate = ReviewDate.Value;
        Risk.IsClosed = IsClosed;
        // The closed date is stored only for a closed risk, whatever the field still holds.
        Risk.ClosedDate = IsClosed ? ClosedDate : null;
        Risk.RiskActions.Clear();
        // Fresh clones replace the risk's actions, so later edits to the dialog's list cannot
        // reach the saved risk.
        Risk.RiskActions.AddRange(RiskActions.Select(CloneRiskAction));

        validationMessage = null;
        return true;
    }

    /// <summary>
    /// Project categories go in first, so a default with the same name (ignoring case) is dropped
    /// in favour of the project's own object. Defaults and the initial category are added as new,
    /// unattached RiskCategory objects.
    /// </summary>
    private void RefreshCategories()
    {
        CategoryOptions.Clear();
        var existingNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var category in SelectedProject?.RiskCategories.OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            ?? Enumerable.Empty<RiskCategory>())
        {
            if (existingNames.Add(category.Name))
            {
                CategoryOptions.Add(category);
            }
        }

        foreach (var categoryName in RiskCatalog.DefaultCategoryNames)
        {
            if (existingNames.Add(categoryName))
            {
                CategoryOptions.Add(new RiskCategory { Name = categoryName });
            }
        }

        // The original category is added only if no project or default category already uses its
        // name.
        if (!string.IsNullOrWhiteSpace(_initialCategory?.Name) && existingNames.Add(_initialCategory.Name))
        {
            CategoryOptions.Add(new RiskCategory { Name = _initialCategory.Name });
        }

        // The appended defaults break the first sort, so the whole list is sorted again and
        // reloaded into the same collection.
        var sortedCategories = CategoryOptions
            .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        CategoryOptions.Clear();
        foreach (var category in sortedCategories)
        {
            CategoryOptions.Add(category);
        }

        // A name the user has already typed survives a project change. Only an empty name is
        // filled, first with the original category, then with the first option.
        if (string.IsNullOrWhiteSpace(CategoryName))
        {
            CategoryName = _initialCategory?.Name ?? CategoryOptions.FirstOrDefault()?.Name ?? string.Empty;
        }
    }

    /// <summary>
    /// Produces options valued 1 to 5, with labels taken from the catalog.
    /// </summary>
    private static List<RatingOption> BuildRatingOptions() =>
        Enumerable.Range(1, 5)
            .Select(value => new RatingOption(RiskCatalog.GetRatingSelectionLabel(value), value))
            .ToList();

    private static List<RiskActionOption> BuildRiskActionOptions() =>
        RiskCatalog.Actions
            .Select(action => new RiskActionOption(action.ToString(), action))
            .ToList();

    /// <summary>
    /// Copies Id, Date, Description and Comments into a new action.
    /// </summary>
    private static ProjectRiskAction CloneRiskAction(ProjectRiskAction action) =>
        new()
        {
            Id = action.Id,
            Date = action.Date,
            Description = action.Description,
            Comments = action.Comments
        };
}
