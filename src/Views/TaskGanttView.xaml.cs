/*
 * Shows the selected project's visible task tree as a Gantt chart and lets the user edit it. A
 * DataContext change subscribes the view to a MainViewModel and to its TaskTreeRoots collection.
 * Project, filter and tree changes then call RebuildChart, which flattens the visible nodes in WBS
 * order, gets date ranges from TaskScheduleCalculator, and fills DateHeaders and Rows with bar
 * offsets, widths, brushes and dependency polylines. Selection flows both ways between GanttList
 * and ViewModel.SelectedTaskNode, and _suppressSelectionSync stops the loop. Dragging a row onto
 * another row gives the task a new parent, and menu handlers add, copy, edit, delete, close and
 * reopen tasks; most of these mark projects dirty, refresh the view model's trees and finish with
 * PersistData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Views
{
    public partial class TaskGanttView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Pixel width of one day column on the day scale; GetBarOffset and GetBarWidth multiply
        /// day counts by it.
        /// </summary>
        private const double DayWidthValue = 24.0;
        /// <summary>
        /// Pixel width of one seven-day column on the week scale, which gives 33.6 / 7 = 4.8 pixels
        /// per day when bars are placed in weeks.
        /// </summary>
        private const double WeekWidthValue = 33.6;
        /// <summary>
        /// Vertical distance between consecutive rows, used only to turn a row-index difference
        /// into a Y offset for dependency lines.
        /// </summary>
        private const double RowHeightValue = 24.0;
        /// <summary>
        /// BarTopValue and BarHeightValue place the bar inside its row; dependency lines run at its
        /// midpoint, 5 + 14 / 2 = 12 pixels below the row top.
        /// </summary>
        private const double BarTopValue = 5.0;
        private const double BarHeightValue = 14.0;
        /// <summary>
        /// Thickness of the drop indicator; ShowDropIndicator subtracts half of it so the line is
        /// centred on the target Y.
        /// </summary>
        private const double GanttDropIndicatorHeight = 3.0;

        /// <summary>
        /// True for the day scale, false for the week scale. It drives PeriodWidth, the padding of
        /// the chart range, header generation and bar geometry, so every change to it must be
        /// followed by RebuildChart.
        /// </summary>
        private bool _isDayScale = true;
        private string _chartSummary = "Select a project to view its task timeline.";
        /// <summary>
        /// Set while the view itself changes Rows or GanttList.SelectedItem, so
        /// GanttList_OnSelectionChanged does not write that change back into
        /// ViewModel.SelectedTaskNode.
        /// </summary>
        private bool _suppressSelectionSync;
        /// <summary>
        /// The view model and tree collection the handlers are attached to right now, kept so the
        /// handlers can be detached when the DataContext or TaskTreeRoots is replaced.
        /// </summary>
        private MainViewModel _subscribedViewModel;
        private ObservableCollection<ProjectTaskTreeNode> _subscribedTaskTreeRoots;
        /// <summary>
        /// Drag state: the press position relative to GanttList and the pressed row's node. Both
        /// are set only when the press lands on a row, and both are cleared after a drag or when
        /// the button is released.
        /// </summary>
        private Point? _ganttDragStartPoint;
        private ProjectTaskTreeNode _ganttDragSourceNode;
        private bool _showWbs;
        private double _chartWidth;

        /// <summary>
        /// One header per day or per week between the chart start and end; the header count times
        /// PeriodWidth gives ChartWidth.
        /// </summary>
        public ObservableCollection<GanttDateHeader> DateHeaders { get; } = new ObservableCollection<GanttDateHeader>();
        /// <summary>
        /// One row per visible task node in WBS order; a row's index is the row index used when
        /// routing dependency lines.
        /// </summary>
        public ObservableCollection<GanttTaskRow> Rows { get; } = new ObservableCollection<GanttTaskRow>();

        public TaskGanttView()
        {
            InitializeComponent();
            // Subscribing here means the first DataContext assignment attaches the view model and
            // builds the chart.
            DataContextChanged += TaskGanttView_OnDataContextChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Width of one column for the current scale; ScaleRadio_OnClick raises its change
        /// notification by hand because it is computed from _isDayScale.
        /// </summary>
        public double PeriodWidth => _isDayScale ? DayWidthValue : WeekWidthValue;

        public bool ShowWbs
        {
            get => _showWbs;
            set
            {
                if (_showWbs == value)
                {
                    return;
                }

                _showWbs = value;
                OnPropertyChanged(nameof(ShowWbs));
            }
        }

        public double ChartWidth
        {
            get => _chartWidth;
            private set
            {
                // Changes under 0.1 pixel are ignored, so repeated rebuilds that produce the same
                // width raise no notification.
                if (Math.Abs(_chartWidth - value) < 0.1)
                {
                    return;
                }

                _chartWidth = value;
                OnPropertyChanged(nameof(ChartWidth));
            }
        }

        /// <summary>
        /// Computed, so RebuildChart raises the HasRows notification itself, once after clearing
        /// and again after filling Rows.
        /// </summary>
        public bool HasRows => Rows.Count > 0;

        public string ChartSummary
        {
            get => _chartSummary;
            private set
            {
                // The ordinal comparison suppresses the notification when RebuildChart sets the
                // same text again.
                if (string.Equals(_chartSummary, value, StringComparison.Ordinal))
                {
                    return;
                }

                _chartSummary = value;
                OnPropertyChanged(nameof(ChartSummary));
            }
        }

        /// <summary>
        /// Direct cast: it gives null when there is no DataContext and throws for any other type.
        /// RebuildChart tests the type before using it, while the event handlers assume a
        /// MainViewModel is attached.
        /// </summary>
        private MainViewModel ViewModel => (MainViewModel)DataContext;

        private void TaskGanttView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach from the previous view model before attaching to the new one, so an old view
            // model can no longer trigger rebuilds of this view.
            if (_subscribedViewModel != null)
            {
                _subscribedViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            }

            if (_subscribedTaskTreeRoots != null)
            {
                _subscribedTaskTreeRoots.CollectionChanged -= TaskTreeRoots_OnCollectionChanged;
            }

            // A DataContext that is not a MainViewModel leaves the view unsubscribed; RebuildChart
            // then shows the placeholder summary.
            _subscribedViewModel = e.NewValue as MainViewModel;

            if (_subscribedViewModel != null)
            {
                _subscribedViewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            }

            AttachTaskTreeRoots();
            RebuildChart();
        }

        private void ViewModel_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A project switch rebuilds everything, and the rebuild reselects
            // ViewModel.SelectedTaskNode at its end.
            if (e.PropertyName == nameof(MainViewModel.SelectedProject))
            {
                RebuildChart();
                return;
            }

            // A selection made elsewhere only moves the list selection; no rebuild is needed.
            if (e.PropertyName == nameof(MainViewModel.SelectedTaskNode))
            {
                SelectRowForNode(ViewModel.SelectedTaskNode);
                return;
            }

            // Filter changes and a replaced TaskTreeRoots can mean a different collection
            // instance, so the collection subscription is renewed before rebuilding.
            if (e.PropertyName is nameof(MainViewModel.HideClosedTasks)
                or nameof(MainViewModel.IncludeInactiveProjects)
                or nameof(MainViewModel.TaskTreeRoots))
            {
                AttachTaskTreeRoots();
                RebuildChart();
            }
        }

        /// <summary>
        /// Any add, remove, move or reset in the root collection rebuilds the whole chart; this
        /// handler only observes the root collection itself.
        /// </summary>
        private void TaskTreeRoots_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RebuildChart();
        }

        private void ScaleRadio_OnClick(object sender, RoutedEventArgs e)
        {
            // Any sender other than DayScaleRadio is treated as the week-scale button.
            var nextIsDayScale = ReferenceEquals(sender, DayScaleRadio);
            if (_isDayScale == nextIsDayScale)
            {
                return;
            }

            _isDayScale = nextIsDayScale;
            // PeriodWidth depends on _isDayScale, so its notification is raised before the chart
            // is rebuilt with the new geometry.
            OnPropertyChanged(nameof(PeriodWidth));
            RebuildChart();
        }

        private void GanttList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes made by RebuildChart or SelectRowForNode, which would
            // otherwise echo back into the view model.
            if (_suppressSelectionSync)
            {
                return;
            }

            // Clearing the list selection, or selecting an item that is not a GanttTaskRow, sets
            // the view model's selection to null.
            ViewModel.SelectedTaskNode = (GanttList.SelectedItem as GanttTaskRow)?.Node;
        }

        private void GanttDropLayer_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on a list item are left to the list's own handlers. Only presses on empty
            // space in the drop layer clear the drag state and the task selection.
            if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            _ganttDragStartPoint = null;
            _ganttDragSourceNode = null;
            ViewModel.SelectedTaskNode = null;
        }

        private void GanttList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reset first, so a press outside any row cannot start a drag with stale state from an
            // earlier press.
            _ganttDragStartPoint = null;
            _ganttDragSourceNode = null;

            var sourceRow = GetGanttRowFromItem(e.OriginalSource as DependencyObject);
            if (sourceRow == null)
            {
                return;
            }

            _ganttDragStartPoint = e.GetPosition(GanttList);
            _ganttDragSourceNode = sourceRow.Node;
        }

        private void GanttList_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Once the button is up a move cannot start a drag, so any pending drag state is
            // dropped.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _ganttDragStartPoint = null;
                _ganttDragSourceNode = null;
                return;
            }

            if (_ganttDragStartPoint is not { } startPoint || _ganttDragSourceNode is not { } sourceNode)
            {
                return;
            }

            var currentPoint = e.GetPosition(GanttList);
            // The drag starts only after the pointer leaves the system minimum drag rectangle on
            // either axis. For example, if both minimums were 4 pixels, a move of 3 right and 2
            // down would still count as a click.
            if (Math.Abs(currentPoint.X - startPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPoint.Y - startPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // The payload is the tree node, keyed by its type. GetDraggedTaskNode reads it back
            // with the same key, so drags carrying other data are refused.
            var dragData = new DataObject(typeof(ProjectTaskTreeNode), sourceNode);
            // DoDragDrop returns only after the drag ends, so the indicator and drag state are
            // cleared after the drop or cancellation has already been handled.
            DragDrop.DoDragDrop(GanttList, dragData, DragDropEffects.Move);
            HideDropIndicator();
            _ganttDragStartPoint = null;
            _ganttDragSourceNode = null;
        }

        private void GanttList_OnDragOver(object sender, DragEventArgs e)
        {
            // The same target resolution runs here and in GanttList_OnDrop, so the indicator shows
            // the parent the drop will actually apply.
            var draggedNode = GetDraggedTaskNode(e);
            var dropTarget = ResolveDropTarget(e);
            if (draggedNode != null && CanMoveTask(draggedNode.Task, dropTarget.ParentTask))
            {
                ShowDropIndicator(dropTarget);
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                HideDropIndicator();
                e.Effects = DragDropEffects.None;
            }

            // Marked handled so no later handler on the route changes the effect set here.
            e.Handled = true;
        }

        private void GanttList_OnDragLeave(object sender, DragEventArgs e)
        {
            var position = e.GetPosition(GanttDropLayer);
            // DragLeave is also raised when the pointer crosses between elements inside the list,
            // so the indicator is hidden only when the position lies outside the drop layer's
            // bounds.
            if (position.X < 0 || position.Y < 0 || position.X > GanttDropLayer.ActualWidth || position.Y > GanttDropLayer.ActualHeight)
            {
                HideDropIndicator();
            }

            e.Handled = true;
        }

        private void GanttList_OnDrop(object sender, DragEventArgs e)
        {
            var draggedNode = GetDraggedTaskNode(e);
            var dropTarget = ResolveDropTarget(e);
            var newParent = dropTarget.ParentTask;
            // The indicator is hidden before any check, so it disappears whether the drop is
            // accepted or refused.
            HideDropIndicator();
            if (draggedNode == null || !CanMoveTask(draggedNode.Task, newParent))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var task = draggedNode.Task;
            // Dropping onto the current parent changes nothing, but it still reports Move so the
            // drag source sees a completed move.
            if (ReferenceEquals(task.ParentTask, newParent))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
                return;
            }

            task.ParentTask = newParent;
            if (newParent != null)
            {
                // Only the new parent is removed from the task's predecessors; any other
                // predecessors are kept.
                task.Predecessors.RemoveAll(predecessor => ReferenceEquals(predecessor, newParent));
            }

            // Reparenting never changes the task's project, so only that project is marked dirty.
            ViewModel.MarkProjectDirty(task.Project);
            // After the trees are refreshed, the moved task's node is found again by task rather
            // than by reusing draggedNode, and that node is selected.
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree();
            var moved = ViewModel.FindTaskNodeByTask(task);
            if (moved != null)
            {
                moved.IsSelected = true;
                ViewModel.SelectedTaskNode = moved;
            }

            // PersistData logs and shows any failure instead of throwing, so the drop handler
            // still completes and sets its effect.
            PersistData();
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void GanttList_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            // Right-clicks outside a row are ignored. On a row, the row is focused and selected
            // before the event is marked handled, so later commands act on the clicked row.
            if (item?.DataContext is not GanttTaskRow row)
            {
                return;
            }

            item.Focus();
            item.IsSelected = true;
            ViewModel.SelectedTaskNode = row.Node;
            e.Handled = true;
        }

        private void GanttList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on empty list space do nothing; EditSelectedTask opens
            // ViewModel.SelectedTask, not the row under the pointer.
            if (GetGanttRowFromItem(e.OriginalSource as DependencyObject) == null)
            {
                return;
            }

            EditSelectedTask();
            e.Handled = true;
        }

        private void AddTask_OnClick(object sender, RoutedEventArgs e)
        {
            // AddTask_OnClick and CreateTopLevelTask_OnClick both create a task with no parent.
            // They take project, budget and WBS defaults from the selected task when there is one.
            AddTask(ProjectTaskType.Standard, null, ViewModel.SelectedTask);
        }

        private void CreateTopLevelTask_OnClick(object sender, RoutedEventArgs e)
        {
            AddTask(ProjectTaskType.Standard, null, ViewModel.SelectedTask);
        }

        private void CreateTopLevelNote_OnClick(object sender, RoutedEventArgs e)
        {
            // Same as a top-level task, but of the Note type.
            AddTask(ProjectTaskType.Note, null, ViewModel.SelectedTask);
        }

        private void CreateSiblingTask_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedTask = ViewModel.SelectedTask;
            if (selectedTask == null)
            {
                return;
            }

            // A sibling shares the selected task's parent, which is null for a top-level task.
            AddTask(ProjectTaskType.Standard, selectedTask.ParentTask, selectedTask);
        }

        private void CreateSubTask_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedTask = ViewModel.SelectedTask;
            if (selectedTask == null)
            {
                return;
            }

            // The selected task is both the new parent and the source of defaults;
            // GetDefaultTaskAssignee receives it as the parent.
            AddTask(ProjectTaskType.Standard, selectedTask, selectedTask);
        }

        private void CreateChildNote_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedTask = ViewModel.SelectedTask;
            if (selectedTask == null)
            {
                return;
            }

            // Like CreateSubTask_OnClick, but the new item is a Note.
            AddTask(ProjectTaskType.Note, selectedTask, selectedTask);
        }

        private void CopyTask_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedTask = ViewModel.SelectedTask;
            if (selectedTask == null)
            {
                return;
            }

            // The copy goes through the same dialog, prefilled from the source task's fields, and
            // is added only if the dialog is confirmed.
            AddTask(BuildTaskCopyDefaults(selectedTask));
        }

        private void AddTask(ProjectTaskType taskType, ProjectTask parentTask, ProjectTask defaultsSourceTask)
        {
            AddTask(BuildTaskDefaults(taskType, parentTask, defaultsSourceTask));
        }

        private void AddTask(ProjectTaskDialogDefaults defaults)
        {
            // With no project there is nowhere to place a task, so no dialog opens.
            if (!ViewModel.Projects.Any())
            {
                return;
            }

            // No existing task is passed, so dialog.Task is the new task read back after
            // confirmation.
            var dialog = new ProjectTaskDialog(
                ViewModel.Projects,
                ViewModel.CurrentUserContact,
                ViewModel.GetTaskPriorityDefinitions(),
                null,
                defaults,
                ViewModel.Parameters)
            {
                Owner = GetOwnerWindow()
            };
            // A cancelled dialog, or one confirmed without a project, leaves all projects
            // unchanged.
            if (dialog.ShowDialog() != true || dialog.Task.Project == null)
            {
                return;
            }

            // The task joins its project's task list only here, after confirmation, and is then
            // logged as Created.
            dialog.Task.Project.Tasks.Add(dialog.Task);
            ProjectAuditLog.RecordTaskEvent(dialog.Task.Project, dialog.Task, ProjectTaskAuditAction.Created);
            ViewModel.MarkProjectDirty(dialog.Task.Project);
            // promptToSaveCurrent is false, so switching to the new task's project never asks
            // whether to save the project selected before.
            SelectProject(dialog.Task.Project, promptToSaveCurrent: false);
            ViewModel.RefreshProjectTree();
            // The task tree refresh is given the new task, and the task's node is then looked up
            // and selected so the tree and the chart both show it.
            ViewModel.RefreshTaskTree(dialog.Task);
            var taskNode = ViewModel.FindTaskNodeByTask(dialog.Task);
            if (taskNode != null)
            {
                taskNode.IsSelected = true;
                ViewModel.SelectedTaskNode = taskNode;
            }

            PersistData();
        }

        private void EditTask_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelectedTask();
        }

        private void RecalculateTaskDates_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedProject = ViewModel.SelectedProject;
            if (selectedProject == null)
            {
                return;
            }

            // Recalculation is run with circular-reference logging and anticipated-date updates
            // turned on, and the chart is rebuilt explicitly afterwards.
            TaskScheduleCalculator.ApplyProjectCalculatedEndDate(selectedProject, logCircularReferences: true, updateTaskAnticipatedDates: true);
            ViewModel.MarkProjectDirty(selectedProject);
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree();
            RebuildChart();
        }

        private void ResetWbs_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedProject = ViewModel.SelectedProject;
            // When Reset returns false, nothing is marked dirty or saved.
            if (selectedProject == null || !GanttNumbering.Reset(selectedProject))
            {
                return;
            }

            ViewModel.MarkProjectDirty(selectedProject);
            ViewModel.RefreshTaskTree();
            PersistData();
        }

        private void CloseTask_OnClick(object sender, RoutedEventArgs e)
        {
            SetSelectedTaskCompletion(isCompleted: true);
        }

        private void ReopenTask_OnClick(object sender, RoutedEventArgs e)
        {
            SetSelectedTaskCompletion(isCompleted: false);
        }

        /// <summary>
        /// Returns true only when the dialog is confirmed and the task still has a project. The
        /// dialog edits the selected task in place, so afterwards task.Project may differ from
        /// previousProject.
        /// </summary>
        private bool EditSelectedTask()
        {
            var task = ViewModel.SelectedTask;
            if (task == null)
            {
                return false;
            }

            // Captured before the dialog runs so that a project move and a change of completion
            // can be detected afterwards.
            var previousProject = task.Project;
            var wasCompleted = task.IsCompleted;
            var dialog = new ProjectTaskDialog(
                ViewModel.Projects,
                ViewModel.CurrentUserContact,
                ViewModel.GetTaskPriorityDefinitions(),
                task,
                parameters: ViewModel.Parameters)
            {
                Owner = GetOwnerWindow()
            };
            if (dialog.ShowDialog() != true || task.Project == null)
            {
                return false;
            }

            // A project change moves the whole subtree, because child tasks stay linked to this
            // task through ParentTask and must follow it.
            if (!ReferenceEquals(previousProject, task.Project))
            {
                var targetProject = task.Project;
                // Materialised before anything is removed, because EnumerateTaskSubtree reads
                // previousProject.Tasks lazily and removing items during enumeration would change
                // the collection under it.
                var subtree = EnumerateTaskSubtree(task, previousProject).ToList();
                foreach (var subtreeTask in subtree)
                {
                    previousProject.Tasks.Remove(subtreeTask);
                }

                foreach (var subtreeTask in subtree)
                {
                    // Each moved task drops budget items and categories that the target project
                    // lacks, and drops every predecessor whose Project is not the target at that
                    // moment.
                    subtreeTask.Project = targetProject;
                    ClearInvalidBudgetReferences(subtreeTask, targetProject);
                    subtreeTask.Predecessors.RemoveAll(predecessor => predecessor.Project != targetProject);
                    // The Contains check keeps duplicates out of the target project's task list.
                    if (!targetProject.Tasks.Contains(subtreeTask))
                    {
                        targetProject.Tasks.Add(subtreeTask);
                    }
                }
            }

            var currentProject = task.Project;
            if (currentProject != null)
            {
                ProjectAuditLog.RecordTaskEvent(currentProject, task, ProjectTaskAuditAction.Edited);
                // Every confirmed edit logs Edited; a Standard task whose completion flipped also
                // logs Closed or Reopened.
                if (task.TaskType == ProjectTaskType.Standard && task.IsCompleted != wasCompleted)
                {
                    ProjectAuditLog.RecordTaskEvent(
                        currentProject,
                        task,
                        task.IsCompleted ? ProjectTaskAuditAction.Closed : ProjectTaskAuditAction.Reopened);
                }
            }

            // Both projects are marked dirty; when the project did not change they are the same
            // project, and the second call repeats the first.
            ViewModel.MarkProjectDirty(previousProject);
            ViewModel.MarkProjectDirty(task.Project);
            SelectProject(task.Project, promptToSaveCurrent: false);
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree();
            var movedTaskNode = ViewModel.FindTaskNodeByTask(task);
            if (movedTaskNode != null)
            {
                ViewModel.SelectedTaskNode = movedTaskNode;
            }

            PersistData();
            return true;
        }

        private void DeleteTask_OnClick(object sender, RoutedEventArgs e)
        {
            var selectedNode = ViewModel.SelectedTaskNode;
            // Only leaf tasks can be deleted; a task with children returns without any prompt.
            if (selectedNode == null || ViewModel.TaskHasChildren(selectedNode.Task))
            {
                return;
            }

            var project = selectedNode.Task.Project;
            if (project == null)
            {
                return;
            }

            var predecessorReferences = ProjectTaskDependencyService.FindReferencingTasks(
                ViewModel.Projects,
                selectedNode.Task);
            // The wording depends on how many tasks reference this one: 0 gives a plain question,
            // 1 the singular note, and for example 3 the plural note naming 3 tasks.
            var confirmMessage = predecessorReferences.Count switch
            {
                0 => $"Delete task '{selectedNode.Task.Name}'?",
                1 => $"Delete task '{selectedNode.Task.Name}'?\n\n1 other task lists it as a predecessor. That reference will be removed.",
                _ => $"Delete task '{selectedNode.Task.Name}'?\n\n{predecessorReferences.Count} other tasks list it as a predecessor. Those references will be removed."
            };

            if (!ConfirmDelete(confirmMessage))
            {
                return;
            }

            // Every project whose tasks lost a predecessor reference, plus the task's own project,
            // is collected once, so each is marked dirty a single time.
            var changedProjects = ProjectTaskDependencyService
                .RemovePredecessorReferences(ViewModel.Projects, selectedNode.Task)
                .Append(project)
                .Distinct()
                .ToList();

            // The audit entry and the deletion notification are made while the task is still in
            // its project, before the removal below.
            ProjectAuditLog.RecordTaskEvent(project, selectedNode.Task, ProjectTaskAuditAction.Deleted);
            TaskAllocationEmailService.QueueNotification(
                ViewModel.Parameters,
                selectedNode.Task,
                TaskEmailNotificationKind.Deleted);
            project.Tasks.Remove(selectedNode.Task);
            foreach (var changedProject in changedProjects)
            {
                ViewModel.MarkProjectDirty(changedProject);
            }

            // The deleted task's selection is cleared before the trees are refreshed.
            ViewModel.SelectedTaskNode = null;
            ViewModel.RefreshProjectTree();
            ViewModel.RefreshTaskTree();
            PersistData();
        }

        private void SetSelectedTaskCompletion(bool isCompleted)
        {
            var selectedTask = ViewModel.SelectedTask;
            // Only Standard tasks can be closed or reopened, and a request that matches the
            // current state does nothing.
            if (selectedTask == null ||
                selectedTask.TaskType != ProjectTaskType.Standard ||
                selectedTask.IsCompleted == isCompleted)
            {
                return;
            }

            var cascadeToDescendants = false;
            if (isCompleted && selectedTask.Project != null)
            {
                // EnumerateTaskSubtree yields the task itself first, so Skip(1) leaves only
                // descendants. For example, a task with two children, one already complete, has 1
                // open descendant.
                var openDescendantCount = EnumerateTaskSubtree(selectedTask, selectedTask.Project)
                    .Skip(1)
                    .Count(descendant => !descendant.IsCompleted);
                if (openDescendantCount > 0)
                {
                    // Yes completes the open descendants as well, No completes only this task, and
                    // Cancel stops. Reopening never asks.
                    var shouldClose = MessageBox.Show(
                        GetOwnerWindow(),
                        openDescendantCount == 1
                            ? "This task has 1 open subtask. Complete it as well?"
                            : $"This task has {openDescendantCount} open subtasks. Complete them as well?",
                        "Complete Task",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);
                    if (shouldClose == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    cascadeToDescendants = shouldClose == MessageBoxResult.Yes;
                }
            }

            ViewModel.SetTaskCompletion(
                selectedTask,
                isCompleted,
                cascadeToDescendants);
            // After the view model applies the change, the task's node is found again and
            // reselected.
            var taskNode = ViewModel.FindTaskNodeByTask(selectedTask);
            if (taskNode != null)
            {
                taskNode.IsSelected = true;
                ViewModel.SelectedTaskNode = taskNode;
            }

            PersistData();
        }

        private void RebuildChart()
        {
            DateHeaders.Clear();
            // Removing the selected row must not clear the view model's selection.
            _suppressSelectionSync = true;
            Rows.Clear();
            _suppressSelectionSync = false;
            // HasRows is raised right after clearing, so listeners see an empty chart even when
            // one of the guards below returns early.
            OnPropertyChanged(nameof(HasRows));

            // Without a view model the chart stays empty and shows the placeholder text.
            if (DataContext is not MainViewModel)
            {
                ChartWidth = 0;
                ChartSummary = "Select a project to view its task timeline.";
                return;
            }

            var selectedProject = ViewModel.SelectedProject;
            // Visible nodes are flattened depth-first and then sorted by WBS using
            // GanttNumbering.Compare, so row order follows WBS rather than position in the tree.
            var visibleTasks = EnumerateVisibleTaskNodes(ViewModel.TaskTreeRoots)
                .OrderBy(node => node.Task.Wbs, Comparer<string>.Create(GanttNumbering.Compare))
                .ToList();

            // An empty tree is checked before a missing project, so the text can tell "no project"
            // apart from "a project with nothing visible".
            if (visibleTasks.Count == 0)
            {
                ChartWidth = 0;
                ChartSummary = selectedProject == null
                    ? "Select a project to view its task timeline."
                    : "No visible tasks are available for the current project.";
                return;
            }

            if (selectedProject == null)
            {
                ChartWidth = 0;
                ChartSummary = "Select a project to view its task timeline.";
                return;
            }

            // The calculator's result maps scheduled tasks to their date ranges. The project end
            // date is recalculated on every rebuild.
            var scheduleByTask = TaskScheduleCalculator.ApplyAnticipatedDates(selectedProject.Tasks);
            TaskScheduleCalculator.ApplyProjectCalculatedEndDate(selectedProject);
            // Only ranges of visible tasks set the chart span, so hidden tasks never widen it.
            var scheduledRanges = visibleTasks
                .Select(node => scheduleByTask.TryGetValue(node.Task, out var range) ? range : (TaskScheduleRange?)null)
                .OfType<TaskScheduleRange>()
                .ToList();
            // Row index for each visible task, used to turn predecessor links into vertical
            // offsets.
            var rowIndexByTask = visibleTasks
                .Select((node, index) => new { node.Task, Index = index })
                .ToDictionary(entry => entry.Task, entry => entry.Index);
            // Colours come from the parameters, with fixed fallback strings when a parameter
            // normalises to empty.
            var standardBarBrush = CreateBrush(ViewModel.Parameters.ProgrammeOnScheduleColor, "#148070");
            var completedBarBrush = CreateBrush(ViewModel.Parameters.CompletedTaskColor, "#D3D3D3");
            var dependencyLineBrush = CreateBrush(ViewModel.Parameters.ProgrammeOverScheduleColor, "#DC2626");

            var (chartStart, chartEnd) = ResolveChartRange(scheduledRanges);
            BuildDateHeaders(chartStart, chartEnd);
            // For example, on the day scale tasks spanning the 3rd to the 10th give a chart from
            // the 2nd to the 11th, 10 headers and a width of 10 × 24 = 240.
            ChartWidth = DateHeaders.Count * PeriodWidth;

            foreach (var node in visibleTasks)
            {
                // A task with no schedule entry keeps an offset and width of zero and gets no
                // dependency lines.
                TaskScheduleRange? scheduleRange = scheduleByTask.TryGetValue(node.Task, out var range) ? range : null;
                var barOffset = 0.0;
                var barWidth = 0.0;

                if (scheduleRange.HasValue)
                {
                    var currentRange = scheduleRange.Value;
                    barOffset = GetBarOffset(currentRange, chartStart);
                    barWidth = GetBarWidth(currentRange);
                }

                Rows.Add(new GanttTaskRow
                {
                    Node = node,
                    Title = node.Title,
                    Priority = string.IsNullOrWhiteSpace(node.Priority) ? "-" : node.Priority,
                    Summary = BuildSummary(node),
                    ScheduleLabel = BuildScheduleLabel(scheduleRange),
                    AssignedTo = string.IsNullOrWhiteSpace(node.AssignedTo) ? "-" : node.AssignedTo,
                    Predecessors = string.IsNullOrWhiteSpace(node.Predecessors) ? "Predecessors: none" : $"Predecessors: {node.Predecessors}",
                    IndentMargin = node.NodeIndentMargin,
                    BarOffset = barOffset,
                    BarWidth = barWidth,
                    BarBrush = GetBarBrush(node, standardBarBrush, completedBarBrush),
                    BarBorderBrush = GetBarBorderBrush(node, standardBarBrush, completedBarBrush),
                    DependencyLines = scheduleRange.HasValue
                        ? BuildDependencyLines(node.Task, scheduleRange.Value, rowIndexByTask, scheduleByTask, chartStart, dependencyLineBrush)
                        : Array.Empty<GanttDependencyLine>(),
                    HasSchedule = scheduleRange.HasValue,
                    IsCompleted = node.Task.IsCompleted
                });
            }

            OnPropertyChanged(nameof(HasRows));
            // If no visible task has a range, the chart uses the window around today and the
            // summary says that only unscheduled items exist.
            ChartSummary = scheduledRanges.Count > 0
                ? $"{selectedProject.Name} timeline from {chartStart.ToString("dd MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)} to {chartEnd.ToString("dd MMM yyyy", System.Globalization.CultureInfo.CurrentCulture)}."
                : $"{selectedProject.Name} has unscheduled tasks and notes only.";
            // The rebuild replaced every row, so the view model's selected node is reselected
            // among the new rows.
            SelectRowForNode(ViewModel.SelectedTaskNode);
        }

        /// <summary>
        /// Selects and scrolls to the row for a node without feeding the change back to the view
        /// model. A node that has no row, such as one filtered out, clears the list selection.
        /// </summary>
        private void SelectRowForNode(ProjectTaskTreeNode node)
        {
            if (node == null)
            {
                // This path does not set _suppressSelectionSync, so the change handler writes null
                // to SelectedTaskNode, matching the null it was given.
                GanttList.SelectedItem = null;
                return;
            }

            var row = Rows.FirstOrDefault(existing => ReferenceEquals(existing.Node, node));
            _suppressSelectionSync = true;
            try
            {
                GanttList.SelectedItem = row;
                if (row != null)
                {
                    GanttList.ScrollIntoView(row);
                }
            }
            finally
            {
                _suppressSelectionSync = false;
            }
        }

        /// <summary>
        /// Depth-first pre-order: each node comes before its visible children, which come before
        /// its next sibling. Only VisibleChildren is followed.
        /// </summary>
        private static IEnumerable<ProjectTaskTreeNode> EnumerateVisibleTaskNodes(IEnumerable<ProjectTaskTreeNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;

                foreach (var child in EnumerateVisibleTaskNodes(node.VisibleChildren))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Picks the label from the StartDerived and EndDerived flags: neither set, start only, end
        /// only (where just the start date is shown), or both.
        /// </summary>
        private static string BuildScheduleLabel(TaskScheduleRange? range)
        {
            if (!range.HasValue)
            {
                return "Unscheduled";
            }

            var scheduleRange = range.Value;
            if (!scheduleRange.StartDerived && !scheduleRange.EndDerived)
            {
                return $"{scheduleRange.Start:dd MMM yyyy} to {scheduleRange.End:dd MMM yyyy}";
            }

            if (scheduleRange.StartDerived && !scheduleRange.EndDerived)
            {
                return $"Calculated start {scheduleRange.Start:dd MMM yyyy}, ends {scheduleRange.End:dd MMM yyyy}";
            }

            if (!scheduleRange.StartDerived)
            {
                return $"Starts {scheduleRange.Start:dd MMM yyyy}";
            }

            return $"Calculated {scheduleRange.Start:dd MMM yyyy} to {scheduleRange.End:dd MMM yyyy}";
        }

        private (DateOnly ChartStart, DateOnly ChartEnd) ResolveChartRange(IEnumerable<TaskScheduleRange> ranges)
        {
            // With no ranges, the chart covers a window around today: seven days on the day scale,
            // or on the week scale the whole weeks containing today minus seven and today plus
            // seven.
            var rangeList = ranges.ToList();
            if (rangeList.Count == 0)
            {
                var today = DateOnly.FromDateTime(DateTime.Today);
                return _isDayScale
                    ? (today.AddDays(-3), today.AddDays(3))
                    : (AlignToWeekStart(today.AddDays(-7)), AlignToWeekEnd(today.AddDays(7)));
            }

            var start = rangeList.Min(range => range.Start);
            var end = rangeList.Max(range => range.End);

            // Otherwise the earliest start and latest end are padded by one day each, or on the
            // week scale aligned outward to whole weeks and then padded by one more week on each
            // side.
            return _isDayScale
                ? (start.AddDays(-1), end.AddDays(1))
                : (AlignToWeekStart(start).AddDays(-7), AlignToWeekEnd(end).AddDays(7));
        }

        private void BuildDateHeaders(DateOnly chartStart, DateOnly chartEnd)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);

            if (_isDayScale)
            {
                // Day scale: one header per day, including both ends.
                for (var currentDate = chartStart; currentDate <= chartEnd; currentDate = currentDate.AddDays(1))
                {
                    DateHeaders.Add(new GanttDateHeader
                    {
                        Date = currentDate,
                        HeaderLabel = currentDate.ToString("dd MMM", System.Globalization.CultureInfo.CurrentCulture),
                        SubLabel = currentDate.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture),
                        IsMonthStart = currentDate.Day == 1,
                        IsToday = currentDate == today
                    });
                }

                return;
            }

            // Week scale: chartStart is already a week start, so stepping by seven keeps each
            // header on a week boundary. A range inside one week gives three headers and a width
            // of 3 × 33.6 = 100.8.
            for (var currentDate = chartStart; currentDate <= chartEnd; currentDate = currentDate.AddDays(7))
            {
                var periodEnd = currentDate.AddDays(6);
                // A week header is flagged as a month start when any of its seven days is the 1st,
                // and as today when today falls within it.
                DateHeaders.Add(new GanttDateHeader
                {
                    Date = currentDate,
                    HeaderLabel = currentDate.ToString("dd MMM", System.Globalization.CultureInfo.CurrentCulture),
                    SubLabel = $"Wk {GetWeekNumber(currentDate).ToString(System.Globalization.CultureInfo.CurrentCulture)}",
                    IsMonthStart = PeriodContainsMonthStart(currentDate, periodEnd),
                    IsToday = today >= currentDate && today <= periodEnd
                });
            }
        }

        private double GetBarOffset(TaskScheduleRange range, DateOnly chartStart)
        {
            // The offset counts whole days from the chart start, plus a 2-pixel inset that pairs
            // with the 4 pixels GetBarWidth trims. For example, a start 5 days in gives 5 × 24 + 2
            // = 122 on the day scale and 5 / 7 × 33.6 + 2 = 26 on the week scale.
            var dayOffset = range.Start.DayNumber - chartStart.DayNumber;
            return _isDayScale
                ? (dayOffset * DayWidthValue) + 2
                : ((dayOffset / 7.0) * WeekWidthValue) + 2;
        }

        private double GetBarWidth(TaskScheduleRange range)
        {
            // The duration counts both ends, so a same-day task lasts 1 day. The minimums keep
            // short bars visible: 1 day on the week scale is 4.8 − 4 = 0.8, raised to 10, while 3
            // days on the day scale is 3 × 24 − 4 = 68.
            var durationDays = range.End.DayNumber - range.Start.DayNumber + 1;
            return _isDayScale
                ? Math.Max(20, (durationDays * DayWidthValue) - 4)
                : Math.Max(10, ((durationDays / 7.0) * WeekWidthValue) - 4);
        }

        /// <summary>
        /// Builds one polyline for each distinct predecessor that has both a row and a schedule,
        /// with coordinates relative to the current row.
        /// </summary>
        private IReadOnlyList<GanttDependencyLine> BuildDependencyLines(
            ProjectTask task,
            TaskScheduleRange currentRange,
            IReadOnlyDictionary<ProjectTask, int> rowIndexByTask,
            IReadOnlyDictionary<ProjectTask, TaskScheduleRange> scheduleByTask,
            DateOnly chartStart,
            Brush dependencyLineBrush)
        {
            // A task without a row gets no lines; in RebuildChart every task passed here has a
            // row.
            if (!rowIndexByTask.TryGetValue(task, out var currentRowIndex))
            {
                return Array.Empty<GanttDependencyLine>();
            }

            var currentStart = GetBarOffset(currentRange, chartStart);
            var routeY = BarTopValue + (BarHeightValue / 2.0);
            var lines = new List<GanttDependencyLine>();

            // Distinct drops repeated predecessor entries so each link is drawn once; hidden or
            // unscheduled predecessors are skipped.
            foreach (var predecessor in task.Predecessors.Distinct())
            {
                if (!rowIndexByTask.TryGetValue(predecessor, out var predecessorRowIndex) ||
                    !scheduleByTask.TryGetValue(predecessor, out var predecessorRange))
                {
                    continue;
                }

                var predecessorEdge = GetBarOffset(predecessorRange, chartStart) + GetBarWidth(predecessorRange);
                // Y is measured from this row's top: a predecessor three rows above sits at (−3) ×
                // 24 + 12 = −60, and one row below at 36.
                var predecessorY = (predecessorRowIndex - currentRowIndex) * RowHeightValue + routeY;
                // The vertical leg sits 6 pixels left of this bar, or 6 pixels right of the
                // predecessor's end if that lies further right. In that case the last segment runs
                // back leftwards into this bar's start.
                var sourceRouteOffset = Math.Max(predecessorEdge + 6, currentStart - 6);
                var points = new PointCollection
                {
                    new Point(predecessorEdge, predecessorY),
                    new Point(sourceRouteOffset, predecessorY),
                    new Point(sourceRouteOffset, routeY),
                    new Point(currentStart, routeY)
                };

                lines.Add(new GanttDependencyLine
                {
                    Points = points,
                    StrokeBrush = dependencyLineBrush
                });
            }

            return lines;
        }

        /// <summary>
        /// Steps back to the culture's first day of the week. With Monday first, a Thursday gives
        /// (7 + 4 − 1) % 7 = 3 days back and a Sunday gives (7 + 0 − 1) % 7 = 6. Adding 7 keeps the
        /// value non-negative before the modulo.
        /// </summary>
        private static DateOnly AlignToWeekStart(DateOnly date)
        {
            var firstDayOfWeek = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            var deltaDays = ((7 + date.DayOfWeek - firstDayOfWeek) % 7);
            return date.AddDays(-deltaDays);
        }

        /// <summary>
        /// The last day of the same week, six days after its start.
        /// </summary>
        private static DateOnly AlignToWeekEnd(DateOnly date)
        {
            return AlignToWeekStart(date).AddDays(6);
        }

        /// <summary>
        /// Checks each day of the inclusive span for the 1st of a month; an end before the start
        /// returns false.
        /// </summary>
        private static bool PeriodContainsMonthStart(DateOnly start, DateOnly end)
        {
            for (var current = start; current <= end; current = current.AddDays(1))
            {
                if (current.Day == 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The week number follows the current culture's week rule and first day, so the same date
        /// can get a different number under another culture.
        /// </summary>
        private static int GetWeekNumber(DateOnly date)
        {
            var dateTime = date.ToDateTime(TimeOnly.MinValue);
            return System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                dateTime,
                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule,
                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
        }

        /// <summary>
        /// Status always comes first; Moscow and duration are added only when present. For example,
        /// an empty Moscow with duration "5" and type "days" gives "status / 5 days", and Trim
        /// removes the trailing space when the type is empty.
        /// </summary>
        private static string BuildSummary(ProjectTaskTreeNode node)
        {
            var parts = new List<string> { node.Status };

            if (!string.IsNullOrWhiteSpace(node.Moscow))
            {
                parts.Add(node.Moscow);
            }

            if (!string.IsNullOrWhiteSpace(node.Duration))
            {
                parts.Add($"{node.Duration} {node.DurationType}".Trim());
            }

            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Notes always use a fixed colour. Otherwise the task's own bar colour wins when it
        /// normalises to a non-empty value, and failing that completion picks the completed or the
        /// standard brush.
        /// </summary>
        private static Brush GetBarBrush(ProjectTaskTreeNode node, Brush standardBarBrush, Brush completedBarBrush)
        {
            return node.Task.TaskType == ProjectTaskType.Note
                ? new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8))
                : !string.IsNullOrWhiteSpace(TaskPriorityColor.Normalize(node.Task.GanttBarColor))
                    ? CreateBrush(node.Task.GanttBarColor, standardBarBrush)
                    : node.Task.IsCompleted
                        ? completedBarBrush
                        : standardBarBrush;
        }

        /// <summary>
        /// Same choice as GetBarBrush, but with a separate fixed colour for note borders.
        /// </summary>
        private static Brush GetBarBorderBrush(ProjectTaskTreeNode node, Brush standardBarBrush, Brush completedBarBrush)
        {
            return node.Task.TaskType == ProjectTaskType.Note
                ? new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
                : !string.IsNullOrWhiteSpace(TaskPriorityColor.Normalize(node.Task.GanttBarColor))
                    ? CreateBrush(node.Task.GanttBarColor, standardBarBrush)
                    : node.Task.IsCompleted
                        ? completedBarBrush
                        : standardBarBrush;
        }

        /// <summary>
        /// Used for parameter colours: an empty value after normalising falls back to the fallback
        /// string, and a value the converter rejects gives a fixed built-in colour.
        /// </summary>
        private static Brush CreateBrush(string color, string fallbackColor)
        {
            var normalized = TaskPriorityColor.Normalize(color);
            var brushColor = normalized
                .Length > 0
                ? normalized
                : TaskPriorityColor.Normalize(fallbackColor);

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(brushColor));
            }
            catch (FormatException)
            {
                return new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8));
            }
        }

        /// <summary>
        /// Used for per-task colours: an empty or unparseable value returns the given fallback
        /// brush.
        /// </summary>
        private static Brush CreateBrush(string color, Brush fallbackBrush)
        {
            var normalized = TaskPriorityColor.Normalize(color);
            if (normalized.Length == 0)
            {
                return fallbackBrush;
            }

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(normalized));
            }
            catch (FormatException)
            {
                return fallbackBrush;
            }
        }

        /// <summary>
        /// Defaults for a new task. The project comes from the source task or else the selected
        /// project, the budget category from the source or its budget item, and the WBS from the
        /// source or "0". The start is today, and lead time, unit and assignee come from the view
        /// model. Name, predecessors and finish date are left empty.
        /// </summary>
        private ProjectTaskDialogDefaults BuildTaskDefaults(ProjectTaskType taskType, ProjectTask parentTask, ProjectTask defaultsSourceTask)
        {
            var sourceBudgetItem = defaultsSourceTask?.BudgetItem;
            var sourceBudgetCategory = defaultsSourceTask?.BudgetCategory ?? sourceBudgetItem?.Category;
            return new ProjectTaskDialogDefaults(
                Project: defaultsSourceTask?.Project ?? ViewModel.SelectedProject,
                ParentTask: parentTask,
                Predecessors: null,
                TaskType: taskType,
                Name: null,
                Description: null,
                NoteContent: null,
                BudgetCategory: sourceBudgetCategory,
                BudgetItem: sourceBudgetItem,
                Wbs: defaultsSourceTask?.Wbs ?? "0",
                Priority: 0,
                Moscow: MoscowPriority.Should,
                StartDate: DateOnly.FromDateTime(DateTime.Today),
                FinishDate: null,
                Duration: ViewModel.GetDefaultTaskLeadTime(),
                DurationUnit: ViewModel.GetDefaultTaskLeadTimeUnit(),
                AssignedTo: ViewModel.GetDefaultTaskAssignee(parentTask),
                IsCompleted: false,
                AssignSubtasksToParentAssignee: ViewModel.Parameters.AssignSubtasksToParentAssignee);
        }

        /// <summary>
        /// Copy defaults take each field from the source task, prefix the name, and copy the
        /// predecessor list into a new list so the dialog works on its own list. Assigning subtasks
        /// to the parent's assignee is turned off.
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
                AssignSubtasksToParentAssignee: false);
        }

        private Window GetOwnerWindow()
        {
            return Window.GetWindow(this);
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
        /// Returns whether the caller may go on. It returns true when nothing needs saving, when
        /// the save succeeds, or when the user answers No, which also clears the dirty flag. It
        /// returns false on Cancel or a failed save. With prompting turned off in the parameters,
        /// it saves without asking.
        /// </summary>
        private bool PromptToSaveProjectChanges(Project project, string action)
        {
            if (project == null || !ViewModel.IsProjectDirty(project))
            {
                return true;
            }

            if (!ViewModel.Parameters.PromptBeforeSavingProjects)
            {
                return SaveProject(project, showSuccessMessage: false, saveAs: false);
            }

            var result = MessageBox.Show(
                GetOwnerWindow(),
                $"Save changes to project '{project.Name}' {action}?",
                "Unsaved Project Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (result == MessageBoxResult.No)
            {
                ViewModel.ClearProjectDirty(project);
                return true;
            }

            return SaveProject(project, showSuccessMessage: false, saveAs: false);
        }

        /// <summary>
        /// Runs the save through SavingProjectDialog; any exception is logged, shown to the user
        /// and turned into false. The success message appears only when requested and when save
        /// prompts are enabled.
        /// </summary>
        private bool SaveProject(Project project, bool showSuccessMessage, bool saveAs, string saveAsFolder = null)
        {
            try
            {
                SavingProjectDialog.Run(GetOwnerWindow(), () =>
                {
                    if (saveAs)
                    {
                        ViewModel.SaveProjectAs(saveAsFolder, project);
                    }
                    else
                    {
                        ViewModel.SaveProject(project);
                    }
                });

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
            catch (Exception ex)
            {
                ErrorLogService.Log(
                    ex,
                    saveAs ? "Failed to save project as" : "Failed to save project");
                MessageBox.Show(
                    GetOwnerWindow(),
                    ex.Message,
                    saveAs ? "Failed to save project as" : "Failed to save project",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// A null project is ignored. With promptToSaveCurrent set, a cancelled or failed save of
        /// the current project leaves that project selected.
        /// </summary>
        private void SelectProject(Project project, bool promptToSaveCurrent = true)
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
        /// Yields the root, then each child's subtree depth-first. Children are found by ParentTask
        /// among project.Tasks, and each level's child list is copied before recursing.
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

        /// <summary>
        /// A budget item that the target project lacks is cleared first. A category the target
        /// lacks is then replaced by the remaining item's category, which is null when the item was
        /// just cleared.
        /// </summary>
        private static void ClearInvalidBudgetReferences(ProjectTask task, Project targetProject)
        {
            if (task.BudgetItem != null && !targetProject.BudgetItems.Contains(task.BudgetItem))
            {
                task.BudgetItem = null;
            }

            if (task.BudgetCategory != null && !targetProject.BudgetCategories.Contains(task.BudgetCategory))
            {
                task.BudgetCategory = task.BudgetItem?.Category;
            }
        }

        /// <summary>
        /// Returns null for drags that carry no tree node, which makes the drag-over and drop
        /// handlers refuse them.
        /// </summary>
        private static ProjectTaskTreeNode GetDraggedTaskNode(DragEventArgs e)
        {
            return e.Data.GetDataPresent(typeof(ProjectTaskTreeNode))
                ? e.Data.GetData(typeof(ProjectTaskTreeNode)) as ProjectTaskTreeNode
                : null;
        }

        /// <summary>
        /// Maps the pointer to a new parent and an indicator position. Outside any row the target
        /// is the top level with no indent. On a row, the top or bottom quarter makes the task a
        /// sibling, with the indicator on that edge, and the middle half makes it a child, indented
        /// one level deeper. For example, a 24-pixel row has a 6-pixel quarter: Y ≤ 6 is above, Y ≥
        /// 18 is below, and anything between is inside.
        /// </summary>
        private GanttDropTarget ResolveDropTarget(DragEventArgs e)
        {
            var targetRow = GetGanttRowFromItem(e.OriginalSource as DependencyObject);
            if (targetRow == null)
            {
                return new GanttDropTarget(null, ClampDropIndicatorY(e.GetPosition(GanttDropLayer).Y), 0);
            }

            var listItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            // Without a measurable list item, the row under the pointer becomes the parent.
            if (listItem == null || listItem.ActualHeight <= 0)
            {
                return new GanttDropTarget(
                    targetRow.Node.Task,
                    ClampDropIndicatorY(e.GetPosition(GanttDropLayer).Y),
                    GetDropIndent(targetRow.Node.Depth + 1));
            }

            var position = e.GetPosition(listItem);
            // The item's top is converted into drop-layer coordinates, where the indicator is
            // drawn.
            var itemTop = listItem.TranslatePoint(new Point(0, 0), GanttDropLayer).Y;
            var edgeThreshold = listItem.ActualHeight * 0.25;
            if (position.Y <= edgeThreshold)
            {
                return new GanttDropTarget(
                    targetRow.Node.Task.ParentTask,
                    ClampDropIndicatorY(itemTop),
                    GetDropIndent(targetRow.Node.Depth));
            }

            if (position.Y >= listItem.ActualHeight - edgeThreshold)
            {
                return new GanttDropTarget(
                    targetRow.Node.Task.ParentTask,
                    ClampDropIndicatorY(itemTop + listItem.ActualHeight),
                    GetDropIndent(targetRow.Node.Depth));
            }

            return new GanttDropTarget(
                targetRow.Node.Task,
                ClampDropIndicatorY(itemTop + listItem.ActualHeight),
                GetDropIndent(targetRow.Node.Depth + 1));
        }

        /// <summary>
        /// Places the indicator through its margin, centring it on IndicatorY and never letting the
        /// top margin go negative.
        /// </summary>
        private void ShowDropIndicator(GanttDropTarget target)
        {
            GanttDropIndicator.Margin = new Thickness(
                target.IndicatorIndent,
                Math.Max(0, target.IndicatorY - (GanttDropIndicatorHeight / 2.0)),
                0,
                0);
            GanttDropIndicator.Visibility = Visibility.Visible;
        }

        private void HideDropIndicator()
        {
            GanttDropIndicator.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Before layout the height is 0, so only the lower bound can be applied.
        /// </summary>
        private double ClampDropIndicatorY(double y)
        {
            if (GanttDropLayer.ActualHeight <= 0)
            {
                return Math.Max(0, y);
            }

            return Math.Clamp(y, 0, GanttDropLayer.ActualHeight);
        }

        /// <summary>
        /// 16 pixels per level: depth 2 gives 32, and negative depths give 0.
        /// </summary>
        private static double GetDropIndent(int depth)
        {
            return Math.Max(0, depth) * 16.0;
        }

        /// <summary>
        /// Moving to the top level is always allowed. Otherwise the new parent must be a different
        /// task in the same project and must not be a descendant of the moved task, which would
        /// create a cycle. The ancestor walk starts at the new parent's own parent because the
        /// parent itself was compared above.
        /// </summary>
        private static bool CanMoveTask(ProjectTask movedTask, ProjectTask newParent)
        {
            if (newParent == null)
            {
                return true;
            }

            if (ReferenceEquals(movedTask, newParent) || !ReferenceEquals(movedTask.Project, newParent.Project))
            {
                return false;
            }

            for (var current = newParent.ParentTask; current != null; current = current.ParentTask)
            {
                if (ReferenceEquals(current, movedTask))
                {
                    return false;
                }
            }

            return true;
        }

        private static GanttTaskRow GetGanttRowFromItem(DependencyObject source)
        {
            var item = FindAncestor<ListBoxItem>(source);
            return item?.DataContext as GanttTaskRow;
        }

        /// <summary>
        /// Errors are logged and shown rather than thrown, so callers carry on after a failed save.
        /// </summary>
        private void PersistData()
        {
            try
            {
                ViewModel.SaveNonProjectData();
            }
            catch (Exception ex)
            {
                ErrorLogService.Log(ex, "Failed to save data");
                MessageBox.Show(GetOwnerWindow(), ex.Message, "Failed to save data", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Moves the collection subscription to whatever TaskTreeRoots the subscribed view model
        /// holds now, or to nothing when there is no view model.
        /// </summary>
        private void AttachTaskTreeRoots()
        {
            if (_subscribedTaskTreeRoots != null)
            {
                _subscribedTaskTreeRoots.CollectionChanged -= TaskTreeRoots_OnCollectionChanged;
            }

            _subscribedTaskTreeRoots = _subscribedViewModel?.TaskTreeRoots;
            if (_subscribedTaskTreeRoots != null)
            {
                _subscribedTaskTreeRoots.CollectionChanged += TaskTreeRoots_OnCollectionChanged;
            }
        }

        /// <summary>
        /// A null ParentTask means the drop makes the task top level. IndicatorY and
        /// IndicatorIndent only place the indicator and do not affect where the task lands.
        /// </summary>
        private sealed record GanttDropTarget(ProjectTask ParentTask, double IndicatorY, double IndicatorIndent);
    }
}
