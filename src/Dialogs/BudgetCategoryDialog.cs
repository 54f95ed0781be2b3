/*
 * Builds a modal window for adding or editing a budget category tied to a project. A nested view
 * model seeds its fields from the existing category, else from optional defaults, else from
 * blanks. TryAccept validates the project and name before writing every field, the project
 * included, back onto the category. Callers read the result from Category, which is either the
 * instance passed in or a new one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;
using ProjectManager.Services;

namespace ProjectManager.Dialogs;

public sealed class BudgetCategoryDialog : Window
{
    private readonly BudgetCategoryDialogViewModel _viewModel;

    public BudgetCategoryDialog(
        IEnumerable<Project> projects,
        BudgetCategory? category = null,
        BudgetCategoryDialogDefaults? defaults = null)
    {
        Title = category is null ? "Add Budget Category" : "Edit Budget Category";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 680, height: 400);

        _viewModel = new BudgetCategoryDialogViewModel(projects, category, defaults);
        DataContext = _viewModel;

        var projectsBox = DialogLayout.BoundComboBox("Projects", nameof(BudgetCategoryDialogViewModel.SelectedProject), nameof(Project.Name));
        var nameBox = DialogLayout.BoundTextBox(nameof(BudgetCategoryDialogViewModel.Name));
        var descriptionBox = DialogLayout.BoundTextBox(nameof(BudgetCategoryDialogViewModel.Description));
        var isActiveBox = DialogLayout.BoundCheckBox(nameof(BudgetCategoryDialogViewModel.IsActive));

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Project", projectsBox);
        DialogLayout.AddRow(grid, "Name", nameBox);
        DialogLayout.AddRow(grid, "Description", descriptionBox);
        DialogLayout.AddRow(grid, "Active", isActiveBox);

        var save = DialogLayout.SaveButton(this, _viewModel, "Save");
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    /// <summary>
    /// Holds the caller's category or the one the view model created; its fields change only once
    /// TryAccept succeeds.
    /// </summary>
    public BudgetCategory Category => _viewModel.Category;

    private sealed class BudgetCategoryDialogViewModel : DialogViewModelBase
    {
        private readonly BudgetCategory _category;
        private Project? _selectedProject;
        private string _name;
        private string _description;
        private bool _isActive;

        /// <summary>
        /// Each field takes the first non-null of the category's value, the defaults' value and a
        /// fallback. Example: adding with defaults whose Name is "Travel" and whose Project is null
        /// gives Name "Travel", IsActive true and no project selected, so the user must pick one
        /// before saving.
        /// </summary>
        public BudgetCategoryDialogViewModel(IEnumerable<Project> projects, BudgetCategory? category, BudgetCategoryDialogDefaults? defaults)
        {
            _category = category ?? new BudgetCategory();
            Projects = new System.Collections.ObjectModel.ObservableCollection<Project>(projects);
            _selectedProject = category?.Project ?? defaults?.Project;
            _name = category?.Name ?? defaults?.Name ?? string.Empty;
            _description = category?.Description ?? defaults?.Description ?? string.Empty;
            _isActive = category?.IsActive ?? defaults?.IsActive ?? true;
        }

        public System.Collections.ObjectModel.ObservableCollection<Project> Projects { get; }

        public BudgetCategory Category => _category;

        public Project? SelectedProject
        {
            get => _selectedProject;
            set => SetProperty(ref _selectedProject, value);
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        /// <summary>
        /// The project is checked before the name, so a form missing both reports the project.
        /// Fields are copied only after both checks pass, so a rejected save never half-updates the
        /// category.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (SelectedProject is null)
            {
                validationMessage = "Select a project.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                validationMessage = "Category name is required.";
                return false;
            }

            // Unlike the address dialog, the selected project is stored on the model itself here.
            Category.Project = SelectedProject;
            Category.Name = Name.Trim();
            Category.Description = Clean(Description);
            Category.IsActive = IsActive;
            validationMessage = null;
            return true;
        }
    }
}
