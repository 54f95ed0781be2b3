/*
 * Builds the modal form for adding or editing a project risk: its project, reference, dates,
 * category, probability and impact ratings, action, closure state and a list of follow-up risk
 * actions. Field values are bound to ProjectRiskDialogViewModel through DataContext, and the
 * caller reads the result from Risk. The risk actions live in the view model's observable
 * collection and are shown in a read-only grid. Add and Edit open ProjectRiskActionDialog and
 * change the collection only when it returns true, while Delete removes the selected item at once.
 */
using ProjectManager.Models;
using ProjectManager.ViewModels.Dialogs;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ProjectManager.Dialogs;

public sealed class ProjectRiskDialog : Window
{
    private readonly DatePicker _closedDate;
    /// <summary>
    /// Shared by BuildRiskActionsPanel, which places it, and by the edit and delete handlers, which
    /// read its SelectedItem.
    /// </summary>
    private readonly DataGrid _riskActionsGrid;
    private readonly ProjectRiskDialogViewModel _viewModel;

    public ProjectRiskDialog(
        IEnumerable<Project> projects,
        ProjectRisk? risk = null,
        Project? selectedProject = null)
    {
        Title = risk == null ? "Add Risk" : "Edit Risk";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, width: 860, height: 840);

        _viewModel = new ProjectRiskDialogViewModel(projects, risk, selectedProject);
        DataContext = _viewModel;

