using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ProjectManager.Dialogs;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager;

public partial class MainWindow : Window
{
    private readonly DispatcherTimer _autoSaveTimer = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        SaveFirstStartData();
        SelectFavoriteTab();
        _autoSaveTimer.Tick += AutoSaveTimer_OnTick;
        ViewModel.DirtyProjectsChanged += (_, _) => RefreshDirtyProjectAutoSaveTimerInterval();
        RefreshDirtyProjectAutoSaveTimerInterval();
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private TimeSpan AutoSaveIdleInterval => TimeSpan.FromMinutes(Math.Max(1, ViewModel.Parameters.AutoSaveDirtyProjectIntervalMinutes));

    /// <summary>
    /// Re-reads the auto-save settings and arms the timer for the next dirty project that falls
    /// due. Nothing is armed while auto-save is off or no project is dirty.
    /// </summary>
    public void RefreshDirtyProjectAutoSaveTimerInterval()
    {
        _autoSaveTimer.Stop();
        if (!ViewModel.Parameters.AutoSaveDirtyProjects
            || ViewModel.GetNextDirtyProjectAutoSaveDueUtc(AutoSaveIdleInterval) is not { } dueUtc)
        {
            return;
        }

        var wait = dueUtc - DateTime.UtcNow;
        _autoSaveTimer.Interval = wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// Checks for a newer installer and reports every outcome, including that none is configured.
    /// </summary>
    public Task CheckForUpdatesAsync() => CheckForUpdatesAsync(silent: false);

    /// <summary>
    /// A silent check says nothing unless an update is found; its errors are only logged.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        var updateService = new UpdateService();
        if (!updateService.IsConfigured)
        {
            if (!silent)
            {
                MessageBox.Show(this, "No update location is configured for this build.", "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        try
        {
            var update = await updateService.CheckAsync();
            ViewModel.Parameters.LastUpdateCheckUtc = DateTime.UtcNow;
            if (update is null)
            {
                if (!silent)
                {
                    MessageBox.Show(this, "You are using the latest version.", "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return;
            }

            if (MessageBox.Show(this, $"Version {update.Version} is available. Download and install it now?", "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            var installerPath = await updateService.DownloadInstallerAsync(update);
            Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });
            Close();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to check for updates");
            if (!silent)
            {
                MessageBox.Show(this, exception.Message, "Failed to check for updates", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Writes the first-start data set as a whole, so that it is there at the next start. A failure
    /// is logged and shown, and the program still starts.
    /// </summary>
    private void SaveFirstStartData()
    {
        if (XmlDataStore.HasPersistedData(ViewModel.Parameters.SavePath))
        {
            return;
        }

        try
        {
            ViewModel.SaveData();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save data");
            MessageBox.Show(exception.Message, "Failed to save data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SelectFavoriteTab()
    {
        var favorite = MainTabControl.Items
            .OfType<TabItem>()
            .FirstOrDefault(tab => string.Equals(tab.Header as string, ViewModel.Parameters.FavoriteMainView, StringComparison.OrdinalIgnoreCase));
        if (favorite is not null)
        {
            MainTabControl.SelectedItem = favorite;
        }
    }

    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        var parameters = ViewModel.Parameters;
        if (new UpdateService().IsCheckDue(parameters.LastUpdateCheckUtc, parameters.UpdateCheckIntervalDays, DateTime.UtcNow))
        {
            await CheckForUpdatesAsync(silent: true);
        }
    }

    private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        if (!ProjectsView.ConfirmPendingProjectChangesBeforeExit())
        {
            e.Cancel = true;
            return;
        }

        _autoSaveTimer.Stop();
        try
        {
            ViewModel.SaveParameters();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save settings");
            MessageBox.Show(this, exception.Message, "Failed to save settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MainTabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of lists inside the tabs bubble up here too.
        if (!ReferenceEquals(e.OriginalSource, MainTabControl))
        {
            return;
        }

        if (MainTabControl.SelectedItem == ToDoTab)
        {
            ToDoListView.RefreshToDoList();
        }
        else if (MainTabControl.SelectedItem == ProgrammesTab)
        {
            ProgrammesView.RefreshProgrammeChart();
        }
    }

    private void SaveProject_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedProject is not { } project)
        {
            return;
        }

        try
        {
            SavingProjectDialog.Run(this, () => ViewModel.SaveProject(project));
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to save project");
            MessageBox.Show(this, exception.Message, "Failed to save project", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenErrorLog_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.LatestErrorLogPath is not { } path)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to open error log");
            MessageBox.Show(this, exception.Message, "Failed to open error log", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ProjectTeam_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedProject is not { } project)
        {
            return;
        }

        new ProjectTeamDialog(project, ViewModel.Organisations) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Saves each dirty project idle for the auto-save interval. A failed save is logged and its
    /// project waits a full interval before the next try.
    /// </summary>
    private void AutoSaveTimer_OnTick(object? sender, EventArgs e)
    {
        _autoSaveTimer.Stop();
        foreach (var project in ViewModel.GetDirtyProjectsReadyForAutoSave(AutoSaveIdleInterval, DateTime.UtcNow))
        {
            try
            {
                ViewModel.SaveProject(project);
            }
            catch (Exception exception)
            {
                ErrorLogService.Log(exception, $"Failed to auto-save project '{project.Name}'");
                ViewModel.PostponeDirtyProjectAutoSave([project]);
            }
        }

        RefreshDirtyProjectAutoSaveTimerInterval();
    }
}
