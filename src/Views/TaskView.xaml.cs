/*
 * Turns mouse and keyboard input on a WPF task tree into multi-selection, drag-and-drop
 * reparenting, and dialog-driven create, edit, move, delete, complete and save actions against
 * MainViewModel. Most actions follow the same path: read the selection from the view model, change
 * ProjectTask objects directly, mark each affected project dirty, refresh the project and task
 * trees, look up the new nodes to restore selection, and finally call PersistData. Mouse-down
 * handlers set shared fields (drag start point, drag source, shift-click anchor) that
 * PreviewMouseMove and later clicks read. Drag-over and drop share the same drop-target rules and
 * an auto-scroll timer driven by a direction field. Node lookups always come after a tree refresh,
 * so they see the rebuilt tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;
using Microsoft.Win32;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Views;

public partial class TaskView
{
    /// <summary>
    /// Thickness of the drop line. ShowDropIndicator subtracts half of it so the line is centred on
    /// the target Y: a target at 40 gives a top margin of 38.5.
    /// </summary>
    private const double TaskDropIndicatorHeight = 3d;
    /// <summary>
    /// Height of the band at the top and at the bottom of the task list scroll viewer that starts
    /// auto-scrolling during a drag.
    /// </summary>
    private const double TaskDragAutoScrollEdgeSize = 32d;
    /// <summary>
    /// Set only by a plain left click, or a click on an already multi-selected header.
    /// PreviewMouseMove compares the pointer against it to decide when a drag begins. It is cleared
    /// once a drag ends, when the button is found released, and at the start of every press.
    /// </summary>
    private Point? _taskDragStartPoint;
    /// <summary>
    /// The node that was under the press. It becomes the single-node part of the drag payload and
    /// decides whether the whole multi-selection is dragged.
    /// </summary>
    private ProjectTaskTreeNode? _taskDragSourceNode;
    /// <summary>
    /// Start point for shift-click ranges. Plain clicks, ctrl toggles, double clicks and right
    /// clicks on a single item move it, and clicking empty space clears it. SelectTaskRange leaves
    /// it in place, so repeated shift-clicks all extend from the same anchor.
    /// </summary>
    private ProjectTaskTreeNode? _taskSelectionAnchorNode;
    /// <summary>
    /// Re-entrancy flag for SynchronizeHorizontalScroll, so copying an offset into one viewer
    /// doesn't immediately bounce back into the other.
    /// </summary>
    private bool _isSynchronizingHorizontalScroll;
    /// <summary>
    /// A single timer, created once and reused for every drag. Its tick moves the list one line in
    /// the direction stored in _taskDragAutoScrollDirection.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _taskDragAutoScrollTimer;
    /// <summary>
    /// -1 scrolls up, 1 scrolls down, and 0 means no auto-scroll. UpdateTaskDragAutoScroll writes
    /// it and the timer tick reads it.
    /// </summary>
    private int _taskDragAutoScrollDirection;

    public TaskView()
    {
        InitializeComponent();
        // 50 ms interval at Input priority on this view's dispatcher. If it ticks while the
        // direction is 0, the offset doesn't change and the tick handler stops the timer.
        _taskDragAutoScrollTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(50),
            System.Windows.Threading.DispatcherPriority.Input,
            TaskDragAutoScrollTimer_OnTick,
            Dispatcher);
        // Sort arrows are drawn once the view is loaded. UpdateTaskSortHeaderIndicators returns
        // quietly if the DataContext isn't a MainViewModel yet.
        Loaded += (_, _) => UpdateTaskSortHeaderIndicators();
        // Stops the timer when the view leaves the tree, so it doesn't keep ticking against a
        // detached scroll viewer.
        Unloaded += (_, _) => StopTaskDragAutoScroll();
    }

    /// <summary>
    /// A hard cast, so any handler that reaches it while DataContext is not a MainViewModel throws.
    /// The sort indicator and filter handlers use a pattern check instead.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    /// <summary>
    /// Ctrl+N adds a sibling of the selected task and Ctrl+Shift+N adds a subtask. Modifiers must
    /// match exactly, so Ctrl+Alt+N or a bare N passes through unhandled.
    /// </summary>
    private void TaskView_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.N)
        {
            return;
        }

        switch (Keyboard.Modifiers)
        {
            case ModifierKeys.Control:
                CreateTaskAtSelectedLevel();
                e.Handled = true;
                break;
            case ModifierKeys.Control | ModifierKeys.Shift:
                CreateSubTaskForSelectedTask();
                e.Handled = true;
                break;
        }
    }

    private void TaskTreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
    }

    /// <summary>
    /// Only presses outside every TreeViewItem get past this check. They clear the selection, the
    /// anchor and any pending drag; presses on items are left to the TreeView handler.
    /// </summary>
    private void TaskTreeDropLayer_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject) != null)
        {
            return;
        }

        _taskDragStartPoint = null;
        _taskDragSourceNode = null;
        ViewModel.ClearSelectedTaskNodes();
        _taskSelectionAnchorNode = null;
    }

    /// <summary>
    /// Precedence: presses inside buttons are ignored, then double-click, shift range, ctrl toggle,
    /// a press on a node already in the multi-selection, and finally a plain single selection. Only
    /// the last two arm a drag.
    /// </summary>
    private void TaskTreeView_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Reset first so a press that doesn't arm a drag can't leave a stale start point from an
        // earlier press.
        _taskDragStartPoint = null;
        _taskDragSourceNode = null;

        // Buttons inside a row, such as the notes toggle, keep their own click. The event isn't
        // marked handled, so the button still receives it.
        if (IsWithinInteractiveTaskControl(e.OriginalSource as DependencyObject))
        {
            return;
        }

        var node = GetTaskNodeFromHeader(e.OriginalSource as DependencyObject);
        if (node == null)
        {
            return;
        }

        // A double-click keeps the multi-selection if the clicked node is part of it;
        // EditSelectedTask then opens the bulk dialog. The event is marked handled only when a
        // dialog was confirmed.
        if (e.ClickCount > 1)
        {
            ViewModel.SetSelectedTaskNodes(node.IsMultiSelected ? GetSelectedTaskNodes() : [node], node);
            _taskSelectionAnchorNode = node;
            FocusTaskItemForKeyboard(node);
            if (EditSelectedTask())
            {
                e.Handled = true;
            }

            return;
        }

        // The range runs from the anchor, else from the current primary node, else from the
        // clicked node itself, which gives a one-item range. The anchor isn't moved.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            SelectTaskRange(_taskSelectionAnchorNode ?? ViewModel.SelectedTaskNode ?? node, node);
            FocusTaskItemForKeyboard(node);
            e.Handled = true;
            return;
        }

        // Ctrl toggles this node in or out of the selection and doesn't arm a drag.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ToggleTaskSelection(node);
            FocusTaskItemForKeyboard(node);
            e.Handled = true;
            return;
        }

        // Pressing a node that is already in the multi-selection keeps the whole set, makes this
        // node primary, and arms a drag so the set can be dragged together.
        if (node.IsMultiSelected)
        {
            ViewModel.SetSelectedTaskNodes(GetSelectedTaskNodes(), node);
            _taskSelectionAnchorNode = node;
            _taskDragStartPoint = e.GetPosition(TaskTreeView);
            _taskDragSourceNode = node;
            FocusTaskItemForKeyboard(node);
            e.Handled = true;
            return;
        }

        // Plain click: the selection is just this node. The event is marked handled so selection
        // stays under this code's control instead of the TreeViewItem's own click handling.
        ViewModel.SetSelectedTaskNodes([node], node);
        _taskSelectionAnchorNode = node;
        _taskDragStartPoint = e.GetPosition(TaskTreeView);
        _taskDragSourceNode = node;
        FocusTaskItemForKeyboard(node);
        e.Handled = true;
    }

    /// <summary>
    /// Starts a drag only once the pointer has moved far enough from the press point, then blocks
    /// until the drop completes or is cancelled.
    /// </summary>
    private void TaskTreeView_OnPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The button was released without a drag, so the pending drag is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _taskDragStartPoint = null;
            _taskDragSourceNode = null;
            return;
        }

        if (_taskDragStartPoint == null ||
            _taskDragSourceNode == null)
        {
            return;
        }

        var startPoint = _taskDragStartPoint.Value;
        var sourceNode = _taskDragSourceNode;
        var p = e.GetPosition(TaskTreeView);
        // A drag starts when either axis passes the system minimum. For example, with a minimum of
        // 4, moving 3 right and 2 down keeps waiting, while moving 5 right starts the drag.
        if (Math.Abs(p.X - startPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - startPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The list is built before the drag starts. Both the single source node and the full list
        // go into the DataObject, and GetDraggedTaskNodes prefers the list.
        var nodes = ResolveDraggedTaskNodes(sourceNode).ToList();
        var data = new DataObject(typeof(ProjectTaskTreeNode), sourceNode);
        data.SetData(typeof(List<ProjectTaskTreeNode>), nodes);
        // DoDragDrop returns only when the drag ends, whether by drop or by cancel, so the cleanup
        // below runs in both cases.
        DragDrop.DoDragDrop(TaskTreeView, data, DragDropEffects.Move);
        StopTaskDragAutoScroll();
        HideDropIndicator();
        _taskDragStartPoint = null;
        _taskDragSourceNode = null;
    }

    /// <summary>
    /// Replaces wheel scrolling with line steps on the list viewer. Only the sign of Delta is used,
    /// not its size.
    /// </summary>
    private void TaskListRegion_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A system setting below 1 is raised to 1 so each notch moves at least one line.
        var linesToScroll = Math.Max(1, SystemParameters.WheelScrollLines);
        for (var i = 0; i < linesToScroll; i++)
        {
            if (e.Delta < 0)
            {
                TaskListScrollViewer.LineDown();
            }
            else
            {
                TaskListScrollViewer.LineUp();
            }
        }

        // Marked handled so no other handler along the route scrolls as well.
        e.Handled = true;
    }

    /// <summary>
    /// The header and list viewers share one horizontal position; each viewer's change is copied to
    /// the other.
    /// </summary>
    private void TaskHeaderScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        SynchronizeHorizontalScroll(TaskHeaderScrollViewer, TaskListScrollViewer, e.HorizontalChange);
    }

    private void TaskListScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        SynchronizeHorizontalScroll(TaskListScrollViewer, TaskHeaderScrollViewer, e.HorizontalChange);
    }

    /// <summary>
    /// Copies the source offset to the target. The flag blocks the echo if the target raises
    /// ScrollChanged during the call. An echo that arrives later copies back an offset that already
    /// matches, so it causes no further change.
    /// </summary>
    private void SynchronizeHorizontalScroll(ScrollViewer source, ScrollViewer target, double horizontalChange)
    {
        // Vertical-only scroll changes report a horizontal change of 0 and are ignored.
        if (_isSynchronizingHorizontalScroll || horizontalChange == 0d)
        {
            return;
        }

        _isSynchronizingHorizontalScroll = true;
        target.ScrollToHorizontalOffset(source.HorizontalOffset);
        _isSynchronizingHorizontalScroll = false;
    }

    /// <summary>
    /// Recomputes the drop target on every move. The indicator and auto-scroll are shown only when
    /// the move would be accepted; otherwise Effects is None and the indicator is hidden.
    /// </summary>
    private void TaskTreeView_OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Validity is checked on ProjectTask objects, so the nodes are mapped to their tasks
        // first.
        var draggedNodes = GetDraggedTaskNodes(e).Select(node => node.Task).ToList();
        var dropTarget = ResolveDropTarget(e);

        if (draggedNodes.Count > 0 && CanMoveTasks(draggedNodes, dropTarget.ParentTask))
        {
            // Position relative to the scroll viewer, so the auto-scroll bands are measured
            // against the visible viewport, not the full tree height.
            UpdateTaskDragAutoScroll(e.GetPosition(TaskListScrollViewer));
            ShowDropIndicator(dropTarget);
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            StopTaskDragAutoScroll();
            HideDropIndicator();
            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when the pointer crosses between child elements. The indicator is
    /// cleared only when the pointer is really outside the drop layer: (-1, 20) clears it, while
    /// (50, 20) inside the layer keeps it.
    /// </summary>
    private void TaskTreeView_OnDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        var position = e.GetPosition(TaskTreeDropLayer);
        if (position.X < 0 ||
            position.Y < 0 ||
            position.X > TaskTreeDropLayer.ActualWidth ||
            position.Y > TaskTreeDropLayer.ActualHeight)
        {
            StopTaskDragAutoScroll();
            HideDropIndicator();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Auto-scroll stops first so no scroll ticks run while the tree is changed and refreshed.
    /// </summary>
    private void TaskTreeView_OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        StopTaskDragAutoScroll();

        // The target is resolved from the drop position using the same rules as DragOver, and
        // validity is checked again before anything changes.
        var draggedNodes = GetDraggedTaskNodes(e).Select(node => node.Task).ToList();
        var dropTarget = ResolveDropTarget(e);
        var newParent = dropTarget.ParentTask;
        HideDropIndicator();

        if (draggedNodes.Count == 0 || !CanMoveTasks(draggedNodes, newParent))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Only the outermost dragged tasks are reparented; their descendants follow. Dragging A
        // together with its child A1 changes only A's parent.
        var movedTasks = GetTopLevelMovedTasks(draggedNodes).ToList();
        // If no parent would change, nothing is marked dirty or saved, and the drop still reports
        // Move. The drop only sets a parent: an above or below drop among siblings just selects
        // the row's parent.
        if (movedTasks.All(task => task.ParentTask == newParent))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            return;
        }

        // Every moved task gets the same new parent.
        foreach (var movedTask in movedTasks)
        {
            movedTask.ParentTask = newParent;
            if (newParent != null)
            {
                // A task can't keep its new parent as a predecessor, so that link is removed. Only
                // the direct parent is checked, not higher ancestors.
                movedTask.Predecessors.RemoveAll(predecessor => predecessor == newParent);
            }
        }

        // With a null parent, CanMoveTask allows tasks from different projects, so each distinct
        // project is marked dirty.
        foreach (var project in movedTasks.Select(task => task.Project).Distinct())
        {
            ViewModel.MarkProjectDirty(project);
        }

        // Both trees are refreshed before nodes are looked up, so the selection attaches to the
        // rebuilt nodes.
        ViewModel.RefreshProjectTree();
        ViewModel.RefreshTaskTree();

        // The selection is restored from all dragged tasks, descendants included. Tasks with no
        // node in the refreshed tree are skipped, and the first one found becomes primary.
        var selectedNodes = draggedNodes
            .Select(task => ViewModel.FindTaskNodeByTask(task))
            .Where(node => node != null)
            .Select(node => node!)
            .ToList();
        if (selectedNodes.Count > 0)
        {
            ViewModel.SetSelectedTaskNodes(selectedNodes, selectedNodes.First());
        }

        PersistData();
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Selects the row under a right-click before its context menu opens. If the row is part of a
    /// multi-selection, the whole set stays selected so menu commands act on all of it.
    /// </summary>
    private void TaskTreeItem_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem treeViewItem)
        {
            return;
        }

        // The event also reaches ancestor items' handlers. This check lets only the item whose own
        // row was clicked respond, not the items it is nested in.
        if (!IsWithinTreeViewItemHeader(treeViewItem, e.OriginalSource as DependencyObject))
        {
            return;
        }

        treeViewItem.Focus();
        // The target item is focused first, then the selection is set from its node.
        if (treeViewItem.DataContext is ProjectTaskTreeNode node)
        {
            if (node.IsMultiSelected && ViewModel.HasMultipleSelectedTasks)
            {
                ViewModel.SetSelectedTaskNodes(GetSelectedTaskNodes(), node);
            }
            else
            {
                ViewModel.SetSelectedTaskNodes([node], node);
            }
        }
        else
        {
            // For a row that isn't a task node, the TreeView's built-in selection is used instead.
            treeViewItem.IsSelected = true;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Double-click is raised on every TreeViewItem along the route. The header check makes only
    /// the innermost item respond, and clicks inside buttons are ignored.
    /// </summary>
    private void TaskTreeItem_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem treeViewItem ||
            !IsWithinTreeViewItemHeader(treeViewItem, e.OriginalSource as DependencyObject) ||
            IsWithinInteractiveTaskControl(e.OriginalSource as DependencyObject))
        {
            return;
        }

        treeViewItem.Focus();
        if (treeViewItem.DataContext is ProjectTaskTreeNode node)
        {
            ViewModel.SetSelectedTaskNodes(node.IsMultiSelected ? GetSelectedTaskNodes() : [node], node);
        }
        else
        {
            treeViewItem.IsSelected = true;
        }

        if (EditSelectedTask())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The button's DataContext is its row's node, so the toggle applies to that row only.
    /// </summary>
    private void TaskNotesButton_OnClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ProjectTaskTreeNode node)
        {
            return;
        }

        node.ToggleNotesVisibility();
        e.Handled = true;
    }

    private void ExpandAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.ExpandAllTaskNodes();
    }

    private void CollapseAll_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CollapseAllTaskNodes();
    }

    /// <summary>
    /// The header's Tag must be a TaskTreeSortColumn name; any other tag is ignored. After sorting,
    /// the arrows are redrawn from the view model's sort state.
    /// </summary>
    private void TaskSortHeader_OnClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string tag ||
            !Enum.TryParse(tag, out TaskTreeSortColumn column))
        {
            return;
        }

        ViewModel.SortTaskTreeBy(column);
        UpdateTaskSortHeaderIndicators();
    }

    /// <summary>
    /// Runs on Loaded and after each sort click. It does nothing while DataContext isn't a
    /// MainViewModel.
    /// </summary>
    private void UpdateTaskSortHeaderIndicators()
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        SortHeaderIndicator.Update(
            this,
            viewModel.TaskTreeSortColumn,
            viewModel.IsTaskTreeSortAscending,
            TaskTreeSortColumn.Task);
    }

    /// <summary>
    /// Each filter TextBox's Tag names its column. Every text change pushes the full current text
    /// as that column's filter.
    /// </summary>
    private void TaskColumnFilter_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel ||
            sender is not TextBox textBox ||
            textBox.Tag is not string tag ||
            !Enum.TryParse(tag, out TaskTreeSortColumn column))
        {
            return;
        }

        viewModel.SetTaskTreeColumnFilter(column, textBox.Text);
    }

    /// <summary>
    /// Saves the selected project in place. A success message appears only if prompts are enabled
    /// in Parameters.
    /// </summary>
    private void SaveProject_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project == null)
        {
            return;
        }

        SaveProject(project);
    }

    /// <summary>
    /// Asks for a folder, starting at the configured save path, and saves a copy there. Cancelling
    /// the folder dialog saves nothing.
    /// </summary>
    private void SaveProjectAs_OnClick(object sender, RoutedEventArgs e)
    {
        var project = ViewModel.SelectedProject;
        if (project == null)
        {
            return;
        }

        var dialog = new OpenFolderDialog{
            Title = $"Select save-as folder for '{project.Name}'",
            InitialDirectory = GetDefaultProjectRoot()
        };

        if (dialog.ShowDialog(GetOwnerWindow()) != true)
        {
            return;
        }

        SaveProject(project, true, saveAs: true, dialog.FolderName);
    }

    /// <summary>
    /// Unsaved changes to the current project are dealt with first. Cancelling that prompt stops
    /// before the folder dialog opens.
    /// </summary>
    private void OpenProjectFolder_OnClick(object sender, RoutedEventArgs e)
    {
        if (!PromptToSaveProjectChanges(ViewModel.SelectedProject, "before opening another project"))
        {
            return;
        }

        var dialog = new OpenFolderDialog{
            Title = "Select project folder",
            InitialDirectory = GetDefaultProjectRoot()
        };

        if (dialog.ShowDialog(GetOwnerWindow()) != true)
        {
            return;
        }

        // Errors from opening the folder are logged and shown. SelectProject is told not to
        // prompt, because the current project was already handled above.
        try
        {
            var openedProject = ViewModel.OpenProjectFolder(dialog.FolderName);
            PersistData();
            SelectProject(openedProject, false);
        }
        catch (Exception ex)
        {
            ErrorLogService.Log(ex, "Failed to open project folder", null);
            MessageBox.Show(GetOwnerWindow(),
                ex.Message,
                "Failed to open project folder",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Adds a top-level standard task. The selected task, if any, supplies the budget, WBS and
    /// project defaults.
    /// </summary>
    private void AddTask_OnClick(object sender, RoutedEventArgs e)
    {
        AddTask(ProjectTaskType.Standard, null, ViewModel.SelectedTask);
    }

    private void CreateTopLevelTask_OnClick(object sender, RoutedEventArgs e)
    {
        AddTask(ProjectTaskType.Standard, null, ViewModel.SelectedTask);
    }

    /// <summary>
    /// Adds a top-level note with defaults taken from the selected task.
    /// </summary>
    private void CreateTopLevelNote_OnClick(object sender, RoutedEventArgs e)
    {
        AddTask(ProjectTaskType.Note, null, ViewModel.SelectedTask);
    }

    private void CreateSiblingTask_OnClick(object sender, RoutedEventArgs e)
    {
        CreateTaskAtSelectedLevel();
    }

    private void CreateSubTask_OnClick(object sender, RoutedEventArgs e)
    {
        CreateSubTaskForSelectedTask();
    }

    /// <summary>
    /// Adds a note as a child of the selected task; it does nothing without a selection.
    /// </summary>
    private void CreateChildNote_OnClick(object sender, RoutedEventArgs e)
    {
        var selectedTask = ViewModel.SelectedTask;
        if (selectedTask == null)
        {
            return;
        }

        AddTask(ProjectTaskType.Note, selectedTask, selectedTask);
    }

    /// <summary>
    /// Opens the create dialog prefilled with the selected task's values. Nothing is added unless
    /// the dialog is confirmed.
    /// </summary>
    private void CopyTask_OnClick(object sender, RoutedEventArgs e)
    {
        var sourceTask = ViewModel.SelectedTask;
        if (sourceTask == null)
        {
            return;
        }

        AddTask(BuildTaskCopyDefaults(sourceTask));
    }

    private void AddTask(ProjectTaskType taskType, ProjectTask? parentTask, ProjectTask? defaultsSourceTask)
    {
        AddTask(BuildTaskDefaults(taskType, parentTask, defaultsSourceTask));
    }

    /// <summary>
    /// Adds a sibling by using the selected task's parent. With no selection the parent is null, so
    /// a top-level task is created.
    /// </summary>
    private void CreateTaskAtSelectedLevel()
    {
        var selectedTask = ViewModel.SelectedTask;
        AddTask(ProjectTaskType.Standard, selectedTask?.ParentTask, selectedTask);
    }

    private void CreateSubTaskForSelectedTask()
    {
        var selectedTask = ViewModel.SelectedTask;
        if (selectedTask == null)
        {
            return;
        }

        AddTask(ProjectTaskType.Standard, selectedTask, selectedTask);
    }

    /// <summary>
    /// Shared create path. With no projects nothing happens. The dialog gets no existing task and
    /// uses the defaults to prefill. The new task is added only if it is confirmed with a project
    /// chosen.
    /// </summary>
    private void AddTask(ProjectTaskDialogDefaults defaults)
    {
        if (!ViewModel.Projects.Any())
        {
            return;
        }

        var dialog = new ProjectTaskDialog(ViewModel.Projects, ViewModel.CurrentUserContact, ViewModel.GetTaskPriorityDefinitions(), null, defaults, ViewModel.Parameters)
        {
            Owner = GetOwnerWindow()
        };

        // Order matters: the task joins its project's list before the audit record, the dirty mark
        // and the tree refresh, so the refresh and the lookup below include it.
        if (dialog.ShowDialog() == true && dialog.Task.Project != null)
        {
            dialog.Task.Project.Tasks.Add(dialog.Task);
            ProjectAuditLog.RecordTaskEvent(dialog.Task.Project, dialog.Task, ProjectTaskAuditAction.Created);
            ViewModel.MarkProjectDirty(dialog.Task.Project);
            // Switches to the new task's project without a save prompt for the project that was
            // selected before.
            SelectProject(dialog.Task.Project, false);
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree(dialog.Task);

            // The node exists only after the refresh. Focus is deferred inside FocusTaskNode
            // because its container may not be generated yet.
            var node = ViewModel.FindTaskNodeByTask(dialog.Task);
            if (node != null)
            {
                node.IsSelected = true;
                ViewModel.SelectedTaskNode = node;
                FocusTaskNode(node);
            }

            PersistData();
        }
    }

    private void EditTask_OnClick(object sender, RoutedEventArgs e)
    {
        EditSelectedTask();
    }

    /// <summary>
    /// Works only with exactly one selected task that has a project. The dialog picks the target,
    /// the user confirms a summary of the subtree, and MoveTaskSubtreeToProject performs the move.
    /// </summary>
    private void MoveTaskToProject_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedTasks.Count != 1 ||
            ViewModel.SelectedTask is not { } selectedTask ||
            selectedTask.Project is not { } originalProject)
        {
            return;
        }

        var dialog = new ProjectTaskMoveDialog(ViewModel.Projects, originalProject, selectedTask)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true ||
            dialog.TargetProject is not { } targetProject)
        {
            return;
        }

        // The subtree is collected from the original project before the move, so the confirmation
        // counts reflect what will be transferred.
        var movedTasks = EnumerateTaskSubtree(selectedTask, originalProject).ToList();
        if (!ConfirmMoveTask(selectedTask, originalProject, targetProject, movedTasks))
        {
            return;
        }

        // The view model does the actual move here. The node lookup below finds the task in the
        // refreshed tree.
        ViewModel.MoveTaskSubtreeToProject(selectedTask, targetProject);

        var node = ViewModel.FindTaskNodeByTask(selectedTask);
        if (node != null)
        {
            node.IsSelected = true;
            ViewModel.SelectedTaskNode = node;
            FocusTaskNode(node);
        }

        PersistData();
    }

    private void UpdateSelectedTasks_OnClick(object sender, RoutedEventArgs e)
    {
        UpdateSelectedTasks();
    }

    private void CloseTask_OnClick(object sender, RoutedEventArgs e)
    {
        SetSelectedTaskCompletion(true);
    }

    private void ReopenTask_OnClick(object sender, RoutedEventArgs e)
    {
        SetSelectedTaskCompletion(false);
    }

    /// <summary>
    /// Returns true only when a dialog was confirmed, which mouse handlers use to decide whether to
    /// mark the event handled. A multi-selection is sent to the bulk update dialog.
    /// </summary>
    private bool EditSelectedTask()
    {
        if (ViewModel.HasMultipleSelectedTasks)
        {
            return UpdateSelectedTasks();
        }

        var task = ViewModel.SelectedTask;
        if (task == null)
        {
            return false;
        }

        // The dialog edits this task in place, so these snapshots are the only way to undo a move
        // the user then declines. Only project, parent and predecessors are put back when that
        // happens; the dialog's other edits are kept and saved.
        var originalProject = task.Project;
        // Compared after the dialog to decide whether a Closed or Reopened audit entry is added.
        var originalCompletionState = task.IsCompleted;
        var originalParent = task.ParentTask;
        var originalPredecessors = task.Predecessors.ToList();
        var dialog = new ProjectTaskDialog(ViewModel.Projects, ViewModel.CurrentUserContact, ViewModel.GetTaskPriorityDefinitions(), task, null, ViewModel.Parameters)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() == true && task.Project != null)
        {
            // A changed project reference means the dialog moved the task to another project.
            if (originalProject != task.Project)
            {
                var targetProject = task.Project;
                // The root plus every task in the original project that descends from it through
                // ParentTask.
                var movedTasks = EnumerateTaskSubtree(task, originalProject).ToList();
                if (!ConfirmMoveTask(task, originalProject, targetProject, movedTasks))
                {
                    task.Project = originalProject;
                    task.ParentTask = originalParent;
                    task.Predecessors.Clear();
                    task.Predecessors.AddRange(originalPredecessors);
                    // A declined move empties the list, so both loops below do nothing; the task's
                    // other edits are still audited and saved.
                    movedTasks = [];
                }

                // Every subtree task leaves the original project's list before any is added to the
                // target.
                foreach (var movedTask in movedTasks)
                {
                    originalProject.Tasks.Remove(movedTask);
                }

                foreach (var movedTask in movedTasks)
                {
                    movedTask.Project = targetProject;
                    // Budget item and category references that the target project lacks are
                    // cleared.
                    ClearInvalidBudgetReferences(movedTask, targetProject);
                    // Predecessors outside the target project are dropped, unless they move too.
                    movedTask.Predecessors.RemoveAll(predecessor => predecessor.Project != targetProject && !movedTasks.Contains(predecessor));
                    // The Contains check keeps a task from being listed twice in the target
                    // project.
                    if (!targetProject.Tasks.Contains(movedTask))
                    {
                        targetProject.Tasks.Add(movedTask);
                    }
                }
            }

            // An Edited entry is always written. Closed or Reopened is added only for standard
            // tasks whose completion state changed in the dialog.
            if (task.Project is { } updatedProject)
            {
                ProjectAuditLog.RecordTaskEvent(updatedProject, task, ProjectTaskAuditAction.Edited);
                if (task.TaskType == ProjectTaskType.Standard && task.IsCompleted != originalCompletionState)
                {
                    ProjectAuditLog.RecordTaskEvent(
                        updatedProject,
                        task,
                        task.IsCompleted ? ProjectTaskAuditAction.Closed : ProjectTaskAuditAction.Reopened);
                }
            }

            // Both projects are marked dirty. When the project didn't change, both calls name the
            // same project.
            ViewModel.MarkProjectDirty(originalProject);
            ViewModel.MarkProjectDirty(task.Project);
            SelectProject(task.Project, false);
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree();

            var node = ViewModel.FindTaskNodeByTask(task);
            if (node != null)
            {
                node.IsSelected = true;
                ViewModel.SelectedTaskNode = node;
            }

            PersistData();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes the single primary task after confirmation. A task with children is silently not
    /// deleted.
    /// </summary>
    private void DeleteTask_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedTaskNode is not ProjectTaskTreeNode node || ViewModel.TaskHasChildren(node.Task))
        {
            return;
        }

        var project = node.Task.Project;
        if (project == null)
        {
            return;
        }

        var referencingTasks = ProjectTaskDependencyService.FindReferencingTasks(ViewModel.Projects, node.Task);
        // The wording depends on how many tasks use this one as a predecessor: 0, 1 or more.
        var confirmationText = referencingTasks.Count switch
        {
            0 => $"Delete task '{node.Task.Name}'?",
            1 => $"Delete task '{node.Task.Name}'?\n\n1 other task lists it as a predecessor. That reference will be removed.",
            _ => $"Delete task '{node.Task.Name}'?\n\n{referencingTasks.Count} other tasks list it as a predecessor. Those references will be removed."
        };

        if (!ConfirmDelete(confirmationText))
        {
            return;
        }

        // Removes the predecessor links and collects the projects they touched. The task's own
        // project is appended so it is always marked dirty, and Distinct avoids marking it twice.
        var cleanupProjects = ProjectTaskDependencyService.RemovePredecessorReferences(ViewModel.Projects, node.Task)
            .Append(project)
            .Distinct()
            .ToList();

        // The audit entry and the email notification are recorded while the task is still in its
        // project.
        ProjectAuditLog.RecordTaskEvent(project, node.Task, ProjectTaskAuditAction.Deleted);

        TaskAllocationEmailService.QueueNotification(ViewModel.Parameters, node.Task,
            TaskEmailNotificationKind.Deleted);

        project.Tasks.Remove(node.Task);
        foreach (var cleanupProject in cleanupProjects)
        {
            ViewModel.MarkProjectDirty(cleanupProject);
        }

        // The deleted node is gone, so the primary selection is cleared before the refresh.
        ViewModel.SelectedTaskNode = null;
        ViewModel.RefreshProjectTree();
        ViewModel.RefreshTaskTree();
        PersistData();
    }

    /// <summary>
    /// Closes or reopens the selected standard tasks. When closing, the user may also choose to
    /// complete open subtasks; reopening never includes descendants.
    /// </summary>
    private void SetSelectedTaskCompletion(bool isCompleted)
    {
        var tasks = GetSelectedTasksForCompletion(isCompleted).ToList();
        if (tasks.Count == 0)
        {
            return;
        }

        var includeDescendantTasks = false;
        if (isCompleted)
        {
            // Selected tasks are left out of the count because they are being completed anyway.
            var selectedTaskIds = tasks.Select(task => task.Id).ToHashSet();
            // Skip(1) removes each root from its own subtree, and DistinctBy avoids counting a
            // task twice. For example, select A and its child A1, where A also has an open child
            // A2 and A1 has an open child A1a: A yields A1 (selected, excluded), A1a and A2; A1
            // yields A1a again; the count is 2.
            var openDescendantCount = tasks
                .Where(task => task.Project != null)
                .SelectMany(task => EnumerateTaskSubtree(task, task.Project!).Skip(1))
                .Where(descendant => !selectedTaskIds.Contains(descendant.Id) && !descendant.IsCompleted)
                .DistinctBy(descendant => descendant.Id)
                .Count();

            if (openDescendantCount > 0)
            {
                var response = MessageBox.Show(GetOwnerWindow(),
                    tasks.Count == 1
                        ? (openDescendantCount == 1
                            ? "This task has 1 open subtask. Complete it as well?"
                            : $"This task has {openDescendantCount} open subtasks. Complete them as well?")
                        : (openDescendantCount == 1
                            ? "The selected tasks have 1 open subtask. Complete it as well?"
                            : $"The selected tasks have {openDescendantCount} open subtasks. Complete them as well?"),
                    "Complete Task",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                // Cancel changes nothing. No completes only the selected tasks, and Yes completes
                // their open subtasks as well.
                if (response == MessageBoxResult.Cancel)
                {
                    return;
                }

                includeDescendantTasks = response == MessageBoxResult.Yes;
            }
        }

        ViewModel.SetTaskCompletion(tasks, isCompleted, includeDescendantTasks);
        PersistData();
    }

    /// <summary>
    /// Applies one bulk edit to the distinct standard tasks in the selection; notes are skipped. A
    /// selected project is required, and the method returns true only when the dialog was
    /// confirmed.
    /// </summary>
    private bool UpdateSelectedTasks()
    {
        var tasks = ViewModel.SelectedTasks
            .Where(task => task.TaskType == ProjectTaskType.Standard)
            .DistinctBy(task => task.Id)
            .ToList();
        if (tasks.Count == 0 || ViewModel.SelectedProject is not { } project)
        {
            return false;
        }

        // The current primary task stays primary if it is among the edited tasks; otherwise the
        // last one is used.
        var primaryTask = ViewModel.SelectedTask is { } selectedTask && tasks.Any(task => task == selectedTask)
            ? selectedTask
            : tasks.Last();
        var dialog = new ProjectTaskBulkUpdateDialog(project, ViewModel.CurrentUserContact, ViewModel.GetTaskPriorityDefinitions(), tasks)
        {
            Owner = GetOwnerWindow()
        };

        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // True if any of the five fields was set to change. If none was, no audit entries are
        // written, but the project is still marked dirty and refreshed.
        var hasQueuedChanges = dialog.UpdateBudgetCategory ||
                               dialog.UpdateBudgetItem ||
                               dialog.UpdateMoscow ||
                               dialog.UpdateAssignedTo ||
                               dialog.UpdatePriority;

        foreach (var task in tasks)
        {
            // A new category drops a budget item that belongs to a different category.
            if (dialog.UpdateBudgetCategory)
            {
                task.BudgetCategory = dialog.BudgetCategory;
                if (task.BudgetItem != null && task.BudgetItem.Category != dialog.BudgetCategory)
                {
                    task.BudgetItem = null;
                }
            }

            // The item is applied after the category, so when both are set the item wins and the
            // category follows the item's category. A null item leaves the category unchanged.
            if (dialog.UpdateBudgetItem)
            {
                task.BudgetItem = dialog.BudgetItem;
                task.BudgetCategory = dialog.BudgetItem?.Category ?? task.BudgetCategory;
            }

            if (dialog.UpdateMoscow)
            {
                task.Moscow = dialog.Moscow;
            }

            if (dialog.UpdateAssignedTo)
            {
                // A reassignment is detected by comparing contact Ids. For example, 5 to 5 is no
                // change; null to 5 and 5 to null are changes. Only a change to a non-null
                // assignee queues an email.
                var previousAssignmentId = task.AssignedTo?.Id;
                var nextAssignmentId = dialog.AssignedTo?.Id;
                bool isReassignment = previousAssignmentId.HasValue != nextAssignmentId.HasValue ||
                                      (previousAssignmentId.HasValue && previousAssignmentId.Value != nextAssignmentId!.Value);
                task.AssignedTo = dialog.AssignedTo;
                if (isReassignment && task.AssignedTo != null)
                {
                    TaskAllocationEmailService.QueueNotification(ViewModel.Parameters, task,
                        TaskEmailNotificationKind.Reassigned);
                }
            }

            if (dialog.UpdatePriority)
            {
                task.Priority = dialog.Priority;
            }
        }

        // Audit entries are written after all field changes, one per edited task.
        if (hasQueuedChanges)
        {
            foreach (var task in tasks)
            {
                ProjectAuditLog.RecordTaskEvent(project, task, ProjectTaskAuditAction.Edited);
            }
        }

        // Only the selected project is marked dirty, even if some edited tasks belong to another
        // project.
        ViewModel.MarkProjectDirty(project);
        ViewModel.RefreshProjectTree();
        ViewModel.RefreshTaskTree();
        RestoreSelectedTasks(tasks, primaryTask);
        PersistData();
        return true;
    }

    /// <summary>
    /// Builds create-dialog defaults. The project comes from the source task, else the selected
    /// project. WBS comes from the source, else "0". The start date is today, and duration and unit
    /// come from the view model. The assignee is chosen for the parent task.
    /// </summary>
    private ProjectTaskDialogDefaults BuildTaskDefaults(
        ProjectTaskType taskType,
        ProjectTask? parentTask,
        ProjectTask? defaultsSourceTask)
    {
        var budgetItem = defaultsSourceTask?.BudgetItem;
        // The category comes from the source task, else from its budget item's category.
        var budgetCategory = defaultsSourceTask?.BudgetCategory ?? budgetItem?.Category;

        return new ProjectTaskDialogDefaults(
            defaultsSourceTask?.Project ?? ViewModel.SelectedProject,
            ParentTask: parentTask,
            Predecessors: null,
            TaskType: taskType,
            Name: null,
            Description: null,
            NoteContent: null,
            BudgetCategory: budgetCategory,
            BudgetItem: budgetItem,
            Wbs: defaultsSourceTask?.Wbs ?? "0",
            Priority: 0,
            Moscow: MoscowPriority.Should,
            StartDate: DateOnly.FromDateTime(DateTime.Today),
            FinishDate: null,
            Duration: ViewModel.GetDefaultTaskLeadTime(),
            DurationUnit: ViewModel.GetDefaultTaskLeadTimeUnit(),
            AssignedTo: ViewModel.GetDefaultTaskAssignee(parentTask),
            IsCompleted: false,
            AssignSubtasksToParentAssignee: ViewModel.Parameters.AssignSubtasksToParentAssignee
        );
    }

    /// <summary>
    /// Copies every field of the source into new-task defaults, with "Copy of " added to the name.
    /// Predecessors go into a new list, so the source's own list isn't shared. Completion state is
    /// copied, and assigning subtasks to the parent's assignee is turned off.
    /// </summary>
    private static ProjectTaskDialogDefaults BuildTaskCopyDefaults(ProjectTask sourceTask)
    {
        return new ProjectTaskDialogDefaults(
            Project: sourceTask.Project,
            ParentTask: sourceTask.ParentTask,
            Predecessors: sourceTask.Predecessors.ToList(),
            TaskType: sourceTask.TaskType,
            Name: $"Copy of {sourceTask.Name}",
            Description: sourceTask.Description,
            NoteContent: sourceTask.NoteContent,
            BudgetCategory: sourceTask.BudgetCategory,
            BudgetItem: sourceTask.BudgetItem,
            Wbs: sourceTask.Wbs,
            Priority: sourceTask.Priority,
            Moscow: sourceTask.Moscow,
            StartDate: sourceTask.StartDate,
            FinishDate: sourceTask.FinishDate,
            Duration: sourceTask.Duration,
            DurationUnit: sourceTask.DurationUnit,
            AssignedTo: sourceTask.AssignedTo,
            IsCompleted: sourceTask.IsCompleted,
            AssignSubtasksToParentAssignee: false
        );
    }

    private Window? GetOwnerWindow()
    {
        return Window.GetWindow(this);
    }

    /// <summary>
    /// Uses the configured save path when it isn't blank, else the model's default path.
    /// </summary>
    private string GetDefaultProjectRoot()
    {
        if (!string.IsNullOrWhiteSpace(ViewModel.Parameters.SavePath))
        {
            return ViewModel.Parameters.SavePath;
        }

        return ProjectManager.Models.Parameters.GetDefaultSavePath();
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
    /// The counts exclude the root task and separate notes from other tasks. A root with 3 subtasks
    /// and 1 note reads "1 selected task", "3 subtasks", "1 note".
    /// </summary>
    private bool ConfirmMoveTask(
        ProjectTask task,
        Project originalProject,
        Project targetProject,
        IReadOnlyList<ProjectTask> movedTasks)
    {
        // Every non-note task in the moved set other than the root counts as a subtask, whatever
        // its depth.
        var subtaskCount = movedTasks.Count(movedTask => movedTask != task && movedTask.TaskType != ProjectTaskType.Note);
        var noteCount = movedTasks.Count(movedTask => movedTask != task && movedTask.TaskType == ProjectTaskType.Note);
        var itemList = BuildMoveItemList(task, movedTasks);

        return MessageBox.Show(
            GetOwnerWindow(),
            $"Move '{task.Name}' from '{originalProject.Name}' to '{targetProject.Name}'?\n\n" +
            "This will transfer:\n" +
            "- 1 selected task\n" +
            $"- {subtaskCount} subtask{(subtaskCount == 1 ? string.Empty : "s")}\n" +
            $"- {noteCount} note{(noteCount == 1 ? string.Empty : "s")}\n\n" +
            itemList +
            "\n\nThe moved task will become a top-level task in the target project. Invalid budget and predecessor references will be cleared.",
            "Confirm Move",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Lists the moved items, shallowest first, tasks before notes, then by name ignoring case. At
    /// most 12 are shown: 15 items give 12 lines plus "...and 3 more items".
    /// </summary>
    private static string BuildMoveItemList(ProjectTask rootTask, IReadOnlyList<ProjectTask> movedTasks)
    {
        var movedTaskIds = movedTasks.Select(task => task.Id).ToHashSet();
        const int maxItemsToList = 12;

        var items = movedTasks
            .OrderBy(task => GetMoveItemDepth(task, movedTaskIds))
            .ThenBy(task => task.TaskType == ProjectTaskType.Note ? 1 : 0)
            .ThenBy(task => task.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(maxItemsToList)
            .Select(task => $"- {(task == rootTask ? "Task" : task.TaskType == ProjectTaskType.Note ? "Note" : "Subtask")}: {BuildMoveItemPath(task, movedTaskIds)}")
            .ToList();

        // The remainder line is added only when items were cut off, with the plural chosen by the
        // hidden count.
        if (movedTasks.Count > maxItemsToList)
        {
            items.Add($"- ...and {movedTasks.Count - maxItemsToList} more item{(movedTasks.Count - maxItemsToList == 1 ? string.Empty : "s")}");
        }

        return "Items:\n" + string.Join("\n", items);
    }

    /// <summary>
    /// Builds a path by walking up parents only while they are in the moved set, so it stops at the
    /// moved root. A grandchild gives "Root &gt; Child &gt; Grandchild".
    /// </summary>
    private static string BuildMoveItemPath(ProjectTask task, IReadOnlySet<Guid> movedTaskIds)
    {
        var path = new List<string> { task.Name };
        var parent = task.ParentTask;

        while (parent != null && movedTaskIds.Contains(parent.Id))
        {
            path.Add(parent.Name);
            parent = parent.ParentTask;
        }

        path.Reverse();
        return string.Join(" > ", path);
    }

    /// <summary>
    /// Depth within the moved set: the root is 0 and its children are 1, whatever their depth in
    /// the whole project.
    /// </summary>
    private static int GetMoveItemDepth(ProjectTask task, IReadOnlySet<Guid> movedTaskIds)
    {
        var depth = 0;
        var parent = task.ParentTask;

        while (parent != null && movedTaskIds.Contains(parent.Id))
        {
            depth++;
            parent = parent.ParentTask;
        }

        return depth;
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk: the root first, then each child's subtree in the project's
    /// list order. Children are found by scanning the whole task list for a matching ParentTask.
    /// </summary>
    private static IEnumerable<ProjectTask> EnumerateTaskSubtree(ProjectTask rootTask, Project project)
    {
        yield return rootTask;

        // Each level's children are copied to a list before recursing into them.
        foreach (var childTask in project.Tasks.Where(task => task.ParentTask == rootTask).ToList())
        {
            foreach (var descendant in EnumerateTaskSubtree(childTask, project))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Clears the budget item if the target project doesn't contain it. A category the target lacks
    /// is replaced by the remaining item's category, which is null if the item was cleared.
    /// </summary>
    private static void ClearInvalidBudgetReferences(ProjectTask task, Project targetProject)
    {
        if (task.BudgetItem != null && !targetProject.BudgetItems.Contains(task.BudgetItem))
        {
            task.BudgetItem = null;
        }

        // Runs after the item check, so it sees the item as already cleared or kept.
        if (task.BudgetCategory != null && !targetProject.BudgetCategories.Contains(task.BudgetCategory))
        {
            task.BudgetCategory = task.BudgetItem?.Category;
        }
    }

    /// <summary>
    /// Returns true when the caller may continue. There is nothing to do if there is no project or
    /// it isn't dirty. With prompts off, the project is saved without asking, and a failed save
    /// returns false.
    /// </summary>
    private bool PromptToSaveProjectChanges(Project? project, string action)
    {
        if (project == null || !ViewModel.IsProjectDirty(project))
        {
            return true;
        }

        // With prompts disabled, the project is saved directly and no success message is shown.
        if (!ViewModel.Parameters.PromptBeforeSavingProjects)
        {
            return SaveProject(project, false);
        }

        var response = MessageBox.Show(
            GetOwnerWindow(),
            $"Save changes to project '{project.Name}' {action}?",
            "Unsaved Project Changes",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        switch (response)
        {
            case MessageBoxResult.Cancel:
                return false;
            case MessageBoxResult.No:
                // No clears the dirty flag without saving and lets the caller continue.
                ViewModel.ClearProjectDirty(project);
                return true;
            default:
                return SaveProject(project, false);
        }
    }

    /// <summary>
    /// Runs the save inside SavingProjectDialog.Run. Save As requires saveAsFolder. A success
    /// message shows only if it was requested and prompts are enabled. Any exception is logged and
    /// shown, and the method returns false.
    /// </summary>
    private bool SaveProject(Project project, bool showSuccessMessage = true, bool saveAs = false, string? saveAsFolder = null)
    {
        try
        {
            SavingProjectDialog.Run(GetOwnerWindow(), () =>
            {
                if (saveAs)
                {
                    ViewModel.SaveProjectAs(saveAsFolder!, project);
                }
                else
                {
                    ViewModel.SaveProject(project);
                }
            });

            // Callers that save as part of another action pass false, so no message interrupts
            // that action.
            if (showSuccessMessage && ViewModel.Parameters.PromptBeforeSavingProjects)
            {
                MessageBox.Show(GetOwnerWindow(),
                    $"Project '{project.Name}' saved successfully.",
                    saveAs ? "Save Project As" : "Save Project",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Log(ex, saveAs ? "Failed to save project as" : "Failed to save project", null);
            MessageBox.Show(GetOwnerWindow(),
                ex.Message,
                saveAs ? "Failed to save project as" : "Failed to save project",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Ignores a null project. With promptToSaveCurrent, a cancelled save prompt keeps the current
    /// project selected.
    /// </summary>
    private void SelectProject(Project? project, bool promptToSaveCurrent = true)
    {
        if (project == null)
        {
            return;
        }

        if (promptToSaveCurrent && !PromptToSaveProjectChanges(ViewModel.SelectedProject, "before changing projects"))
        {
            return;
        }

        ApplyProjectSelection(project);
    }

    private void ApplyProjectSelection(Project project)
    {
        ViewModel.SelectedProject = project;
    }

    /// <summary>
    /// Walks up the visual parents from source. Reaching item first means the source belongs to
    /// item's own row; reaching a different TreeViewItem first means it is inside a nested child
    /// item.
    /// </summary>
    private static bool IsWithinTreeViewItemHeader(TreeViewItem item, DependencyObject? source)
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, item))
            {
                return true;
            }

            // Any other TreeViewItem found first is a nested child, so the source doesn't belong
            // to this item's own row.
            if (current is TreeViewItem)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any visual ancestor of source, or source itself, is a ButtonBase (buttons, toggle
    /// buttons, check boxes).
    /// </summary>
    private static bool IsWithinInteractiveTaskControl(DependencyObject? source)
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Flips whether the node is in the multi-selection and makes it the new anchor.
    /// </summary>
    private void ToggleTaskSelection(ProjectTaskTreeNode node)
    {
        SetTaskSelection(node, !node.IsMultiSelected);
    }

    /// <summary>
    /// Rebuilds the selection from the current one, matching by task rather than node reference.
    /// The primary becomes the last selected node, or this node when the list ends up empty. For
    /// example, [A, B] then ctrl-click B gives [A] with A primary; ctrl-click C gives [A, C] with C
    /// primary.
    /// </summary>
    private void SetTaskSelection(ProjectTaskTreeNode node, bool isSelected)
    {
        var selectedNodes = GetSelectedTaskNodes().ToList();
        // Matching by task removes this entry even if an older node object for the same task is in
        // the list.
        selectedNodes.RemoveAll(existing => existing.Task == node.Task);
        if (isSelected)
        {
            selectedNodes.Add(node);
        }

        ViewModel.SetSelectedTaskNodes(selectedNodes, selectedNodes.LastOrDefault() ?? node);
        _taskSelectionAnchorNode = node;
    }

    /// <summary>
    /// Selects an inclusive range of rows in on-screen order over expanded nodes. Anchor at index 5
    /// and target at 2 give start 2 and length 4, so rows 2 to 5.
    /// </summary>
    private void SelectTaskRange(ProjectTaskTreeNode anchorNode, ProjectTaskTreeNode targetNode)
    {
        var visibleNodes = EnumerateVisibleTaskNodes(ViewModel.TaskTreeRoots).ToList();
        var anchorIndex = visibleNodes.FindIndex(node => node.Task == anchorNode.Task);
        var targetIndex = visibleNodes.FindIndex(node => node.Task == targetNode.Task);

        // If either end isn't visible, for example under a collapsed parent, only the target is
        // selected and becomes the anchor.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            ViewModel.SetSelectedTaskNodes([targetNode], targetNode);
            _taskSelectionAnchorNode = targetNode;
            return;
        }

        var start = Math.Min(anchorIndex, targetIndex);
        var length = Math.Abs(anchorIndex - targetIndex) + 1;
        ViewModel.SetSelectedTaskNodes(visibleNodes.Skip(start).Take(length), targetNode);
    }

    /// <summary>
    /// Maps the view model's selected tasks to nodes in the current tree, skipping tasks that have
    /// no node.
    /// </summary>
    private IEnumerable<ProjectTaskTreeNode> GetSelectedTaskNodes()
    {
        foreach (var task in ViewModel.SelectedTasks)
        {
            var node = ViewModel.FindTaskNodeByTask(task);
            if (node != null)
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Reselects the given tasks after a refresh. The primary is primaryTask's node if it is still
    /// present, else the last node found. If none is found, the selection and the anchor are
    /// cleared.
    /// </summary>
    private void RestoreSelectedTasks(IReadOnlyList<ProjectTask> tasks, ProjectTask? primaryTask)
    {
        var selectedNodes = tasks
            .Select(task => ViewModel.FindTaskNodeByTask(task))
            .Where(node => node != null)
            .Select(node => node!)
            .ToList();

        if (selectedNodes.Count == 0)
        {
            ViewModel.ClearSelectedTaskNodes();
            _taskSelectionAnchorNode = null;
            return;
        }

        var primaryNode = primaryTask != null
            ? selectedNodes.FirstOrDefault(node => node.Task == primaryTask) ?? selectedNodes.Last()
            : selectedNodes.Last();
        ViewModel.SetSelectedTaskNodes(selectedNodes, primaryNode);
        _taskSelectionAnchorNode = primaryNode;
    }

    /// <summary>
    /// Uses SelectedTasks, or the single SelectedTask when that list is empty. Keeps only standard
    /// tasks whose state would change, so closing tasks that are all already closed yields nothing.
    /// </summary>
    private IEnumerable<ProjectTask> GetSelectedTasksForCompletion(bool isCompleted)
    {
        IReadOnlyList<ProjectTask> tasks = ViewModel.SelectedTasks.Count > 0
            ? ViewModel.SelectedTasks
            : ViewModel.SelectedTask != null ? [ViewModel.SelectedTask] : Array.Empty<ProjectTask>();

        return tasks
            .Where(task => task.TaskType == ProjectTaskType.Standard &&
                           task.IsCompleted != isCompleted)
            .DistinctBy(task => task.Id);
    }

    /// <summary>
    /// The whole selection is dragged only when the pressed node is part of a multi-selection;
    /// otherwise just that node.
    /// </summary>
    private IEnumerable<ProjectTaskTreeNode> ResolveDraggedTaskNodes(ProjectTaskTreeNode sourceNode)
    {
        if (sourceNode.IsMultiSelected && ViewModel.HasMultipleSelectedTasks)
        {
            return GetSelectedTaskNodes();
        }

        return [sourceNode];
    }

    /// <summary>
    /// Prefers the full node list and falls back to a single node. Anything else gives an empty
    /// list, which DragOver and Drop treat as an invalid move.
    /// </summary>
    private static IReadOnlyList<ProjectTaskTreeNode> GetDraggedTaskNodes(System.Windows.DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(List<ProjectTaskTreeNode>)) &&
            e.Data.GetData(typeof(List<ProjectTaskTreeNode>)) is List<ProjectTaskTreeNode> nodes)
        {
            return nodes;
        }

        if (e.Data.GetDataPresent(typeof(ProjectTaskTreeNode)) &&
            e.Data.GetData(typeof(ProjectTaskTreeNode)) is ProjectTaskTreeNode singleNode)
        {
            return [singleNode];
        }

        return Array.Empty<ProjectTaskTreeNode>();
    }

    /// <summary>
    /// Lazy pre-order over nodes, descending only into expanded nodes through VisibleChildren,
    /// which matches the order rows appear on screen.
    /// </summary>
    private static IEnumerable<ProjectTaskTreeNode> EnumerateVisibleTaskNodes(IEnumerable<ProjectTaskTreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;

            if (!node.IsExpanded)
            {
                continue;
            }

            foreach (var child in EnumerateVisibleTaskNodes(node.VisibleChildren))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Over empty space the target is top level (null parent) and the line sits at the pointer. On
    /// a row, the top and bottom quarters target the row's parent, with the line at the row's top
    /// or bottom edge. The middle half targets the row itself, with the line one level deeper. For
    /// a row 24 high: Y up to 6 is above, 18 or more is below, and anything between makes the task
    /// a child.
    /// </summary>
    private TaskDropTarget ResolveDropTarget(System.Windows.DragEventArgs e)
    {
        var node = GetTaskNodeFromHeader(e.OriginalSource as DependencyObject);
        if (node == null)
        {
            return new TaskDropTarget(
                null,
                ClampDropIndicatorY(e.GetPosition(TaskTreeDropLayer).Y),
                0);
        }

        // The named row border measures only the row itself. The TreeViewItem fallback would also
        // include the heights of its expanded children.
        var row = FindNamedAncestor<FrameworkElement>(e.OriginalSource as DependencyObject, "TaskRowBorder")
            ?? FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // A row with no measurable height can't be split into zones, so the drop becomes a child
        // of that node, with the line at the pointer.
        if (row == null || row.ActualHeight <= 0)
        {
            return new TaskDropTarget(
                node.Task,
                ClampDropIndicatorY(e.GetPosition(TaskTreeDropLayer).Y),
                GetDropIndent(node.Depth + 1));
        }

        // The pointer inside the row chooses the zone, while the row's origin in drop-layer
        // coordinates places the line.
        var rowPosition = e.GetPosition(row);
        var rowOrigin = row.TranslatePoint(new Point(0, 0), TaskTreeDropLayer);
        // A quarter of the row height at each edge.
        var edgeSize = row.ActualHeight * 0.25;
        if (rowPosition.Y <= edgeSize)
        {
            return new TaskDropTarget(node.Task.ParentTask, ClampDropIndicatorY(rowOrigin.Y), GetDropIndent(node.Depth));
        }

        if (rowPosition.Y >= row.ActualHeight - edgeSize)
        {
            return new TaskDropTarget(
                node.Task.ParentTask,
                ClampDropIndicatorY(rowOrigin.Y + row.ActualHeight),
                GetDropIndent(node.Depth));
        }

        return new TaskDropTarget(
            node.Task,
            ClampDropIndicatorY(rowOrigin.Y + row.ActualHeight),
            GetDropIndent(node.Depth + 1));
    }

    private void ShowDropIndicator(TaskDropTarget target)
    {
        // The indent goes into the left margin and the centred top into the top margin, clamped at
        // 0 so a line at the very top stays visible.
        TaskDropIndicator.Margin = new Thickness(target.IndicatorIndent, Math.Max(0d, target.IndicatorY - TaskDropIndicatorHeight / 2), 0, 0);
        TaskDropIndicator.Visibility = Visibility.Visible;
    }

    private void HideDropIndicator()
    {
        TaskDropIndicator.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Chooses a scroll direction from the pointer's Y in the viewer. With a height of 400, Y up to
    /// 32 scrolls up, 368 or more scrolls down, and anything else stops. Called on every valid
    /// DragOver.
    /// </summary>
    private void UpdateTaskDragAutoScroll(Point pointerPosition)
    {
        _taskDragAutoScrollDirection = pointerPosition.Y <= TaskDragAutoScrollEdgeSize
            ? -1
            : pointerPosition.Y >= TaskListScrollViewer.ActualHeight - TaskDragAutoScrollEdgeSize
                ? 1
                : 0;

        // Already at the top or bottom in the chosen direction counts as no scrolling, so the
        // timer is stopped.
        if (_taskDragAutoScrollDirection == 0 ||
            (_taskDragAutoScrollDirection < 0 && TaskListScrollViewer.VerticalOffset <= 0) ||
            (_taskDragAutoScrollDirection > 0 &&
             TaskListScrollViewer.VerticalOffset >= TaskListScrollViewer.ScrollableHeight))
        {
            StopTaskDragAutoScroll();
            return;
        }

        _taskDragAutoScrollTimer.Start();
    }

    /// <summary>
    /// Moves one line per tick. If the offset didn't change, because a limit was reached or the
    /// direction is 0, the timer stops itself.
    /// </summary>
    private void TaskDragAutoScrollTimer_OnTick(object? sender, EventArgs e)
    {
        var previousOffset = TaskListScrollViewer.VerticalOffset;
        if (_taskDragAutoScrollDirection < 0)
        {
            TaskListScrollViewer.LineUp();
        }
        else if (_taskDragAutoScrollDirection > 0)
        {
            TaskListScrollViewer.LineDown();
        }

        // Comparing offsets catches the end of the scroll range.
        if (TaskListScrollViewer.VerticalOffset == previousOffset)
        {
            StopTaskDragAutoScroll();
        }
    }

    /// <summary>
    /// Resets the direction and stops the timer. The null-conditional covers any call made before
    /// the constructor has assigned the timer.
    /// </summary>
    private void StopTaskDragAutoScroll()
    {
        _taskDragAutoScrollDirection = 0;
        _taskDragAutoScrollTimer?.Stop();
    }

    /// <summary>
    /// Keeps the line inside the drop layer. Before the layer has a height, only negative values
    /// are clamped.
    /// </summary>
    private double ClampDropIndicatorY(double y)
    {
        if (TaskTreeDropLayer.ActualHeight <= 0)
        {
            return Math.Max(0d, y);
        }

        return Math.Clamp(y, 0d, TaskTreeDropLayer.ActualHeight);
    }

    /// <summary>
    /// 16 units per level, with negative depths treated as 0. Depth 2 gives 32.
    /// </summary>
    private static double GetDropIndent(int depth)
    {
        return Math.Max(0, depth) * 16d;
    }

    /// <summary>
    /// Moving to top level is always allowed. Otherwise the task can't be its own parent, must
    /// share the parent's project, and the new parent can't be one of its descendants. For A &gt; B
    /// &gt; C, moving A under C finds A among C's ancestors and fails.
    /// </summary>
    private static bool CanMoveTask(ProjectTask movedTask, ProjectTask? newParent)
    {
        if (newParent == null)
        {
            return true;
        }

        if (ReferenceEquals(movedTask, newParent) || movedTask.Project != newParent.Project)
        {
            return false;
        }

        // Walks up from the new parent's parent; the new parent itself was already compared above.
        var current = newParent.ParentTask;
        while (current != null)
        {
            if (ReferenceEquals(current, movedTask))
            {
                return false;
            }

            current = current.ParentTask;
        }

        return true;
    }

    /// <summary>
    /// False when nothing remains after filtering, so tasks without a project can't be dropped
    /// anywhere.
    /// </summary>
    private static bool CanMoveTasks(IEnumerable<ProjectTask> movedTasks, ProjectTask? newParent)
    {
        var topLevelTasks = GetTopLevelMovedTasks(movedTasks).ToList();
        return topLevelTasks.Count > 0 && topLevelTasks.All(task => CanMoveTask(task, newParent));
    }

    /// <summary>
    /// Drops tasks with no project and duplicate Ids, then yields, in input order, only those with
    /// no ancestor in the same set.
    /// </summary>
    private static IEnumerable<ProjectTask> GetTopLevelMovedTasks(IEnumerable<ProjectTask> movedTasks)
    {
        var tasks = movedTasks.Where(task => task.Project != null)
            .DistinctBy(task => task.Id)
            .ToList();
        var selectedIds = tasks.Select(task => task.Id).ToHashSet();

        foreach (var task in tasks)
        {
            var parent = task.ParentTask;
            var hasSelectedAncestor = false;

            while (parent != null)
            {
                if (selectedIds.Contains(parent.Id))
                {
                    hasSelectedAncestor = true;
                    break;
                }

                parent = parent.ParentTask;
            }

            if (!hasSelectedAncestor)
            {
                yield return task;
            }
        }
    }

    /// <summary>
    /// Null unless source is in the row of a TreeViewItem whose data is a task node.
    /// </summary>
    private static ProjectTaskTreeNode? GetTaskNodeFromHeader(DependencyObject? source)
    {
        var container = FindAncestor<TreeViewItem>(source);
        if (container?.DataContext is not ProjectTaskTreeNode node || !IsWithinTreeViewItemHeader(container, source))
        {
            return null;
        }

        return node;
    }

    /// <summary>
    /// Deferred to Input priority so a just-refreshed tree has generated its containers before the
    /// lookup. If no container is found, the tree itself gets focus.
    /// </summary>
    private void FocusTaskNode(ProjectTaskTreeNode node)
    {
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                var container = FindTreeViewItem(TaskTreeView, node);
                if (container != null)
                {
                    container.BringIntoView();
                    container.Focus();
                    container.IsSelected = true;
                }
                else
                {
                    TaskTreeView.Focus();
                }
            }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Immediate variant used during mouse handling: selects and focuses the item's container so
    /// keyboard navigation continues from it.
    /// </summary>
    private void FocusTaskItemForKeyboard(ProjectTaskTreeNode node)
    {
        var container = FindTreeViewItem(TaskTreeView, node);
        if (container != null)
        {
            container.IsSelected = true;
            container.Focus();
        }
        else
        {
            TaskTreeView.Focus();
        }
    }

    /// <summary>
    /// Depth-first search for the generated container of node. Only children with generated
    /// containers are searched, so a node whose container hasn't been generated, such as one under
    /// a collapsed parent, returns null.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(ItemsControl parent, ProjectTaskTreeNode node)
    {
        // Forces layout first so containers for newly added items can be generated before the
        // lookup.
        parent.UpdateLayout();

        if (parent.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem direct)
        {
            return direct;
        }

        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem childContainer)
            {
                continue;
            }

            var nested = FindTreeViewItem(childContainer, node);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up from source, source included, for an element of the given type whose Name matches
    /// exactly, with case significant.
    /// </summary>
    private static TElement? FindNamedAncestor<TElement>(DependencyObject? source, string name)
        where TElement : FrameworkElement
    {
        for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is TElement element && string.Equals(element.Name, name, StringComparison.Ordinal))
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Saves only non-project data; project files stay dirty until a project save. Failures are
    /// logged and shown but not rethrown, so the calling action still completes.
    /// </summary>
    private void PersistData()
    {
        try
        {
            ViewModel.SaveNonProjectData();
        }
        catch (Exception ex)
        {
            ErrorLogService.Log(ex, "Failed to save data", null);
            MessageBox.Show(GetOwnerWindow(),
                ex.Message,
                "Failed to save data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A drop target: the parent a drop would assign (null means top level), the indicator's Y in
    /// drop-layer coordinates, and its left indent.
    /// </summary>
    private sealed record TaskDropTarget(ProjectTask? ParentTask, double IndicatorY, double IndicatorIndent);
}