        var project = DialogLayout.BoundComboBox(nameof(ProjectRiskDialogViewModel.Projects), "SelectedProject", "Name");
        var referenceNumber = DialogLayout.BoundTextBox(nameof(ProjectRiskDialogViewModel.RiskReference));
        var registered = DialogLayout.BoundDatePicker(nameof(ProjectRiskDialogViewModel.DateRegistered));
        var description = DialogLayout.BoundTextBox(nameof(ProjectRiskDialogViewModel.Description));
        description.AcceptsReturn = true;
        description.TextWrapping = TextWrapping.Wrap;
        description.MinHeight = 140;
        description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // Unlike the other lists, this combo box is editable and binds its Text, not a selected
        // item, so whatever is typed reaches CategoryName, including a name that is not in
        // CategoryOptions.
        var category = new ComboBox
        {
            IsEditable = true,
            IsTextSearchEnabled = true,
            DisplayMemberPath = nameof(RiskCategory.Name)
        };
        DialogLayout.ApplyStyle(category);
        category.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ProjectRiskDialogViewModel.CategoryOptions)));
        // PropertyChanged pushes each keystroke to the view model instead of waiting for focus to
        // leave the box.
        category.SetBinding(ComboBox.TextProperty, new Binding(nameof(ProjectRiskDialogViewModel.CategoryName))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        // Probability and impact draw from the same RatingOptions list but store their choices in
        // separate properties.
        var probability = DialogLayout.BoundComboBox(
            nameof(ProjectRiskDialogViewModel.RatingOptions),
            nameof(ProjectRiskDialogViewModel.SelectedProbability),
            nameof(RatingOption.Label));
        var impact = DialogLayout.BoundComboBox(
            nameof(ProjectRiskDialogViewModel.RatingOptions),
            nameof(ProjectRiskDialogViewModel.SelectedImpact),
            nameof(RatingOption.Label));
        var action = DialogLayout.BoundComboBox(
            nameof(ProjectRiskDialogViewModel.ActionOptions),
            nameof(ProjectRiskDialogViewModel.SelectedAction),
            nameof(RiskActionOption.Label));
        var review = DialogLayout.BoundDatePicker(nameof(ProjectRiskDialogViewModel.ReviewDate));
        var closed = DialogLayout.BoundCheckBox(nameof(ProjectRiskDialogViewModel.IsClosed));
        _closedDate = DialogLayout.BoundDatePicker(nameof(ProjectRiskDialogViewModel.ClosedDate));
        // IsEnabled follows IsClosed, so the closed date can only be picked while the Closed box
        // is checked.
        _closedDate.SetBinding(IsEnabledProperty, new Binding(nameof(ProjectRiskDialogViewModel.IsClosed)));
        // The grid must exist before BuildRiskActionsPanel runs below, since the panel puts this
        // field into its second row.
        _riskActionsGrid = BuildRiskActionsGrid(_viewModel.RiskActions);

        var grid = DialogLayout.CreateGrid();
        DialogLayout.AddRow(grid, "Project", project);
        DialogLayout.AddRow(grid, "Risk Reference", referenceNumber);
        DialogLayout.AddRow(grid, "Date Registered", registered);
        DialogLayout.AddRow(grid, "Description", description);
        DialogLayout.AddRow(grid, "Category", category);
        DialogLayout.AddRow(grid, "Probability", probability);
        DialogLayout.AddRow(grid, "Impact", impact);
        DialogLayout.AddRow(grid, "Action", action);
        DialogLayout.AddRow(grid, "Review Date", review);
        DialogLayout.AddRow(grid, "Closed", closed);
        DialogLayout.AddRow(grid, "Closed Date", _closedDate);
        DialogLayout.AddRow(grid, "Risk Actions", BuildRiskActionsPanel());

        var save = DialogLayout.SaveButton(this, _viewModel);
        var cancel = new Button
        {
            Content = "Cancel",
            IsCancel = true
        };

        Content = DialogLayout.Wrap(grid, cancel, save);
    }

    public ProjectRisk Risk => _viewModel.Risk;

    private FrameworkElement BuildRiskActionsPanel()
    {
        // Row 0 sizes to the button strip and row 1 gives the grid the remaining height.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var addButton = new Button { Content = "Add Action" };
        DialogLayout.ApplyButtonStyle(addButton);
        addButton.Click += (_, _) => AddRiskAction();
        buttons.Children.Add(addButton);

        // Edit and Delete use the secondary style and an 8-unit left margin to space them from the
        // button before.
        var editButton = new Button { Content = "Edit Action", Margin = new Thickness(8, 0, 0, 0) };
        DialogLayout.ApplyButtonStyle(editButton, isPrimary: false);
        editButton.Click += (_, _) => EditSelectedRiskAction();
        buttons.Children.Add(editButton);

        var deleteButton = new Button { Content = "Delete Action", Margin = new Thickness(8, 0, 0, 0) };
        DialogLayout.ApplyButtonStyle(deleteButton, isPrimary: false);
        deleteButton.Click += (_, _) => DeleteSelectedRiskAction();
        buttons.Children.Add(deleteButton);

        Grid.SetRow(buttons, 0);
        panel.Children.Add(buttons);
        Grid.SetRow(_riskActionsGrid, 1);
        panel.Children.Add(_riskActionsGrid);

        return panel;
    }

    private static DataGrid BuildRiskActionsGrid(
        ObservableCollection<ProjectRiskAction> actions)
    {
        // Because the grid is bound to the observable collection, Add, Remove and index
        // replacement in the handlers below show up without a manual refresh. IsReadOnly and
        // CanUserAddRows=false block in-grid editing and the blank new row, so changes come only
        // through the buttons.
        var grid = new DataGrid
        {
            ItemsSource = actions,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            IsReadOnly = true,
            MinHeight = 180
        };
        DialogLayout.ApplyStyle(grid);

        // Dates show as a two-digit day, an abbreviated month name and a four-digit year.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Date",
            Binding = new Binding(nameof(ProjectRiskAction.Date))
            {
                StringFormat = "dd MMM yyyy"
            },
            Width = 120
        });
        // Description and Comments share equally, at one star each, the width left after the fixed
        // 120-unit Date column.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Description",
            Binding = new Binding(nameof(ProjectRiskAction.Description)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Comments",
            Binding = new Binding(nameof(ProjectRiskAction.Comments)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        return grid;
    }

    private void AddRiskAction()
    {
        // Owner lets the nested dialog centre over this one, as its CenterOwner startup location
        // needs, and keeps it above this window.
        var dialog = new ProjectRiskActionDialog
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so comparing to true treats both false and null as
        // cancel.
        if (dialog.ShowDialog() == true)
        {
            _viewModel.RiskActions.Add(dialog.RiskAction);
        }
    }

    private void EditSelectedRiskAction()
    {
        // With no row selected the button does nothing.
        if (_riskActionsGrid.SelectedItem is not ProjectRiskAction selectedAction)
        {
            return;
        }

        // The dialog edits a clone, so cancelling leaves the listed action untouched even though
        // the nested view model writes into the object it was given.
        var dialog = new ProjectRiskActionDialog(CloneRiskAction(selectedAction))
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The original is looked up after the dialog closes, and if IndexOf returns -1 the edited
        // copy is discarded.
        var index = _viewModel.RiskActions.IndexOf(selectedAction);
        if (index >= 0)
        {
            // Assigning through the indexer raises a replace notification, so the grid redraws
            // that row with the edited copy in place of the original object.
            _viewModel.RiskActions[index] = dialog.RiskAction;
        }
    }

    private void DeleteSelectedRiskAction()
    {
        // Deletion happens at once with no confirmation, and nothing happens when no row is
        // selected.
        if (_riskActionsGrid.SelectedItem is ProjectRiskAction selectedAction)
        {
            _viewModel.RiskActions.Remove(selectedAction);
        }
    }

    /// <summary>
    /// Copies Id, Date, Description and Comments. Keeping Id means the replacement that goes back
    /// into the list carries the original's identifier.
    /// </summary>
    private static ProjectRiskAction CloneRiskAction(ProjectRiskAction action)
    {
        return new ProjectRiskAction
        {
            Id = action.Id,
            Date = action.Date,
            Description = action.Description,
            Comments = action.Comments
        };
    }
}
