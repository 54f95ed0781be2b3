/*
 * Code-behind for a settings page whose DataContext is expected to be a MainViewModel; every
 * handler reads and writes that view model's Parameters object and its role-title and
 * task-priority collections. The SMTP password is copied between the PasswordBox and Parameters by
 * hand, because PasswordBox.Password cannot be data-bound in WPF. The add, edit and delete
 * handlers change the collections straight away, and each change re-applies the text filters on
 * the two grids. The save handler checks every rule first and returns on the first failure. Only
 * after all checks pass does it trim and normalize values in place, persist them and refresh the
 * main window's auto-save timer and task tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ProjectManager.Dialogs;
using ProjectManager.Models;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager.Views;

public partial class ParametersView : UserControl
{
  public ParametersView()
  {
    // The named grids are assigned inside InitializeComponent, so the Attach calls below must come
    // after it.
    InitializeComponent();
    Loaded += ParametersView_OnLoaded;
    // Each grid is given the member it is ordered by at start; for priorities this is Value, the
    // same primary key SelectTaskPriorityDefinition uses when it rebuilds the collection.
    SortHeaderIndicator.Attach(ProjectTeamRoleGrid, nameof(ProjectTeamRoleTitle.Name), System.ComponentModel.ListSortDirection.Ascending);
    SortHeaderIndicator.Attach(TaskPriorityGrid, nameof(TaskPriorityDefinition.Value), System.ComponentModel.ListSortDirection.Ascending);
  }

  /// <summary>
  /// Null whenever DataContext is missing or of another type; the handlers check for this and do
  /// nothing.
  /// </summary>
  private MainViewModel? ViewModel => DataContext as MainViewModel;

  private void ParametersView_OnLoaded(object sender, RoutedEventArgs e)
  {
    // Loaded can fire each time the view is put back into the visual tree, so the stored password
    // is copied only while the box is empty, which keeps anything already typed. Setting Password
    // raises PasswordChanged, which writes the same value back to Parameters.
    if (ViewModel != null && string.IsNullOrEmpty(SmtpPasswordBox.Password))
    {
      SmtpPasswordBox.Password = ViewModel.Parameters.SmtpPassword;
    }
  }

  private void SmtpPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
  {
    if (ViewModel != null)
    {
      // Every keystroke updates Parameters in memory; the password is persisted only by the save
      // path.
      ViewModel.Parameters.SmtpPassword = SmtpPasswordBox.Password;
    }
  }

  private async void SendSmtpTestEmail_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    // The button is disabled while the send is awaited so it cannot be clicked again; if the
    // sender is not a Button, the send still runs without that guard.
    var button = sender as Button;
    try
    {
      if (button != null)
      {
        button.IsEnabled = false;
      }

      // The live Parameters object is passed, so unsaved edits to host, port, address and password
      // are what get tested.
      await TaskAllocationEmailService.SendTestEmailAsync(ViewModel.Parameters, ViewModel.Parameters.SmtpTestRecipient);
      MessageBox.Show(Window.GetWindow(this), "Test email sent successfully.", "SMTP Test", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    catch (Exception ex)
    {
      ErrorLogService.Log(ex, "Failed to send SMTP test email");
      MessageBox.Show(Window.GetWindow(this), ex.Message, "SMTP Test Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
    finally
    {
      // Runs on both success and failure, so the button never stays disabled after an exception.
      if (button != null)
      {
        button.IsEnabled = true;
      }
    }
  }

  private async void CheckForUpdates_OnClick(object sender, RoutedEventArgs e)
  {
    // The update check lives on MainWindow, so hosting this view in any other window turns the
    // button into a no-op.
    if (Window.GetWindow(this) is not MainWindow mainWindow)
    {
      return;
    }

    if (sender is not Button button)
    {
      return;
    }

    try
    {
      button.IsEnabled = false;
      await mainWindow.CheckForUpdatesAsync();
    }
    finally
    {
      // Re-enabled even if the check throws; the exception itself still propagates out of the
      // async void handler.
      button.IsEnabled = true;
    }
  }

  private void ThemeSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (Window.GetWindow(this) is not Window window)
    {
      return;
    }

    if (ViewModel is not MainViewModel viewModel)
    {
      return;
    }

    if (Application.Current != null)
    {
      // The theme is written to both dictionaries because window-level resources take precedence
      // over application-level ones in WPF lookup, so updating only one could leave this window on
      // the old theme.
      ThemeResourceApplicator.Apply(Application.Current.Resources, viewModel.SelectedTheme);
    }

    ThemeResourceApplicator.Apply(window.Resources, viewModel.SelectedTheme);
  }

  private void ParameterGrid_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
  {
    // Marking the event handled stops the grid from consuming the wheel, so the outer scroll
    // viewer scrolls instead. Delta is positive when the wheel turns away from the user; for
    // example, a Delta of 120 lowers the offset by 120 and scrolls the content up.
    e.Handled = true;
    ParametersScrollViewer.ScrollToVerticalOffset(ParametersScrollViewer.VerticalOffset - e.Delta);
  }

  private void SaveParameters_OnClick(object sender, RoutedEventArgs e)
  {
    try
    {
      if (ViewModel == null)
      {
        return;
      }

      // Checks run in a fixed order and stop at the first failure, so only one warning is shown
      // and nothing has been modified before every rule passes.
      if (ViewModel.Parameters.ProjectBackupRetentionCount < 1)
      {
        MessageBox.Show(Window.GetWindow(this), "Project backups must be set to at least 1.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (ViewModel.Parameters.ProjectBackupIntervalMinutes < 0)
      {
        MessageBox.Show(Window.GetWindow(this), "Project backup frequency cannot be negative.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (ViewModel.Parameters.AutoSaveDirtyProjectIntervalMinutes < 1)
      {
        MessageBox.Show(Window.GetWindow(this), "Auto save frequency must be at least 1 minute.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (ViewModel.Parameters.UpdateCheckIntervalDays < 0)
      {
        MessageBox.Show(Window.GetWindow(this), "Update check frequency cannot be negative.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (ViewModel.Parameters.DefaultTaskLeadTimeValue < 0)
      {
        MessageBox.Show(Window.GetWindow(this), "Default task lead time cannot be negative.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // The tree line settings are read from the view model itself, not from Parameters.
      if (ViewModel.TreeViewLineHeight <= 0)
      {
        MessageBox.Show(Window.GetWindow(this), "Tree line height must be greater than 0.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (ViewModel.TreeViewLineSpacing < 0)
      {
        MessageBox.Show(Window.GetWindow(this), "Tree line spacing cannot be negative.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Host, port and sender address are checked only while allocation emails are switched on;
      // otherwise they may be blank or out of range.
      if (ViewModel.Parameters.SendTaskAllocationEmails)
      {
        if (string.IsNullOrWhiteSpace(ViewModel.Parameters.SmtpHost))
        {
          MessageBox.Show(Window.GetWindow(this), "An SMTP server is required when task allocation emails are enabled.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }

        if (ViewModel.Parameters.SmtpPort is < 1 or > 65535)
        {
          MessageBox.Show(Window.GetWindow(this), "SMTP port must be between 1 and 65535.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }

        // TryCreate returns false instead of throwing, so an empty or malformed sender address
        // fails here.
        if (!MailAddress.TryCreate(ViewModel.Parameters.SmtpFromAddress, out _))
        {
          MessageBox.Show(Window.GetWindow(this), "A valid SMTP from address is required when task allocation emails are enabled.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }
      }

      // Trimmed copies in the same order as the collection; the write-back loop below relies on
      // that index alignment.
      var roleTitles = ViewModel.ProjectTeamRoleTitles
        .Select(roleTitle => roleTitle.Name.Trim())
        .ToList();
      // A name made only of spaces trims to empty and is rejected by the same warning as an empty
      // list.
      if (roleTitles.Count == 0 || roleTitles.Any(string.IsNullOrWhiteSpace))
      {
        MessageBox.Show(Window.GetWindow(this), "At least one project team role title is required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Uniqueness is tested after trimming and ignoring case, so "Lead" and " lead " count as
      // duplicates.
      if (roleTitles.Count != roleTitles.Distinct(StringComparer.CurrentCultureIgnoreCase).Count())
      {
        MessageBox.Show(Window.GetWindow(this), "Project team role titles must be unique.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Each tuple keeps a reference to its original definition so that the trimmed name and
      // normalized colour can be written back once validation succeeds. Value is carried over
      // unchanged.
      var priorityDefinitions = ViewModel.TaskPriorityDefinitions
        .Select(definition => (Definition: definition, Name: definition.Name.Trim(), definition.Value, Color: TaskPriorityColor.Normalize(definition.Color)))
        .ToList();
      if (priorityDefinitions.Count == 0)
      {
        MessageBox.Show(Window.GetWindow(this), "At least one task priority is required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Checked after trimming, so names made of spaces fail.
      if (priorityDefinitions.Any(definition => string.IsNullOrWhiteSpace(definition.Name)))
      {
        MessageBox.Show(Window.GetWindow(this), "Task priority names are required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (priorityDefinitions.Any(definition => definition.Value <= 0))
      {
        MessageBox.Show(Window.GetWindow(this), "Task priority values must be whole numbers greater than 0.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Colours are tested on the raw text, before normalization. Priorities may have an empty
      // colour, unlike the three parameter colours below.
      if (ViewModel.TaskPriorityDefinitions.Any(definition => !TaskPriorityColor.IsValidOrEmpty(definition.Color)))
      {
        MessageBox.Show(Window.GetWindow(this), "Task priority colours must be hex values such as #DC2626 or #FFDC2626.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // IsValidOrEmpty lets an empty value through, so the second test rejects a value that is
      // still blank after normalization; this colour is therefore required.
      if (!TaskPriorityColor.IsValidOrEmpty(ViewModel.Parameters.CompletedTaskColor) ||
        string.IsNullOrWhiteSpace(TaskPriorityColor.Normalize(ViewModel.Parameters.CompletedTaskColor)))
      {
        MessageBox.Show(Window.GetWindow(this), "Completed task colour must be a hex value such as #D3D3D3 or #FFD3D3D3.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (!TaskPriorityColor.IsValidOrEmpty(ViewModel.Parameters.ProgrammeOnScheduleColor) ||
        string.IsNullOrWhiteSpace(TaskPriorityColor.Normalize(ViewModel.Parameters.ProgrammeOnScheduleColor)))
      {
        MessageBox.Show(Window.GetWindow(this), "Programme on-schedule colour must be a hex value such as #148070 or #FF148070.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (!TaskPriorityColor.IsValidOrEmpty(ViewModel.Parameters.ProgrammeOverScheduleColor) ||
        string.IsNullOrWhiteSpace(TaskPriorityColor.Normalize(ViewModel.Parameters.ProgrammeOverScheduleColor)))
      {
        MessageBox.Show(Window.GetWindow(this), "Programme over-schedule colour must be a hex value such as #DC2626 or #FFDC2626.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Names are compared trimmed and ignoring case; values are compared exactly.
      if (priorityDefinitions.Count != priorityDefinitions.Select(definition => definition.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count())
      {
        MessageBox.Show(Window.GetWindow(this), "Task priority names must be unique.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (priorityDefinitions.Count != priorityDefinitions.Select(definition => definition.Value).Distinct().Count())
      {
        MessageBox.Show(Window.GetWindow(this), "Task priority values must be unique.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Written back only now that every rule has passed; roleTitles[index] is the trimmed form of
      // the item at the same index.
      for (var index = 0; index < ViewModel.ProjectTeamRoleTitles.Count; index++)
      {
        ViewModel.ProjectTeamRoleTitles[index].Name = roleTitles[index];
      }

      foreach (var priorityDefinition in priorityDefinitions)
      {
        priorityDefinition.Definition.Name = priorityDefinition.Name;
        priorityDefinition.Definition.Color = priorityDefinition.Color;
      }

      // The normalized colours are stored, and the text boxes below are set directly so they show
      // the normalized form.
      ViewModel.Parameters.ProgrammeOnScheduleColor = TaskPriorityColor.Normalize(ViewModel.Parameters.ProgrammeOnScheduleColor);
      ViewModel.Parameters.ProgrammeOverScheduleColor = TaskPriorityColor.Normalize(ViewModel.Parameters.ProgrammeOverScheduleColor);
      ViewModel.Parameters.CompletedTaskColor = TaskPriorityColor.Normalize(ViewModel.Parameters.CompletedTaskColor);
      CompletedTaskColorTextBox.Text = ViewModel.Parameters.CompletedTaskColor;
      ProgrammeOnScheduleColorTextBox.Text = ViewModel.Parameters.ProgrammeOnScheduleColor;
      ProgrammeOverScheduleColorTextBox.Text = ViewModel.Parameters.ProgrammeOverScheduleColor;

      // Parameters are saved before the timer refresh so the main window reads the new auto-save
      // interval. The tree is then refreshed so changed colours and priorities are shown, and the
      // remaining data is saved last.
      ViewModel.SaveParameters();
      if (Window.GetWindow(this) is MainWindow mainWindow)
      {
        mainWindow.RefreshDirtyProjectAutoSaveTimerInterval();
      }
      ViewModel.RefreshTaskTree();
      ViewModel.SaveNonProjectData();
      MessageBox.Show(Window.GetWindow(this), "Settings saved successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    catch (Exception ex)
    {
      // Any exception from validation or from the save steps lands here; steps that ran before the
      // failure keep their effect.
      ErrorLogService.Log(ex, "Failed to save settings");
      MessageBox.Show(Window.GetWindow(this), ex.Message, "Failed to save settings", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  private void ViewTaskAuditLog_OnClick(object sender, RoutedEventArgs e)
  {
    // The audit log belongs to one project, so it needs a selected project.
    if (ViewModel?.SelectedProject == null)
    {
      MessageBox.Show(Window.GetWindow(this), "Select a project before viewing its audit log.", "Task Audit Log", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    // Owning the dialog by this window keeps it above that window while ShowDialog blocks.
    var dialog = new ProjectAuditLogDialog(ViewModel.SelectedProject)
    {
      Owner = Window.GetWindow(this)
    };
    dialog.ShowDialog();
  }

  private void PickProgrammeOnScheduleColor_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    var dialog = new ColorPickerDialog(ViewModel.Parameters.ProgrammeOnScheduleColor)
    {
      Owner = Window.GetWindow(this)
    };
    // ShowDialog returns a nullable bool, so a cancel or a closed dialog leaves the colour
    // unchanged.
    if (dialog.ShowDialog() == true)
    {
      ViewModel.Parameters.ProgrammeOnScheduleColor = dialog.SelectedColor;
      ProgrammeOnScheduleColorTextBox.Text = dialog.SelectedColor;
    }
  }

  private void PickCompletedTaskColor_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    var dialog = new ColorPickerDialog(ViewModel.Parameters.CompletedTaskColor)
    {
      Owner = Window.GetWindow(this)
    };
    if (dialog.ShowDialog() == true)
    {
      // The picked colour goes into Parameters and the text box at once but is not persisted until
      // Save.
      ViewModel.Parameters.CompletedTaskColor = dialog.SelectedColor;
      CompletedTaskColorTextBox.Text = dialog.SelectedColor;
    }
  }

  private void PickProgrammeOverScheduleColor_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    var dialog = new ColorPickerDialog(ViewModel.Parameters.ProgrammeOverScheduleColor)
    {
      Owner = Window.GetWindow(this)
    };
    if (dialog.ShowDialog() == true)
    {
      ViewModel.Parameters.ProgrammeOverScheduleColor = dialog.SelectedColor;
      ProgrammeOverScheduleColorTextBox.Text = dialog.SelectedColor;
    }
  }

  private void BrowseSavePath_OnClick(object sender, RoutedEventArgs e)
  {
    // When SavePath is blank, the browser opens at the default save path.
    var dialog = new Microsoft.Win32.OpenFolderDialog
    {
      Title = "Select save folder",
      InitialDirectory = string.IsNullOrWhiteSpace(ViewModel?.Parameters.SavePath)
        ? Parameters.GetDefaultSavePath()
        : ViewModel.Parameters.SavePath
    };

    // This handler writes only the chosen folder into the text box, and only when a view model is
    // present.
    if (dialog.ShowDialog(Window.GetWindow(this)) == true && ViewModel != null)
    {
      SavePathTextBox.Text = dialog.FolderName;
    }
  }

  private void OpenSavePath_OnClick(object sender, RoutedEventArgs e)
  {
    // The same fallback as the browser: a blank SavePath means the default folder.
    var savePath = string.IsNullOrWhiteSpace(ViewModel?.Parameters.SavePath)
      ? Parameters.GetDefaultSavePath()
      : ViewModel.Parameters.SavePath;

    if (!System.IO.Directory.Exists(savePath))
    {
      MessageBox.Show(Window.GetWindow(this), $"The save folder does not exist:\n\n{savePath}", "Open Save Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    try
    {
      // UseShellExecute makes the shell open the folder path in its file browser rather than
      // trying to run it as a program.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
      {
        FileName = savePath,
        UseShellExecute = true
      });
    }
    catch (Exception ex)
    {
      ErrorLogService.Log(ex, "Failed to open save folder");
      MessageBox.Show(Window.GetWindow(this), ex.Message, "Failed to open save folder", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  private void ParameterGridFilter_OnTextChanged(object sender, TextChangedEventArgs e)
  {
    // Typing in either filter box re-filters both grids.
    RefreshParameterGridFilters();
  }

  private void AddProjectTeamRole_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    var dialog = new ProjectTeamRoleTitleDialog()
    {
      Owner = Window.GetWindow(this)
    };

    if (dialog.ShowDialog() != true)
    {
      return;
    }

    // The name comes from the dialog as entered; trimming and duplicate checks happen only on
    // Save.
    ViewModel.ProjectTeamRoleTitles.Add(new ProjectTeamRoleTitle
    {
      Name = dialog.RoleTitle
    });
    // ^1 is the last item, the one just added.
    ProjectTeamRoleGrid.SelectedItem = ViewModel.ProjectTeamRoleTitles[^1];
    RefreshParameterGridFilters();
  }

  private void EditProjectTeamRole_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null || ProjectTeamRoleGrid.SelectedItem is not ProjectTeamRoleTitle selectedRoleTitle)
    {
      return;
    }

    var dialog = new ProjectTeamRoleTitleDialog(selectedRoleTitle.Name)
    {
      Owner = Window.GetWindow(this)
    };

    if (dialog.ShowDialog() != true)
    {
      return;
    }

    // IndexOf is -1 if the selected item left the collection while the dialog was open; the edit
    // is then dropped.
    var index = ViewModel.ProjectTeamRoleTitles.IndexOf(selectedRoleTitle);
    if (index < 0)
    {
      return;
    }

    // The item at the same index is replaced with a new object, so the role keeps its position in
    // the list.
    var editedRoleTitle = new ProjectTeamRoleTitle
    {
      Name = dialog.RoleTitle
    };
    ViewModel.ProjectTeamRoleTitles[index] = editedRoleTitle;
    ProjectTeamRoleGrid.SelectedItem = editedRoleTitle;
    RefreshParameterGridFilters();
  }

  private void DeleteProjectTeamRole_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null || ProjectTeamRoleGrid.SelectedItem is not ProjectTeamRoleTitle selectedRoleTitle)
    {
      return;
    }

    // Mirrors the save rule that at least one role title must exist.
    if (ViewModel.ProjectTeamRoleTitles.Count <= 1)
    {
      MessageBox.Show(Window.GetWindow(this), "At least one project team role title is required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    ViewModel.ProjectTeamRoleTitles.Remove(selectedRoleTitle);
    RefreshParameterGridFilters();
  }

  private void AddTaskPriority_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null)
    {
      return;
    }

    // Proposes one above the current highest value; for example, values 1, 2 and 5 give 6, and an
    // empty list gives 1.
    var nextValue = ViewModel.TaskPriorityDefinitions.Count == 0
      ? 1
      : ViewModel.TaskPriorityDefinitions.Max(definition => definition.Value) + 1;

    var dialog = new TaskPriorityDefinitionDialog(value: nextValue)
    {
      Owner = Window.GetWindow(this)
    };

    if (dialog.ShowDialog() != true)
    {
      return;
    }

    var priorityDefinition = new TaskPriorityDefinition
    {
      Name = dialog.PriorityName,
      Value = dialog.PriorityValue,
      Color = dialog.PriorityColor
    };
    ViewModel.TaskPriorityDefinitions.Add(priorityDefinition);
    // Re-sorts the whole collection before selecting, so the new priority appears in value order.
    SelectTaskPriorityDefinition(priorityDefinition);
    RefreshParameterGridFilters();
  }

  private void EditTaskPriority_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null || TaskPriorityGrid.SelectedItem is not TaskPriorityDefinition selectedDefinition)
    {
      return;
    }

    var dialog = new TaskPriorityDefinitionDialog(selectedDefinition.Name, selectedDefinition.Value, selectedDefinition.Color)
    {
      Owner = Window.GetWindow(this)
    };

    if (dialog.ShowDialog() != true)
    {
      return;
    }

    // As with roles, an item removed while the dialog was open makes the edit a no-op.
    var index = ViewModel.TaskPriorityDefinitions.IndexOf(selectedDefinition);
    if (index < 0)
    {
      return;
    }

    var editedDefinition = new TaskPriorityDefinition
    {
      Name = dialog.PriorityName,
      Value = dialog.PriorityValue,
      Color = dialog.PriorityColor
    };
    ViewModel.TaskPriorityDefinitions[index] = editedDefinition;
    SelectTaskPriorityDefinition(editedDefinition);
    RefreshParameterGridFilters();
  }

  private void DeleteTaskPriority_OnClick(object sender, RoutedEventArgs e)
  {
    if (ViewModel == null || TaskPriorityGrid.SelectedItem is not TaskPriorityDefinition selectedDefinition)
    {
      return;
    }

    // Mirrors the save rule that at least one priority must exist.
    if (ViewModel.TaskPriorityDefinitions.Count <= 1)
    {
      MessageBox.Show(Window.GetWindow(this), "At least one task priority is required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    ViewModel.TaskPriorityDefinitions.Remove(selectedDefinition);
    RefreshParameterGridFilters();
  }

  private void SelectTaskPriorityDefinition(TaskPriorityDefinition definition)
  {
    if (ViewModel == null)
    {
      return;
    }

    // The collection is rebuilt by clearing it and re-adding the items in Value order, then Name
    // order ignoring case; equal values keep a stable name order.
    var sortedDefinitions = ViewModel.TaskPriorityDefinitions
      .OrderBy(existing => existing.Value)
      .ThenBy(existing => existing.Name, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
    ViewModel.TaskPriorityDefinitions.Clear();
    foreach (var existing in sortedDefinitions)
    {
      ViewModel.TaskPriorityDefinitions.Add(existing);
    }

    // Selection matches by reference first. Otherwise it falls back to an item with the same
    // value, name (ignoring case) and colour (ignoring case); if none matches, SelectedItem
    // becomes null.
    TaskPriorityGrid.SelectedItem = ViewModel.TaskPriorityDefinitions.FirstOrDefault(existing =>
      ReferenceEquals(existing, definition) ||
      (existing.Value == definition.Value &&
       string.Equals(existing.Name, definition.Name, StringComparison.CurrentCultureIgnoreCase) &&
       string.Equals(existing.Color, definition.Color, StringComparison.OrdinalIgnoreCase)));
  }

  /// <summary>
  /// Re-applied after every add, edit or delete, so an item that does not match the current filter
  /// disappears at once; for example, with the filter "high", a newly added "Low" is hidden.
  /// </summary>
  private void RefreshParameterGridFilters()
  {
    ApplyGridFilter(ProjectTeamRoleGrid, ProjectTeamRoleFilterTextBox.Text, (ProjectTeamRoleTitle roleTitle, string filterText) =>
      TextMatchesFilter(filterText, roleTitle.Name));
    ApplyGridFilter(TaskPriorityGrid, TaskPriorityFilterTextBox.Text, (TaskPriorityDefinition definition, string filterText) =>
      TextMatchesFilter(filterText, definition.Name, definition.Value.ToString(), definition.Color));
  }

  /// <summary>
  /// A grid without an ItemsSource is left alone.
  /// </summary>
  private static void ApplyGridFilter<T>(DataGrid grid, string filterText, Func<T, string, bool> predicate)
  {
    if (grid.ItemsSource == null)
    {
      return;
    }

    // GetDefaultView returns the view shared by every control bound directly to the same
    // collection, so this filter also applies there.
    var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
    if (string.IsNullOrWhiteSpace(filterText))
    {
      // A blank filter removes filtering instead of matching everything through the predicate.
      view.Filter = null;
    }
    else
    {
      // Items that are not of type T are hidden while a filter is active.
      view.Filter = item => item is T typedItem && predicate(typedItem, filterText);
    }

    // Refresh re-evaluates the filter against every item.
    view.Refresh();
  }

  /// <summary>
  /// An item matches if any value contains the trimmed filter, ignoring case; blank values never
  /// match. For example, " 2 " matches a value of 2 or 12, or the colour #DC2626.
  /// </summary>
  private static bool TextMatchesFilter(string filterText, params string[] values)
  {
    var normalizedFilter = filterText.Trim();
    return values.Any(value => !string.IsNullOrWhiteSpace(value) &&
      value.Contains(normalizedFilter, StringComparison.CurrentCultureIgnoreCase));
  }
}
