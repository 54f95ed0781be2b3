using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ProjectManager.Dialogs;

/// <summary>
/// A small "Saving…" window shown while a save runs on the UI thread.
/// </summary>
public sealed class SavingProjectDialog : Window
{
    private SavingProjectDialog(Window? owner)
    {
        Title = "Saving";
        Owner = owner;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        DialogLayout.ApplyWindowChrome(this);
        Content = new TextBlock { Text = "Saving…", Margin = new Thickness(32, 20, 32, 20) };
    }

    /// <summary>
    /// Runs the save synchronously. The window closes whether or not it succeeds, and any exception
    /// reaches the caller.
    /// </summary>
    public static void Run(Window? owner, Action save)
    {
        var window = new SavingProjectDialog(owner);
        window.Show();
        // The save blocks the UI thread, so the window is drawn before it starts.
        window.Dispatcher.Invoke(DispatcherPriority.Render, () => { });
        try
        {
            save();
        }
        finally
        {
            window.Close();
        }
    }
}
