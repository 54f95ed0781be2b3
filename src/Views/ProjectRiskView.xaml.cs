/*
 * Code-behind for a risk tree view. It turns button clicks, dialogs and tree mouse events into
 * edits on a project's `Risks` and `RiskActions` lists, and keeps the column header and the list
 * scrolled together sideways. Most edits run in the same order: change the model, call
 * `MarkProjectDirty`, call `RefreshRisks`, reselect the matching node through `FindRiskNode`, then
 * call `PersistData`. Project files are written only through `SaveProject`.
 * `PromptToSaveProjectChanges` decides whether a project switch may go ahead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager.Views;

public partial class RiskView : UserControl
{
    /// <summary>
    /// Set only while one scroll viewer is copying its offset to the other, so that the copy does
    /// not start a second copy in the opposite direction.
    /// </summary>
    private bool _isSynchronizingHorizontalScroll;

    public RiskView()
    {
        InitializeComponent();
        // Indicators are drawn on Loaded because the DataContext may not be set yet inside the
        // constructor.
        Loaded += (_, _) => UpdateRiskSortHeaderIndicators();
    }

    /// <summary>
    /// A hard cast: every handler that uses this property assumes the DataContext is a
    /// MainViewModel and will throw otherwise.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private void RiskHeaderScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        SynchronizeHorizontalScroll(RiskHeaderScrollViewer, RiskListScrollViewer, e.HorizontalChange);
    }

    private void RiskListScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        SynchronizeHorizontalScroll(RiskListScrollViewer, RiskHeaderScrollViewer, e.HorizontalChange);
    }

    private void SynchronizeHorizontalScroll(ScrollViewer source, ScrollViewer target, double horizontalChange)
    {
        // Scroll events with no horizontal change, such as vertical-only scrolling, are ignored.
        // When the copied offset echoes back, both viewers already hold the same offset, so the
        // zero check ends the round trip.
        if (_isSynchronizingHorizontalScroll || horizontalChange == 0)
            return;

        _isSynchronizingHorizontalScroll = true;
        // For example, if the list scrolls to offset 120, the header is set to 120 too.
        target.ScrollToHorizontalOffset(source.HorizontalOffset);
        _isSynchronizingHorizontalScroll = false;
    }

    private void SaveProject_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project == null)
            return;

        // A plain save writes to the project's existing location; the success message depends on a
        // setting in SaveProject.
        SaveProject(project, showSuccessMessage: true, saveAs: false);
    }

    private void SaveProjectAs_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project == null)
            return;

        var dialog = new OpenFolderDialog
        {
            Title = $"Select save-as folder for '{project.Name}'",
            InitialDirectory = GetDefaultProjectRoot()
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both Cancel and null
        // as abandon.
        if (dialog.ShowDialog(GetOwnerWindow()) != true)
            return;

        SaveProject(project, showSuccessMessage: true, saveAs: true, saveAsFolder: dialog.FolderName);
    }

    private void OpenProjectFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // Stops here if the user cancels or if saving the current project fails.
        if (!PromptToSaveProjectChanges(ViewModel.SelectedProject, "before opening another project"))
            return;

        var dialog = new OpenFolderDialog
        {
            Title = "Select project folder",
            InitialDirectory = GetDefaultProjectRoot()
        };

        if (dialog.ShowDialog(GetOwnerWindow()) != true)
            return;

        try
        {
            var importedProject = ViewModel.OpenProjectFolder(dialog.FolderName);
            // Non-project data is saved right after the import so that the new project is stored
            // even before the user edits anything.
            PersistData();
            // No second prompt is needed, because the current project was already handled above.
            SelectProject(importedProject, promptToSaveCurrent: false);
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to open project folder");
            MessageBox.Show(GetOwnerWindow(), exception.Message, "Failed to open project folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExpandAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpandAllRiskNodes();
    }

    private void CollapseAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CollapseAllRiskNodes();
    }

    private void RiskSortHeader_OnClick(object sender, RoutedEventArgs e)
    {
        // The header's Tag must hold a RiskTreeSortColumn name; if the tag is missing or not
        // recognised, the click is ignored.
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out RiskTreeSortColumn column))
            return;

        ViewModel.SortRiskTreeBy(column);
        // Runs after sorting so the indicators show the column and direction the view model has
        // just applied.
        UpdateRiskSortHeaderIndicators();
    }

    private void UpdateRiskSortHeaderIndicators()
    {
        // Uses a pattern check rather than the ViewModel property, so it returns quietly instead
        // of throwing if called before the DataContext is set.
        if (DataContext is not MainViewModel viewModel)
            return;

        SortHeaderIndicator.Update(
            this,
            viewModel.RiskTreeSortColumn,
            viewModel.IsRiskTreeSortAscending,
            RiskTreeSortColumn.Title);
    }

    private void RiskColumnFilter_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Like the sort headers, each filter box names its column through its Tag. Boxes with an
        // unknown tag, or events that fire before a MainViewModel is attached, are ignored.
        if (DataContext is not MainViewModel viewModel
            || sender is not TextBox { Tag: string tag } textBox
            || !Enum.TryParse(tag, out RiskTreeSortColumn column))
        {
            return;
        }

        viewModel.SetRiskTreeColumnFilter(column, textBox.Text);
    }

    private void AddRisk_OnClick(object sender, RoutedEventArgs e)
    {
        // With no projects there is nothing a new risk could belong to.
        if (!ViewModel.Projects.Any())
            return;

        // Passing null as the second argument asks for a new risk, unlike EditSelectedRisk, which
        // passes the selected one.
        var dialog = new ProjectRiskDialog(ViewModel.Projects, null, ViewModel.SelectedProject)
        {
            Owner = GetOwnerWindow()
        };

        // A risk that comes back without a Project is thrown away, because it could not be added
        // to any list.
        if (dialog.ShowDialog() != true || dialog.Risk.Project == null)
            return;

        dialog.Risk.Project.Risks.Add(dialog.Risk);
        ViewModel.MarkProjectDirty(dialog.Risk.Project);
        // Switches to the risk's project without asking to save the current one. The refresh that
        // follows rebuilds the tree, so the new node can then be found and selected.
        SelectProject(dialog.Risk.Project, promptToSaveCurrent: false);
        ViewModel.RefreshRisks();

        if (ViewModel.FindRiskNode(dialog.Risk) is { } node)
        {
            node.IsSelected = true;
            ViewModel.SelectedRiskNode = node;
        }

        PersistData();
    }

    private void EditRisk_OnClick(object sender, RoutedEventArgs e)
    {
        EditSelectedRisk();
    }

    private void DeleteRisk_OnClick(object sender, RoutedEventArgs e)
    {
        // Needs a selected risk that belongs to a project, plus a Yes in the confirmation box.
        if (ViewModel.SelectedRisk is not { Project: { } project } selectedRisk || !ConfirmDelete($"Delete risk '{selectedRisk.RiskReference}'?"))
            return;

        project.Risks.Remove(selectedRisk);
        // A category is removed once no remaining risk in the project uses it. For example, with
        // two risks in one category, deleting one keeps the category; deleting the second removes
        // it.
        if (selectedRisk.Category != null && !project.Risks.Any(existing => existing.Category == selectedRisk.Category))
            project.RiskCategories.Remove(selectedRisk.Category);
        // Both selections are cleared because the deleted risk has no node in the refreshed tree.
        ViewModel.SelectedRisk = null;
        ViewModel.SelectedRiskNode = null;
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshRisks();
        PersistData();
    }

    private void AddRiskAction_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedRisk is not { Project: { } project } selectedRisk)
            return;

        var dialog = new ProjectRiskActionDialog
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true)
            return;

        // The new action is appended to the end of the selected risk's actions.
        selectedRisk.RiskActions.Add(dialog.RiskAction);
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshRisks();

        if (ViewModel.FindRiskNode(dialog.RiskAction) is { } node)
        {
            node.IsSelected = true;
            ViewModel.SelectedRiskNode = node;
        }

        PersistData();
    }

    private void EditRiskAction_OnClick(object sender, RoutedEventArgs e)
    {
        EditSelectedRiskAction();
    }

    private void DeleteRiskAction_OnClick(object sender, RoutedEventArgs e)
    {
        // Needs both a selected action and its risk with a project, because the action is removed
        // from that risk's list.
        if (ViewModel.SelectedRiskAction is not { } selectedAction
            || ViewModel.SelectedRisk is not { Project: { } project } selectedRisk
            || !ConfirmDelete($"Delete risk action '{selectedAction.Description}'?"))
        {
            return;
        }

        selectedRisk.RiskActions.Remove(selectedAction);
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshRisks();

        // After the action is gone, selection moves to its parent risk.
        if (ViewModel.FindRiskNode(selectedRisk) is { } node)
        {
            node.IsSelected = true;
            ViewModel.SelectedRiskNode = node;
        }

        PersistData();
    }

    private void RiskTreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // If the new item is not a ProjectRiskTreeNode, the selection becomes null.
        ViewModel.SelectedRiskNode = e.NewValue as ProjectRiskTreeNode;
    }

    private void RiskTreeItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseRightButtonDown tunnels through every ancestor TreeViewItem. The header
        // check passes only for the innermost item under the pointer, so right-clicking selects
        // that item and not its parents.
        if (sender is not TreeViewItem item || !IsWithinTreeViewItemHeader(item, e.OriginalSource as DependencyObject))
            return;

        item.Focus();
        item.IsSelected = true;
        // Marking the event handled stops the tunnelling there, after the innermost item is
        // selected.
        e.Handled = true;
    }

    private void RiskTreeItem_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on the expander toggle are left alone so they only expand or collapse the
        // node.
        if (sender is not TreeViewItem item
            || !IsWithinTreeViewItemHeader(item, e.OriginalSource as DependencyObject)
            || IsWithinToggleButton(e.OriginalSource as DependencyObject))
        {
            return;
        }

        item.Focus();
        item.IsSelected = true;

        // An action node takes priority: if an action is selected its editor opens, otherwise the
        // risk editor opens.
        var edited = ViewModel.SelectedRiskAction != null
            ? EditSelectedRiskAction()
            : EditSelectedRisk();

        // The event is handled only when an edit was saved; otherwise the default double-click
        // behaviour continues.
        if (edited)
            e.Handled = true;
    }

    private bool EditSelectedRisk()
    {
        if (ViewModel.SelectedRisk is not { } selected)
            return false;

        // Project and category are captured before the dialog opens, because the dialog edits the
        // risk in place and can change both.
        var originalProject = selected.Project;
        var originalCategory = selected.Category;

        var dialog = new ProjectRiskDialog(ViewModel.Projects, selected, ViewModel.SelectedProject)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true || selected.Project == null)
            return false;

        // If the dialog moved the risk to another project, it is taken out of the old project's
        // list, the old category is pruned if it is now unused, and the risk is added to the new
        // project's list.
        if (!ReferenceEquals(originalProject, selected.Project))
        {
            originalProject?.Risks.Remove(selected);
            if (originalProject != null && originalCategory != null && !originalProject.Risks.Any(existing => existing.Category == originalCategory))
                originalProject.RiskCategories.Remove(originalCategory);
            selected.Project.Risks.Add(selected);
        }

        // Both projects are marked dirty. When the project did not change, the same project is
        // simply marked twice.
        ViewModel.MarkProjectDirty(originalProject);
        ViewModel.MarkProjectDirty(selected.Project);
        SelectProject(selected.Project, promptToSaveCurrent: false);
        // Cleared before the refresh so that selection is set again from the rebuilt node below.
        ViewModel.SelectedRisk = null;
        ViewModel.RefreshRisks();

        if (ViewModel.FindRiskNode(selected) is { } node)
        {
            node.IsSelected = true;
            ViewModel.SelectedRiskNode = node;
        }

        PersistData();
        return true;
    }

    private bool EditSelectedRiskAction()
    {
        if (ViewModel.SelectedRiskAction is not { } selectedAction || ViewModel.SelectedRisk is not { Project: { } project } selectedRisk)
            return false;

        // The dialog works on a copy, so cancelling leaves the stored action untouched.
        var dialog = new ProjectRiskActionDialog(CloneRiskAction(selectedAction))
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true)
            return false;

        // The edited action replaces the original at the same position. If the original is no
        // longer in the list, nothing is saved.
        var index = selectedRisk.RiskActions.IndexOf(selectedAction);
        if (index < 0)
            return false;

        selectedRisk.RiskActions[index] = dialog.RiskAction;
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshRisks();

        if (ViewModel.FindRiskNode(dialog.RiskAction) is { } node)
        {
            node.IsSelected = true;
            ViewModel.SelectedRiskNode = node;
        }

        PersistData();
        return true;
    }

    private Window? GetOwnerWindow()
    {
        // Returns null when the control is not hosted in a window.
        return Window.GetWindow(this);
    }

    private string GetDefaultProjectRoot()
    {
        // A SavePath that is empty or only whitespace falls back to the default save path.
        return string.IsNullOrWhiteSpace(ViewModel.Parameters.SavePath)
            ? Parameters.GetDefaultSavePath()
            : ViewModel.Parameters.SavePath;
    }

    private bool ConfirmDelete(string text)
    {
        return MessageBox.Show(
            GetOwnerWindow(),
            text,
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns true when the caller may go ahead. Cancel or a failed save returns false.
    /// </summary>
    private bool PromptToSaveProjectChanges(Project? project, string action)
    {
        if (project == null || !ViewModel.IsProjectDirty(project))
            return true;

        // When prompting is turned off, dirty projects are saved without asking, and the result of
        // that save is returned.
        if (!ViewModel.Parameters.PromptBeforeSavingProjects)
            return SaveProject(project, showSuccessMessage: false, saveAs: false);

        var result = MessageBox.Show(
            GetOwnerWindow(),
            $"Save changes to project '{project.Name}' {action}?",
            "Unsaved Project Changes",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Cancel)
            return false;

        if (result == MessageBoxResult.No)
        {
            // Choosing No discards only the dirty flag; the in-memory edits stay, just marked as
            // saved.
            ViewModel.ClearProjectDirty(project);
            return true;
        }

        return SaveProject(project, showSuccessMessage: false, saveAs: false);
    }

    private bool SaveProject(Project project, bool showSuccessMessage, bool saveAs, string? saveAsFolder = null)
    {
        try
        {
            // The save runs inside SavingProjectDialog.Run, and any exception that reaches this
            // method is logged, shown, and turned into false.
            SavingProjectDialog.Run(GetOwnerWindow(), () =>
            {
                if (saveAs)
                    ViewModel.SaveProjectAs(saveAsFolder!, project);
                else
                    ViewModel.SaveProject(project);
            });

            // The success message appears only when it was asked for and project prompts are
            // enabled.
            if (showSuccessMessage && ViewModel.Parameters.PromptBeforeSavingProjects)
            {
                MessageBox.Show(
                    GetOwnerWindow(),
                    $"Project '{project.Name}' saved successfully.",
                    saveAs ? "Save Project As" : "Save Project",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return true;
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, saveAs ? "Failed to save project as" : "Failed to save project");
            MessageBox.Show(
                GetOwnerWindow(),
                exception.Message,
                saveAs ? "Failed to save project as" : "Failed to save project",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    private void SelectProject(Project? project, bool promptToSaveCurrent = true)
    {
        if (project == null)
            return;

        // Prompting is the default, but every call in this class passes false.
        if (promptToSaveCurrent && !PromptToSaveProjectChanges(ViewModel.SelectedProject, "before changing projects"))
            return;

        ApplyProjectSelection(project);
    }

    private void ApplyProjectSelection(Project project)
    {
        ViewModel.SelectedProject = project;
    }

    private static bool IsWithinTreeViewItemHeader(TreeViewItem item, DependencyObject? source)
    {
        // Walks up the visual tree from the clicked element. It returns true if it reaches this
        // item before any other TreeViewItem, which means the click landed on this item and not
        // inside a nested child.
        for (DependencyObject? current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, item))
                return true;

            if (current is TreeViewItem)
                return false;
        }

        return false;
    }

    private static bool IsWithinToggleButton(DependencyObject? source)
    {
        // Returns true if any ancestor of the clicked element is a ToggleButton, such as the
        // tree's expander.
        for (DependencyObject? current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is ToggleButton)
                return true;
        }

        return false;
    }

    private static ProjectRiskAction CloneRiskAction(ProjectRiskAction action)
    {
        // Copies Id, Date, Description and Comments into a new instance. Keeping the same Id lets
        // the edited action stand in for the original.
        return new ProjectRiskAction
        {
            Id = action.Id,
            Date = action.Date,
            Description = action.Description,
            Comments = action.Comments
        };
    }

    /// <summary>
    /// Writes non-project data. Failures are logged and shown but not rethrown, so the caller's
    /// changes already made in memory stay in place.
    /// </summary>
    private void PersistData()
    {
        try
        {
            ViewModel.SaveNonProjectData();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save data");
            MessageBox.Show(
                GetOwnerWindow(),
                exception.Message,
                "Failed to save data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
