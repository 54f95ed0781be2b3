/*
 * Lets the user choose which other project a task should move to, and exposes that choice through
 * TargetProject once the dialog closes. The constructor builds a view model that lists every
 * project except the current one and preselects the first. It then lays out read-only task and
 * current-project rows, a project picker and a Cancel/Next button pair. Acceptance is gated by the
 * view model's TryAccept, which requires a selected project.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs
{
    public sealed class ProjectTaskMoveDialog : Window
    {
        private readonly ProjectTaskMoveDialogViewModel _viewModel;
        public ProjectTaskMoveDialog(IEnumerable<Project> projects, Project currentProject, ProjectTask task)
        {
            Title = "Select Destination Project";
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DialogLayout.ApplyWindowChrome(this);
            SizeToContent = SizeToContent.Height;
            MinWidth = 520;
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
            ResizeMode = ResizeMode.NoResize;
            // The view model is assigned as DataContext before any bound control is created, so
            // the property-name bindings resolve against it.
            _viewModel = new ProjectTaskMoveDialogViewModel(projects, currentProject, task);
            DataContext = _viewModel;
            var projectBox = DialogLayout.BoundComboBox(nameof(ProjectTaskMoveDialogViewModel.TargetProjects), nameof(ProjectTaskMoveDialogViewModel.TargetProject), nameof(Project.Name));
            var grid = DialogLayout.CreateGrid();
            DialogLayout.AddRow(grid, "Task", BuildReadOnlyText(_viewModel.TaskName));
            DialogLayout.AddRow(grid, "Current Project", BuildReadOnlyText(_viewModel.CurrentProjectName));
            DialogLayout.AddRow(grid, "Move To Project", projectBox);
            var save = DialogLayout.SaveButton(this, _viewModel, "Next");
            var cancel = new Button { Content = "Cancel", IsCancel = true };
            Content = DialogLayout.WrapWithoutScroll(grid, cancel, save);
        }

        /// <summary>
        /// Null when the current project is the only one, because the candidate list is then empty.
        /// </summary>
        public Project? TargetProject => _viewModel.TargetProject;

        private static TextBox BuildReadOnlyText(string text)
        {
            var textBox = DialogLayout.TextBox(text);
            textBox.IsReadOnly = true;
            return textBox;
        }

        private sealed class ProjectTaskMoveDialogViewModel : DialogViewModelBase
        {
            private Project? _targetProject;
            public ProjectTaskMoveDialogViewModel(IEnumerable<Project> projects, Project currentProject, ProjectTask task)
            {
                TaskName = task.Name;
                CurrentProjectName = currentProject.Name;
                // Exclusion uses reference identity, so a different instance with the same name
                // still appears. For example, projects "beta", "Alpha" and "gamma" with current
                // "gamma" give ["Alpha", "beta"], since the sort ignores case.
                TargetProjects = new ObservableCollection<Project>(projects
                    .Where(project => !ReferenceEquals(project, currentProject))
                    .OrderBy(project => project.Name, StringComparer.CurrentCultureIgnoreCase));
                // Preselects the alphabetically first candidate, so Next works without touching
                // the picker. An empty list leaves this null.
                _targetProject = TargetProjects.FirstOrDefault();
            }

            public string TaskName { get; }

            public string CurrentProjectName { get; }

            public ObservableCollection<Project> TargetProjects { get; }

            public Project? TargetProject
            {
                get => _targetProject;
                // SetProperty comes from DialogViewModelBase and keeps the picker and this field
                // in step.
                set => SetProperty(ref _targetProject, value);
            }

            /// <summary>
            /// The only acceptance rule is that a target is chosen. The message is returned for the
            /// base class to show.
            /// </summary>
            protected override bool TryAccept(out string? validationMessage)
            {
                if (TargetProject is null)
                {
                    validationMessage = "Select a target project.";
                    return false;
                }

                validationMessage = null;
                return true;
            }
        }
    }
}
