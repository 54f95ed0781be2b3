/*
 * Builds a WPF dialog that adds a new Project or edits an existing one. The constructor creates
 * every control in code and binds it to the nested ProjectDialogViewModel, which serves as the
 * DataContext. The view model keeps working copies of the fields and, for a new project, keeps a
 * folder path generated from the name until the user picks another. When the dialog is accepted,
 * TryAccept copies those values back into the Project. Team members are edited through
 * ProjectTeamMemberDialog and held as display rows in one ObservableCollection that the grid and
 * the view model share. Callers read the Project and ProjectFolder properties afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using ProjectManager.Models;
using static ProjectManager.Infrastructure.VisualTreeSearch;

namespace ProjectManager.Dialogs;

public sealed partial class ProjectDialog : Window
{
    /// <summary>
    /// Subfolder name appended to the base folder to form the parent of generated project folders.
    /// </summary>
    private const string DefaultProjectsFolderName = "projects";
    private const double ShortFieldWidth = 140;
    private const double MediumFieldWidth = 220;
    private const double LongFieldWidth = 640;
    private const double FolderFieldWidth = 500;
    private const double ScheduleDateFieldWidth = 160;
    private const double DurationFieldWidth = 80;
    private const double DurationUnitFieldWidth = 120;
    private const double ClearScheduleDateButtonWidth = 64;
    /// <summary>
    /// Exactly one of _folder and _storagePath is non-null: _folder in add mode and _storagePath in
    /// edit mode. This decides which path row the constructor shows.
    /// </summary>
    private readonly TextBox? _folder;
    private readonly TextBox? _storagePath;
    /// <summary>
    /// Bound to the view model's TeamMembers collection. The add, edit and remove handlers read its
    /// SelectedItem.
    /// </summary>
    private readonly DataGrid _teamGrid;
    private readonly IReadOnlyList<Organisation> _organisations;
    private readonly IReadOnlyList<string> _roleTitles;
    private readonly Organisation? _defaultOrganisation;
    private readonly ProjectDialogViewModel _viewModel;

    public ProjectDialog(
        Project? project = null,
        IEnumerable<ProjectProgramme>? programmes = null,
        IEnumerable<Organisation>? organisations = null,
        IEnumerable<string>? roleTitles = null,
        Organisation? defaultOrganisation = null,
        string? defaultFolder = null)
    {
        // A null project means add mode. The view model then builds a fresh Project and the dialog
        // offers an editable folder instead of the read-only storage path.
        var addMode = project is null;
        Title = project is null ? "Add Project" : "Edit Project";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.ApplyWindowChrome(this);
        DialogLayout.ConfigureDialog(this, 1080, 720);

        _organisations = organisations?.ToList() ?? [];
        // Blank role titles are dropped and duplicates are merged without regard to case, keeping
        // the first spelling seen. For example, "Lead" then "lead" leaves only "Lead".
        _roleTitles = roleTitles?
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList() ?? [];
        _defaultOrganisation = defaultOrganisation;
        // The view model is built before any control, because the bound controls and BuildTeamGrid
        // read from it.
        _viewModel = new ProjectDialogViewModel(project, programmes, _organisations, defaultFolder);
        DataContext = _viewModel;

        var name = SizeField(DialogLayout.BoundTextBox(nameof(ProjectDialogViewModel.Name)), 250);
        var description = SizeField(DialogLayout.BoundTextBox(nameof(ProjectDialogViewModel.Description)), LongFieldWidth);
        description.AcceptsReturn = true;
        description.TextWrapping = TextWrapping.Wrap;
        description.MinHeight = 96;
        description.VerticalContentAlignment = VerticalAlignment.Top;
        description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var active = DialogLayout.BoundCheckBox(nameof(ProjectDialogViewModel.Active));
        active.HorizontalAlignment = HorizontalAlignment.Left;
        var programme = SizeField(DialogLayout.BoundComboBox(
            nameof(ProjectDialogViewModel.ProgrammeOptions),
            nameof(ProjectDialogViewModel.SelectedProgrammeOption),
            nameof(ProgrammeOption.Name)),
            170);
        var startDate = DialogLayout.BoundDatePicker(nameof(ProjectDialogViewModel.StartDate));
        var duration = DialogLayout.BoundTextBox(nameof(ProjectDialogViewModel.DurationText));
        var durationType = DialogLayout.BoundComboBox(
            nameof(ProjectDialogViewModel.DurationUnitOptions),
            nameof(ProjectDialogViewModel.SelectedDurationUnitOption),
            nameof(DurationUnitOption.Name));
        // Only add mode gets an editable folder box, bound to ProjectFolder so that name changes
        // can update it.
        _folder = addMode ? SizeField(DialogLayout.BoundTextBox(nameof(ProjectDialogViewModel.ProjectFolder)), FolderFieldWidth) : null;
        _storagePath = addMode ? null : BuildReadOnlyPathTextBox(project?.StorageFolderPath);
        _teamGrid = BuildTeamGrid();

        var panel = DialogLayout.CreateGrid();
        DialogLayout.AddRow(panel, "Name", BuildProjectHeaderPanel(name, active, programme));
        DialogLayout.AddRow(panel, "Description", description);
        DialogLayout.AddRow(panel, "Schedule", BuildSchedulePanel(startDate, duration, durationType));
        if (_storagePath is not null)
        {
            DialogLayout.AddRow(panel, "Stored In", BuildStoragePathPanel());
        }
        if (_folder is not null)
        {
            DialogLayout.AddRow(panel, "Folder", BuildFolderPicker());
        }
        // The team row's label is pinned to the top so that it lines up with the action buttons
        // rather than centring beside the tall grid.
        var teamRow = DialogLayout.AddRow(panel, "Project Team", BuildTeamPanel());
        teamRow.Label.VerticalAlignment = VerticalAlignment.Top;
        teamRow.Label.Margin = new Thickness(0, 4, 12, 12);

        var save = DialogLayout.SaveButton(this, _viewModel);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        Content = DialogLayout.Wrap(panel, cancel, save);
    }

    /// <summary>
    /// The edited or newly created Project instance. It only holds the new values after the view
    /// model has accepted them.
    /// </summary>
    public Project Project => _viewModel.Project;

    /// <summary>
    /// The trimmed folder recorded on acceptance, or null if none was accepted.
    /// </summary>
    public string? ProjectFolder => _viewModel.AcceptedProjectFolder;

    /// <summary>
    /// Puts a "(None)" entry with a null Programme first, followed by the named programmes sorted
    /// by name without regard to case. Programmes with blank names are left out.
    /// </summary>
    private static IReadOnlyList<ProgrammeOption> BuildProgrammeOptions(IEnumerable<ProjectProgramme>? programmes)
    {
        return
        [
            new ProgrammeOption("(None)", null),
            .. (programmes ?? [])
                .Where(programme => !string.IsNullOrWhiteSpace(programme.Name))
                .OrderBy(programme => programme.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(programme => new ProgrammeOption(programme.Name, programme))
        ];
    }

    /// <summary>
    /// Hours and Days are the only units offered. The view model's constructor must find the
    /// project's unit among them.
    /// </summary>
    private static IReadOnlyList<DurationUnitOption> BuildDurationUnits()
    {
        return
        [
            new DurationUnitOption("Hours", DurationUnit.Hours),
            new DurationUnitOption("Days", DurationUnit.Days)
        ];
    }

    /// <summary>
    /// Appends the projects subfolder to the given folder, or to the application's default save
    /// path when none is given. For example, "C:\Work" becomes "C:\Work\projects".
    /// </summary>
    private static string BuildDefaultProjectFolder(string? defaultFolder)
    {
        var parentFolder = string.IsNullOrWhiteSpace(defaultFolder)
            ? Parameters.GetDefaultSavePath()
            : defaultFolder.Trim();

        return Path.Combine(parentFolder, DefaultProjectsFolderName);
    }

    /// <summary>
    /// Trims the name and replaces each character that Path.GetInvalidFileNameChars reports with an
    /// underscore, so "A/B" becomes "A_B". Returns null for a null or blank name and when the
    /// result is blank.
    /// </summary>
    private static string? GetSafeFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        var invalidChars = Path.GetInvalidFileNameChars();
        var safeName = new string(name.Trim()
            .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
            .ToArray());

        return string.IsNullOrWhiteSpace(safeName) ? null : safeName;
    }

    private static FrameworkElement BuildSchedulePanel(DatePicker startDate, TextBox duration, ComboBox durationType)
    {
        var clear = new Button { Content = "Clear" };
        DialogLayout.ApplyButtonStyle(clear, false);
        // Clearing sets SelectedDate to null, which the binding passes to StartDate. The project
        // is then saved with no start date.
        clear.Click += (_, _) => startDate.SelectedDate = null;

        startDate.MinWidth = ScheduleDateFieldWidth;
        startDate.Width = ScheduleDateFieldWidth;
        startDate.MinHeight = 30;
        startDate.Height = 30;
        startDate.VerticalContentAlignment = VerticalAlignment.Center;
        // The template parts only exist once the picker has loaded, so their alignment is adjusted
        // on Loaded rather than here.
        startDate.Loaded += (_, _) => ConfigureDatePickerContent(startDate);
        duration.Width = DurationFieldWidth;
        duration.MinHeight = 30;
        duration.Height = 30;
        duration.Padding = new Thickness(8, 2, 8, 2);
        duration.VerticalContentAlignment = VerticalAlignment.Center;
        durationType.Width = DurationUnitFieldWidth;
        durationType.MinHeight = 30;
        durationType.Height = 30;
        durationType.Padding = new Thickness(6, 1, 6, 1);
        durationType.VerticalContentAlignment = VerticalAlignment.Center;
        clear.Width = ClearScheduleDateButtonWidth;
        clear.MinWidth = ClearScheduleDateButtonWidth;
        clear.MinHeight = 30;
        clear.Height = 30;
        clear.Padding = new Thickness(8, 2, 8, 2);
        clear.VerticalContentAlignment = VerticalAlignment.Center;

        // Row 0 holds the three captions and row 1 holds the controls, so each caption sits above
        // its field in the same column.
        var panel = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        AddScheduleFieldLabel(panel, "Start Date", 0);
        AddScheduleFieldLabel(panel, "Duration", 1);
        AddScheduleFieldLabel(panel, "Duration Type", 2);

        var startDatePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        startDatePanel.Children.Add(startDate);
        clear.Margin = new Thickness(8, 0, 0, 0);
        startDatePanel.Children.Add(clear);
        Grid.SetRow(startDatePanel, 1);
        panel.Children.Add(startDatePanel);

        duration.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetRow(duration, 1);
        Grid.SetColumn(duration, 1);
        panel.Children.Add(duration);

        durationType.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetRow(durationType, 1);
        Grid.SetColumn(durationType, 2);
        panel.Children.Add(durationType);

        return panel;
    }

    /// <summary>
    /// Every column except the first gets a 16-unit left margin to match the spacing of the fields
    /// below.
    /// </summary>
    private static void AddScheduleFieldLabel(Grid panel, string text, int column)
    {
        var label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(column == 0 ? 0 : 16, 0, 0, 4)
        };
        Grid.SetColumn(label, column);
        panel.Children.Add(label);
    }

    /// <summary>
    /// Finds the picker's inner text box and drop-down button in the visual tree and centres them
    /// vertically. Either adjustment is skipped if that part is not found.
    /// </summary>
    private static void ConfigureDatePickerContent(DatePicker picker)
    {
        if (FindVisualChild<DatePickerTextBox>(picker) is { } textBox)
        {
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            textBox.Padding = new Thickness(4, 0, 4, 0);
        }

        if (FindVisualChild<Button>(picker) is { } dropDownButton)
        {
            dropDownButton.MinWidth = 0;
            dropDownButton.MinHeight = 0;
            dropDownButton.Padding = new Thickness(0);
            dropDownButton.VerticalAlignment = VerticalAlignment.Center;
            dropDownButton.VerticalContentAlignment = VerticalAlignment.Center;
        }
    }

    private static FrameworkElement BuildProjectHeaderPanel(TextBox name, CheckBox active, ComboBox programme)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(name);

        var activeLabel = new TextBlock
        {
            Text = "Active",
            Margin = new Thickness(16, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(activeLabel);
        active.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(active);

        var programmeLabel = new TextBlock
        {
            Text = "Programme",
            Margin = new Thickness(16, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(programmeLabel);
        panel.Children.Add(programme);

        return panel;
    }

    /// <summary>
    /// Must only be called when _folder is non-null, that is in add mode, because the layout below
    /// dereferences it with the null-forgiving operator.
    /// </summary>
    private FrameworkElement BuildFolderPicker()
    {
        var browse = new Button { Content = "Browse...", MinWidth = 110 };
        DialogLayout.ApplyButtonStyle(browse, false);
        browse.Click += (_, _) =>
        {
            if (_folder is null)
            {
                return;
            }

            // The folder dialog opens at the first existing candidate from GetInitialFolder. A
            // chosen folder is written into the text box, and the binding then passes it to
            // ProjectFolder.
            var dialog = new OpenFolderDialog
            {
                Title = "Select project folder",
                InitialDirectory = GetInitialFolder()
            };
            if (dialog.ShowDialog(this) == true)
            {
                _folder.Text = dialog.FolderName;
            }
        };

        var openFolder = new Button
        {
            Content = "Open Folder",
            Width = 104,
            MinWidth = 104,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(8, 4, 8, 4)
        };
        DialogLayout.ApplyButtonStyle(openFolder, false);
        // Opens whatever the folder box currently holds, even if it has been typed in rather than
        // browsed to.
        openFolder.Click += (_, _) => OpenFolderPath(_folder?.Text);

        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(_folder!, 0);
        panel.Children.Add(_folder!);
        browse.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(browse, 1);
        panel.Children.Add(browse);
        openFolder.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(openFolder, 2);
        panel.Children.Add(openFolder);

        return panel;
    }

    /// <summary>
    /// Edit-mode counterpart of the folder picker. It shows the project's stored path read-only,
    /// next to a button that opens it.
    /// </summary>
    private FrameworkElement BuildStoragePathPanel()
    {
        var openFolder = new Button
        {
            Content = "Open Folder",
            Width = 104,
            MinWidth = 104,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        DialogLayout.ApplyButtonStyle(openFolder, false);
        openFolder.Click += (_, _) => OpenFolderPath(_storagePath?.Text);

        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(_storagePath!, 0);
        panel.Children.Add(_storagePath!);
        Grid.SetColumn(openFolder, 1);
        panel.Children.Add(openFolder);

        return panel;
    }

    /// <summary>
    /// Rejects a blank path and the "(Not saved yet)" placeholder set by BuildReadOnlyPathTextBox,
    /// so the two strings must stay identical. It then rejects folders that do not exist, and
    /// finally asks the shell to open the folder, showing any exception message in a box.
    /// </summary>
    private void OpenFolderPath(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) ||
            string.Equals(folder, "(Not saved yet)", StringComparison.Ordinal))
        {
            MessageBox.Show(this, "No project folder is available yet.", "Open Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!Directory.Exists(folder))
        {
            MessageBox.Show(this, "The folder does not exist:\n\n" + folder, "Open Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // With UseShellExecute the folder path is handed to the operating system shell, which
            // opens it in the file browser rather than running it.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Failed to open folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tries the typed folder, then the default projects folder, then that folder's parent, then
    /// the default save path. It returns the first non-blank candidate that exists, and otherwise
    /// the default save path. With a default of "C:\Work\projects", the third candidate is
    /// "C:\Work".
    /// </summary>
    private string GetInitialFolder()
    {
        foreach (var candidate in new[]
        {
            _folder?.Text,
            _viewModel.DefaultFolder,
            Directory.GetParent(_viewModel.DefaultFolder)?.FullName,
            Parameters.GetDefaultSavePath()
        })
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return Parameters.GetDefaultSavePath();
    }

    /// <summary>
    /// A missing stored path shows the "(Not saved yet)" placeholder that OpenFolderPath checks
    /// for.
    /// </summary>
    private static TextBox BuildReadOnlyPathTextBox(string? storagePath)
    {
        var textBox = SizeField(DialogLayout.TextBox(string.IsNullOrWhiteSpace(storagePath)
            ? "(Not saved yet)"
            : storagePath), LongFieldWidth);
        textBox.IsReadOnly = true;
        textBox.TextWrapping = TextWrapping.Wrap;
        textBox.AcceptsReturn = true;
        textBox.MinHeight = 56;
        textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        return textBox;
    }

    private FrameworkElement BuildTeamPanel()
    {
        var add = new Button { Content = "Add Team Member" };
        DialogLayout.ApplyButtonStyle(add, true);
        add.Click += AddTeamMember_OnClick;

        var edit = new Button { Content = "Edit Team Member", Margin = new Thickness(8, 0, 0, 0) };
        DialogLayout.ApplyButtonStyle(edit, false);
        edit.Click += EditTeamMember_OnClick;

        var remove = new Button { Content = "Remove Team Member", Margin = new Thickness(8, 0, 0, 0) };
        DialogLayout.ApplyButtonStyle(remove, false);
        remove.Click += RemoveTeamMember_OnClick;

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12)
        };
        actions.Children.Add(add);
        actions.Children.Add(edit);
        actions.Children.Add(remove);

        var panel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(actions, 0);
        panel.Children.Add(actions);
        Grid.SetRow(_teamGrid, 1);
        panel.Children.Add(_teamGrid);

        return panel;
    }

    /// <summary>
    /// Read-only display grid. Rows change only through the add, edit and remove handlers, never by
    /// editing cells.
    /// </summary>
    private DataGrid BuildTeamGrid()
    {
        var grid = new DataGrid
        {
            ItemsSource = _viewModel.TeamMembers,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MinHeight = DurationUnitFieldWidth,
            Height = DurationUnitFieldWidth,
            Width = LongFieldWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        DialogLayout.ApplyStyle(grid);
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Role Title",
            Binding = new Binding(nameof(ProjectTeamMemberEntry.RoleTitle)),
            Width = 130
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Contact",
            Binding = new Binding(nameof(ProjectTeamMemberEntry.ContactDisplayName)),
            Width = 150
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Organisation",
            Binding = new Binding(nameof(ProjectTeamMemberEntry.OrganisationName)),
            Width = 150
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Email",
            Binding = new Binding(nameof(ProjectTeamMemberEntry.Email)),
            Width = 210
        });
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Allocation Email",
            Binding = new Binding(nameof(ProjectTeamMemberEntry.SendTaskAllocationEmails)),
            Width = 115
        });
        return grid;
    }

    private static T SizeField<T>(T element, double width) where T : FrameworkElement
    {
        element.Width = width;
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    /// <summary>
    /// The new member is appended at the end rather than sorted in, and is selected so it is
    /// visible at once. A cancelled child dialog leaves the list unchanged.
    /// </summary>
    private void AddTeamMember_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new ProjectTeamMemberDialog(_organisations, _roleTitles, _defaultOrganisation)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _viewModel.TeamMembers.Add(CreateTeamMemberEntry(dialog.TeamMember));
        _teamGrid.SelectedItem = _viewModel.TeamMembers[^1];
    }

    /// <summary>
    /// The child dialog receives a new ProjectTeamMember copied from the selected row, so
    /// cancelling leaves the row untouched.
    /// </summary>
    private void EditTeamMember_OnClick(object sender, RoutedEventArgs e)
    {
        if (_teamGrid.SelectedItem is not ProjectTeamMemberEntry selectedEntry)
        {
            MessageBox.Show(this, "Select a team member to edit.");
            return;
        }

        var dialog = new ProjectTeamMemberDialog(
            _organisations,
            _roleTitles,
            _defaultOrganisation,
            new ProjectTeamMember
            {
                Id = selectedEntry.Id,
                RoleTitle = selectedEntry.RoleTitle,
                Contact = selectedEntry.Contact,
                SendTaskAllocationEmails = selectedEntry.SendTaskAllocationEmails
            })
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The index is looked up again after the modal dialog closes. If the row is no longer in
        // the collection, the result is discarded.
        var index = _viewModel.TeamMembers.IndexOf(selectedEntry);
        if (index < 0)
        {
            return;
        }

        // Rows are init-only, so a new row is built and swapped in at the same index. The
        // collection then reports a replacement, and the grid redraws that row in place.
        var updated = CreateTeamMemberEntry(dialog.TeamMember);
        _viewModel.TeamMembers[index] = updated;
        _teamGrid.SelectedItem = updated;
    }

    private void RemoveTeamMember_OnClick(object sender, RoutedEventArgs e)
    {
        if (_teamGrid.SelectedItem is not ProjectTeamMemberEntry selectedEntry)
        {
            MessageBox.Show(this, "Select a team member to remove.");
            return;
        }

        _viewModel.TeamMembers.Remove(selectedEntry);
    }

    /// <summary>
    /// Turns members into display rows sorted by role title, then by contact display name, both
    /// without regard to case. ToList fixes the order once.
    /// </summary>
    private IEnumerable<ProjectTeamMemberEntry> BuildTeamMemberEntries(IEnumerable<ProjectTeamMember> teamMembers)
    {
        return teamMembers
            .Select(CreateTeamMemberEntry)
            .OrderBy(teamMember => teamMember.RoleTitle, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(teamMember => teamMember.ContactDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies the member's fields into a display row and resolves the organisation name from the
    /// dialog's organisation list.
    /// </summary>
    private ProjectTeamMemberEntry CreateTeamMemberEntry(ProjectTeamMember teamMember)
    {
        return new ProjectTeamMemberEntry
        {
            Id = teamMember.Id,
            RoleTitle = teamMember.RoleTitle,
            Contact = teamMember.Contact,
            SendTaskAllocationEmails = teamMember.SendTaskAllocationEmails,
            OrganisationName = ResolveOrganisationName(teamMember.Contact)
        };
    }

    /// <summary>
    /// Looks for the first organisation whose contacts include one with the same Id. It returns an
    /// empty string for no contact, and "Unavailable organisation" when no organisation lists the
    /// contact.
    /// </summary>
    private string ResolveOrganisationName(Contact? contact)
    {
        if (contact is null)
        {
            return string.Empty;
        }

        var organisation = _organisations.FirstOrDefault(organisation =>
            organisation.Contacts.Any(existing => existing.Id == contact.Id));

        return organisation?.Name ?? "Unavailable organisation";
    }

    /// <summary>
    /// Pairs the caption shown in the combo box with the unit it stands for.
    /// </summary>
    private sealed record DurationUnitOption(string Name, DurationUnit Value);

    /// <summary>
    /// A null Programme stands for the "(None)" choice, and TryAccept stores it as no programme.
    /// </summary>
    private sealed record ProgrammeOption(string Name, ProjectProgramme? Programme);

    /// <summary>
    /// An immutable display row for the team grid. ContactDisplayName and Email fall back to
    /// placeholder text when the contact is missing.
    /// </summary>
    private sealed class ProjectTeamMemberEntry
    {
        public required Guid Id { get; init; }
        public required string RoleTitle { get; init; }
        public Contact? Contact { get; init; }
        public required string OrganisationName { get; init; }
        public bool SendTaskAllocationEmails { get; init; }
        public string ContactDisplayName => Contact?.DisplayName ?? "(Missing contact)";
        public string Email => Contact?.Email ?? string.Empty;
    }

    /// <summary>
    /// Holds the editable state the controls bind to and performs validation and write-back in
    /// TryAccept. The Project is only changed when acceptance succeeds.
    /// </summary>
    private sealed class ProjectDialogViewModel : DialogViewModelBase
    {
        private readonly bool _isNewProject;
        private readonly IReadOnlyList<Organisation> _organisations;

        private readonly Project _project;

        private string _name;
        private string _description;
        private bool _active;
        private ProgrammeOption? _selectedProgrammeOption;
        private DateTime? _startDate;
        private string _durationText;
        private DurationUnitOption? _selectedDurationUnitOption;
        private string _projectFolder;
        /// <summary>
        /// The folder last derived from the name. The ProjectFolder setter compares user edits with
        /// it to tell a hand-picked folder from the generated one.
        /// </summary>
        private string? _generatedProjectFolder;
        /// <summary>
        /// True while the folder should keep following the name. It starts true only for new
        /// projects and becomes false once the user sets a different folder.
        /// </summary>
        private bool _isUsingGeneratedFolder;
        /// <summary>
        /// Set only while UpdateGeneratedProjectFolder assigns ProjectFolder itself, so that
        /// assignment is not treated as a user edit.
        /// </summary>
        private bool _suppressFolderChangeTracking;

        public ProjectDialogViewModel(
            Project? project,
            IEnumerable<ProjectProgramme>? programmes,
            IReadOnlyList<Organisation> organisations,
            string? defaultFolder)
        {
            _isNewProject = project is null;
            _organisations = organisations;
            _project = project ?? new Project();
            // DefaultFolder must be set before BuildProjectFolderFromName runs below, since that
            // method combines the name with it.
            DefaultFolder = BuildDefaultProjectFolder(defaultFolder);
            ProgrammeOptions = new ObservableCollection<ProgrammeOption>(BuildProgrammeOptions(programmes));
            DurationUnitOptions = new ObservableCollection<DurationUnitOption>(BuildDurationUnits());
            TeamMembers = new ObservableCollection<ProjectTeamMemberEntry>(
                BuildTeamMemberEntries(project?.TeamMembers ?? []));

            _name = project?.Name ?? string.Empty;
            _description = project?.Description ?? string.Empty;
            _active = project?.Active ?? true;
            // Programmes are matched by reference, so a project's programme is only preselected
            // when that same instance was passed in. Otherwise, and for a new project, whose null
            // programme matches the "(None)" option's null, the first option is chosen.
            _selectedProgrammeOption = ProgrammeOptions.FirstOrDefault(option => ReferenceEquals(option.Programme, project?.Programme))
                                       ?? ProgrammeOptions.First();
            _startDate = project?.StartDate?.ToDateTime(TimeOnly.MinValue);
            // Zero or negative durations show as empty. Others are formatted with at most two
            // decimals, so 2.5 shows "2.5" and 1.234 shows "1.23".
            _durationText = project is null || project.Duration <= 0
                ? string.Empty
                : project.Duration.ToString("0.##");
            // Defaults to Days. The project's unit must be Hours or Days, because First throws
            // when no option matches.
            _selectedDurationUnitOption = DurationUnitOptions.First(option =>
                option.Value == (project?.DurationUnit ?? DurationUnit.Days));
            _generatedProjectFolder = BuildProjectFolderFromName(_name);
            // In edit mode the folder also starts as the generated path, but with tracking off, so
            // later name changes do not move it.
            _projectFolder = _generatedProjectFolder!;
            _isUsingGeneratedFolder = _isNewProject;
        }

        public string DefaultFolder { get; }

        public ObservableCollection<ProgrammeOption> ProgrammeOptions { get; }

        public ObservableCollection<DurationUnitOption> DurationUnitOptions { get; }

        public ObservableCollection<ProjectTeamMemberEntry> TeamMembers { get; }

        public Project Project => _project;

        public string? AcceptedProjectFolder { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                // Only a real change to the name regenerates the folder, and only for new
                // projects.
                if (!SetProperty(ref _name, value))
                {
                    return;
                }

                if (_isNewProject)
                {
                    UpdateGeneratedProjectFolder();
                }
            }
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public bool Active
        {
            get => _active;
            set => SetProperty(ref _active, value);
        }

        public ProgrammeOption? SelectedProgrammeOption
        {
            get => _selectedProgrammeOption;
            set => SetProperty(ref _selectedProgrammeOption, value);
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        public string DurationText
        {
            get => _durationText;
            set => SetProperty(ref _durationText, value);
        }

        public DurationUnitOption? SelectedDurationUnitOption
        {
            get => _selectedDurationUnitOption;
            set => SetProperty(ref _selectedDurationUnitOption, value);
        }

        public string ProjectFolder
        {
            get => _projectFolder;
            set
            {
                if (!SetProperty(ref _projectFolder, value))
                {
                    return;
                }

                // A change that differs from the generated path, ignoring case, and does not come
                // from UpdateGeneratedProjectFolder counts as a manual choice. It stops the folder
                // from following the name.
                if (_isNewProject
                    && !_suppressFolderChangeTracking
                    && !string.Equals(ProjectFolder, _generatedProjectFolder, StringComparison.OrdinalIgnoreCase))
                {
                    _isUsingGeneratedFolder = false;
                }
            }
        }

        /// <summary>
        /// All checks run before any field of Project is touched, so a failed accept leaves the
        /// Project as it was. A blank duration is allowed and saved as 0, but text that does not
        /// parse or a negative number is refused.
        /// </summary>
        protected override bool TryAccept(out string? validationMessage)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                validationMessage = "Project name is required.";
                return false;
            }

            if (_isNewProject && string.IsNullOrWhiteSpace(ProjectFolder))
            {
                validationMessage = "Project folder is required.";
                return false;
            }

            var hasDuration = !string.IsNullOrWhiteSpace(DurationText);
            var duration = 0m;
            // Parsing uses the current culture, which matches how the constructor formatted the
            // existing value.
            if (hasDuration && !decimal.TryParse(DurationText, out duration))
            {
                validationMessage = "Project duration must be a valid number.";
                return false;
            }

            if (hasDuration && duration < 0)
            {
                validationMessage = "Project duration cannot be negative.";
                return false;
            }

            Project.Name = Name.Trim();
            Project.Description = Clean(Description);
            Project.Active = Active;
            Project.Programme = SelectedProgrammeOption?.Programme;
            Project.StartDate = StartDate.HasValue ? DateOnly.FromDateTime(StartDate.Value) : null;
            Project.Duration = hasDuration ? duration : 0;
            Project.DurationUnit = SelectedDurationUnitOption?.Value ?? DurationUnit.Days;
            // The team list is rebuilt from the rows and each new member points back to this
            // Project. Members removed in the dialog therefore disappear, while kept ones retain
            // their Id.
            Project.TeamMembers.Clear();
            foreach (var member in TeamMembers)
            {
                Project.TeamMembers.Add(new ProjectTeamMember
                {
                    Id = member.Id,
                    Project = Project,
                    RoleTitle = member.RoleTitle,
                    Contact = member.Contact,
                    SendTaskAllocationEmails = member.SendTaskAllocationEmails
                });
            }
            // In edit mode ProjectFolder still holds the generated path from the constructor, so a
            // value is recorded here as well.
            AcceptedProjectFolder = string.IsNullOrWhiteSpace(ProjectFolder) ? null : ProjectFolder.Trim();
            validationMessage = null;
            return true;
        }

        /// <summary>
        /// Falls back to DefaultFolder itself when the name yields no usable folder name. For
        /// example, an empty name gives "...\projects" and "Alpha" gives "...\projects\Alpha".
        /// </summary>
        private string BuildProjectFolderFromName(string? projectName)
        {
            var safeName = GetSafeFolderName(projectName);
            return string.IsNullOrWhiteSpace(safeName)
                ? DefaultFolder
                : Path.Combine(DefaultFolder, safeName);
        }

        /// <summary>
        /// Always recomputes the generated path. It only moves ProjectFolder when tracking is on,
        /// or when the folder still equals the previous generated path, ignoring case, which
        /// resumes tracking after the user typed that path back.
        /// </summary>
        private void UpdateGeneratedProjectFolder()
        {
            var previousGenerated = _generatedProjectFolder;
            _generatedProjectFolder = BuildProjectFolderFromName(Name);

            if (!_isUsingGeneratedFolder
                && !string.Equals(ProjectFolder, previousGenerated, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The try/finally clears the suppression flag even if a change notification throws, so
            // later user edits are still tracked.
            _suppressFolderChangeTracking = true;
            try
            {
                ProjectFolder = _generatedProjectFolder;
                _isUsingGeneratedFolder = true;
            }
            finally
            {
                _suppressFolderChangeTracking = false;
            }
        }

        /// <summary>
        /// Builds the initial rows for an existing project, sorted by role title and then by
        /// contact name, without regard to case.
        /// </summary>
        private IEnumerable<ProjectTeamMemberEntry> BuildTeamMemberEntries(IEnumerable<ProjectTeamMember> teamMembers)
        {
            return teamMembers
                .Select(CreateTeamMemberEntry)
                .OrderBy(teamMember => teamMember.RoleTitle, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(teamMember => teamMember.ContactDisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private ProjectTeamMemberEntry CreateTeamMemberEntry(ProjectTeamMember teamMember)
        {
            return new ProjectTeamMemberEntry
            {
                Id = teamMember.Id,
                RoleTitle = teamMember.RoleTitle,
                Contact = teamMember.Contact,
                SendTaskAllocationEmails = teamMember.SendTaskAllocationEmails,
                OrganisationName = ResolveOrganisationName(teamMember.Contact)
            };
        }

        /// <summary>
        /// Resolves a contact's organisation by matching contact Ids across the organisation list
        /// given to the view model. It returns an empty string for no contact and "Unavailable
        /// organisation" when no organisation contains the contact.
        /// </summary>
        private string ResolveOrganisationName(Contact? contact)
        {
            if (contact is null)
            {
                return string.Empty;
            }

            var organisation = _organisations.FirstOrDefault(organisation =>
                organisation.Contacts.Any(existing => existing.Id == contact.Id));

            return organisation?.Name ?? "Unavailable organisation";
        }
    }
}
