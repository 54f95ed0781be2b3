/*
 * Starts the application: three unhandled-exception sources are routed to ErrorLogService, then
 * the main window is built, the selected theme applied and the window shown. A window that throws
 * while being built is logged and reported, and the application exits with code 1 before anything
 * is shown. Only once the window exists are later logged errors forwarded to its view model.
 */
using System.Windows;
using System.Windows.Threading;
using ProjectManager.Services;
using ProjectManager.ViewModels;

namespace ProjectManager;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += App_OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not logged.
            if (args.ExceptionObject is Exception exception)
            {
                ErrorLogService.Log(exception, "Unhandled exception");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) => ErrorLogService.Log(args.Exception, "Unobserved task exception");

        // The main view model loads the data in its constructor, so a failure to load surfaces here.
        MainWindow window;
        try
        {
            window = new MainWindow();
        }
        catch (Exception exception)
        {
            ErrorLogService.Log(exception, "Failed to load data");
            MessageBox.Show(exception.Message, "Failed to load data", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var viewModel = (MainViewModel)window.DataContext;
        ThemeResourceApplicator.Apply(Resources, viewModel.SelectedTheme);
        // ErrorLogged can be raised on any thread, so the notice is set on the UI thread.
        ErrorLogService.ErrorLogged += (_, args) =>
            Dispatcher.InvokeAsync(() => viewModel.SetErrorLogNotice(args.Path, args.Context));
        MainWindow = window;
        window.Show();
    }

    private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLogService.Log(e.Exception, "Unhandled exception");
        MessageBox.Show(e.Exception.Message, "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the application running after the message box.
        e.Handled = true;
    }
}
