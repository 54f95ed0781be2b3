/*
 * Shows a project's task audit entries, newest first, in a read-only grid with a Close button. The
 * constructor does all the work: it applies the shared DialogLayout chrome and size, copies and
 * sorts the entries, binds six text columns to entry properties, and hands the grid and button to
 * DialogLayout for layout. Entries added to the project after the dialog opens do not appear,
 * because the grid reads the copied list.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProjectManager.Models;

namespace ProjectManager.Dialogs;

public sealed class ProjectAuditLogDialog : Window
{
    public ProjectAuditLogDialog(Project project)
    {
        Title = $"Task Audit Log - {project.Name}";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 1380, 560);

        // ToList takes a snapshot; OrderByDescending is stable, so entries with equal timestamps
        // keep their stored order.
        var rows = project.AuditEntries.OrderByDescending(entry => entry.Timestamp).ToList();
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserReorderColumns = false,
            IsReadOnly = true,
            MinHeight = 320
        };
        // HH is the 24-hour clock, so an afternoon entry at two o'clock shows 14:00.
        grid.Columns.Add(new DataGridTextColumn { Header = "When", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.Timestamp)) { StringFormat = "dd MMM yyyy HH:mm" }, Width = new DataGridLength(180) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Action", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.Action)), Width = new DataGridLength(160) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Project", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.ProjectName)), Width = new DataGridLength(170) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Task", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.TaskName)), Width = new DataGridLength(170) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Project ID", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.ProjectId)), Width = new DataGridLength(245) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Task ID", Binding = new System.Windows.Data.Binding(nameof(ProjectAuditEntry.TaskId)), Width = new DataGridLength(245) });

        // With IsCancel set, pressing Escape activates this button, and in a window opened with
        // ShowDialog it closes the dialog with a false DialogResult.
        var closeButton = new Button { Content = "Close", IsCancel = true };
        var content = new Grid();
        content.Children.Add(grid);
        Content = DialogLayout.WrapWithoutScroll(content, closeButton);
    }
}
