/*
 * Holds the application's user settings, each seeded with a default, and moves them to and from a
 * flat XML file. Load reads each element through a small typed reader. The reader falls back to
 * the default when the element is missing, unparsable or out of range, so a partial or hand-edited
 * file still yields a complete object. Save writes every property back, clamping integer settings,
 * normalising colours and the version tier, and passing the SMTP password through the Windows
 * data-protection API; Load reverses that. Priority definitions are a mutable list the caller
 * edits in place; Load replaces its contents and restores the built-in five when the file yields
 * none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ProjectManager.Models;

/// <summary>
/// Every property starts at its default, so new Parameters() is a usable configuration before any
/// load, and Load builds on the same defaults for each value it cannot read.
/// </summary>
public sealed class Parameters : EntityBase
{
    /// <summary>
    /// Raised only by the ApplicationVersion setter when the stored string changes under an ordinal
    /// comparison. During Load the value is set inside the object initializer, before any handler
    /// can subscribe, so loading never raises it.
    /// </summary>
    public event EventHandler? ApplicationVersionChanged;

    /// <summary>
    /// Names the folder used both under Documents for SavePath and under local application data for
    /// the parameter file.
    /// </summary>
    public const string ApplicationFolderName = "VALROVO-ProjectManager";
    public const string ParameterFileName = "parameters.xml";
    /// <summary>
    /// Column widths used when an element is missing or holds a value the matching reader rejects;
    /// task widths must be above zero to be accepted.
    /// </summary>
    public const double DefaultTaskNameWidth = 260;
    public const double DefaultTaskStatusWidth = 100;
    public const double DefaultTaskStartDateWidth = 120;
    public const double DefaultTaskDurationWidth = 90;
    public const double DefaultTaskDurationUnitWidth = 110;
    public const double DefaultTaskPriorityWidth = 80;
    public const double DefaultTaskMoscowWidth = 90;
    public const double DefaultTaskDueDateWidth = 120;
    public const double DefaultTaskAssignedWidth = 140;
    public const double DefaultTaskDescriptionWidth = 320;
    public const double DefaultTaskPredecessorsWidth = 240;
    public const double DefaultTreeViewLineHeight = 28;
    public const double DefaultTreeViewLineSpacing = 2;
    public const int DefaultProjectBackupRetentionCount = 10;
    /// <summary>
    /// Zero is a valid stored value here because the interval is read with ReadNonNegativeInt and
    /// saved with Math.Max(0, ...).
    /// </summary>
    public const int DefaultProjectBackupIntervalMinutes = 0;
    public const bool DefaultAssignSubtasksToParentAssignee = true;
    public const decimal DefaultTaskLeadTime = 7;
    public const DurationUnit DefaultTaskLeadTimeUnit = DurationUnit.Days;
    public const bool DefaultAutoSaveDirtyProjects = false;
    /// <summary>
    /// The auto-save interval is read with ReadPositiveInt and saved with Math.Max(1, ...), so a
    /// stored 0 loads back as this 10.
    /// </summary>
    public const int DefaultAutoSaveDirtyProjectIntervalMinutes = 10;
    public const int DefaultUpdateCheckIntervalDays = 7;
    public const bool DefaultPromptBeforeSavingProjects = true;
    public const bool DefaultMinimiseToTray = false;
    public const bool DefaultHideClosedTasks = false;
    public const bool DefaultSendTaskAllocationEmails = false;
    public const int DefaultSmtpPort = 587;
    public const string DefaultCompletedTaskColor = "#D3D3D3";
    public const string DefaultProgrammeOnScheduleColor = "#148070";
    public const string DefaultProgrammeOverScheduleColor = "#DC2626";
    /// <summary>
    /// Also the result of NormalizeApplicationVersion for any text that matches none of
    /// ApplicationVersionOptions.
    /// </summary>
    public const string DefaultApplicationVersion = "Free";
    /// <summary>
    /// The only tier strings Save writes and Load keeps; matching is case-insensitive, so a file
    /// holding business loads as Business.
    /// </summary>
    public static readonly IReadOnlyList<string> ApplicationVersionOptions = ["Free", "Subscription", "Business", "Enterprise"];

    /// <summary>
    /// Initialised per instance from the user's Documents folder; Save creates this directory each
    /// time it runs.
    /// </summary>
    public string SavePath { get; set; } = GetDefaultSavePath();
    public string ThemeName { get; set; } = "Classic Blue";
    public string FavoriteMainView { get; set; } = "Projects";
    public double TaskNameWidth { get; set; } = DefaultTaskNameWidth;
    public double TaskStatusWidth { get; set; } = DefaultTaskStatusWidth;
    public double TaskStartDateWidth { get; set; } = DefaultTaskStartDateWidth;
    public double TaskDurationWidth { get; set; } = DefaultTaskDurationWidth;
    public double TaskDurationUnitWidth { get; set; } = DefaultTaskDurationUnitWidth;
    public double TaskPriorityWidth { get; set; } = DefaultTaskPriorityWidth;
    public double TaskMoscowWidth { get; set; } = DefaultTaskMoscowWidth;
    public double TaskDueDateWidth { get; set; } = DefaultTaskDueDateWidth;
    public double TaskAssignedWidth { get; set; } = DefaultTaskAssignedWidth;
    public double TaskDescriptionWidth { get; set; } = DefaultTaskDescriptionWidth;
    public double TaskPredecessorsWidth { get; set; } = DefaultTaskPredecessorsWidth;
    public double TreeViewLineHeight { get; set; } = DefaultTreeViewLineHeight;
    public double TreeViewLineSpacing { get; set; } = DefaultTreeViewLineSpacing;
    public int ProjectBackupRetentionCount { get; set; } = DefaultProjectBackupRetentionCount;
    public int ProjectBackupIntervalMinutes { get; set; } = DefaultProjectBackupIntervalMinutes;
    public bool AssignSubtasksToParentAssignee { get; set; } = DefaultAssignSubtasksToParentAssignee;
    public decimal DefaultTaskLeadTimeValue { get; set; } = DefaultTaskLeadTime;
    public DurationUnit DefaultTaskLeadTimeUnitValue { get; set; } = DefaultTaskLeadTimeUnit;
    public bool AutoSaveDirtyProjects { get; set; } = DefaultAutoSaveDirtyProjects;
    public int AutoSaveDirtyProjectIntervalMinutes { get; set; } = DefaultAutoSaveDirtyProjectIntervalMinutes;
    public int UpdateCheckIntervalDays { get; set; } = DefaultUpdateCheckIntervalDays;
    /// <summary>
    /// Null until a check is recorded; Save writes it in round-trip UTC form, and writes an empty
    /// element when it is null.
    /// </summary>
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string ApplicationVersion
    {
        get => _applicationVersion;
        // The setter stores the value exactly as given, without normalising it; only Load and Save
        // map it onto ApplicationVersionOptions. Setting free while Free is stored still counts as
        // a change and raises the event, because the comparison is ordinal.
        set
        {
            if (string.Equals(_applicationVersion, value, StringComparison.Ordinal))
            {
                return;
            }

            _applicationVersion = value;
            ApplicationVersionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    
    private string _applicationVersion = DefaultApplicationVersion;
    public bool PromptBeforeSavingProjects { get; set; } = DefaultPromptBeforeSavingProjects;
    public bool MinimiseToTray { get; set; } = DefaultMinimiseToTray;
    public bool HideClosedTasks { get; set; } = DefaultHideClosedTasks;
    public bool SendTaskAllocationEmails { get; set; } = DefaultSendTaskAllocationEmails;
    /// <summary>
    /// SMTP text settings are trimmed on Save but not on Load; a whitespace-only value loads as an
    /// empty string through NullIfEmpty.
    /// </summary>
    public string SmtpHost { get; set; } = string.Empty;
    /// <summary>
    /// Save floors the port at 1 and Load rejects values that are not positive, falling back to
    /// 587.
    /// </summary>
    public int SmtpPort { get; set; } = DefaultSmtpPort;
    public bool SmtpEnableSsl { get; set; } = true;
    public string SmtpUsername { get; set; } = string.Empty;
    /// <summary>
    /// Kept in memory as plain text; on disk it lives in the SmtpPasswordProtected element written
    /// by Protect and read by Unprotect.
    /// </summary>
    public string SmtpPassword { get; set; } = string.Empty;
    public string SmtpFromAddress { get; set; } = string.Empty;
    public string SmtpTestRecipient { get; set; } = string.Empty;
    public string CompletedTaskColor { get; set; } = DefaultCompletedTaskColor;
    public string ProgrammeOnScheduleColor { get; set; } = DefaultProgrammeOnScheduleColor;
    public string ProgrammeOverScheduleColor { get; set; } = DefaultProgrammeOverScheduleColor;
    /// <summary>
    /// Get-only, so callers edit this list in place rather than replacing it; it starts with the
    /// five built-in priorities.
    /// </summary>
    public List<TaskPriorityDefinition> TaskPriorityDefinitions { get; } = CreateDefaultTaskPriorityDefinitions();
    public Guid? CurrentUserContactId { get; set; }
    public string? CurrentUserContactName { get; set; }
    public Guid? DefaultProjectTeamOrganisationId { get; set; }
    public string? DefaultProjectTeamOrganisationName { get; set; }

    /// <summary>
    /// Returns a defaulted instance when the file does not exist. Malformed XML is not caught here,
    /// so the exception from XDocument.Load reaches the caller, and a document whose root is not
    /// Parameters raises InvalidDataException.
    /// </summary>
    public static Parameters Load(string path)
    {
        if (!File.Exists(path))
        {
            return new Parameters { SavePath = GetDefaultSavePath() };
        }

        var document = XDocument.Load(path);
        var root = document.Element("Parameters")
            ?? throw new InvalidDataException("Parameters root element is missing.");
        // A missing, empty or whitespace-only SavePath falls back to the Documents default rather
        // than an empty path.
        var savePath = (string?)root.Element("SavePath");
        // Each property goes through a reader that checks its range. For example, a TaskNameWidth
        // of -5 fails ReadWidth's width > 0 test and yields 260, while a TreeViewLineSpacing of 0
        // passes ReadNonNegativeWidth and is kept. For ThemeName and FavoriteMainView the cast to
        // string? yields null only for an absent element, so ?? supplies the default only then.
        var parameters = new Parameters
        {
            SavePath = string.IsNullOrWhiteSpace(savePath) ? GetDefaultSavePath() : savePath,
            ApplicationVersion = ReadApplicationVersion(root),
            ThemeName = (string?)root.Element("ThemeName") ?? "Classic Blue",
            FavoriteMainView = (string?)root.Element("FavoriteMainView") ?? "Projects",
            TaskNameWidth = ReadWidth(root, "TaskNameWidth", DefaultTaskNameWidth),
            TaskStatusWidth = ReadWidth(root, "TaskStatusWidth", DefaultTaskStatusWidth),
            TaskStartDateWidth = ReadWidth(root, "TaskStartDateWidth", DefaultTaskStartDateWidth),
            TaskDurationWidth = ReadWidth(root, "TaskDurationWidth", DefaultTaskDurationWidth),
            TaskDurationUnitWidth = ReadWidth(root, "TaskDurationUnitWidth", DefaultTaskDurationUnitWidth),
            TaskPriorityWidth = ReadWidth(root, "TaskPriorityWidth", DefaultTaskPriorityWidth),
            TaskMoscowWidth = ReadWidth(root, "TaskMoscowWidth", DefaultTaskMoscowWidth),
            TaskDueDateWidth = ReadWidth(root, "TaskDueDateWidth", DefaultTaskDueDateWidth),
            TaskAssignedWidth = ReadWidth(root, "TaskAssignedWidth", DefaultTaskAssignedWidth),
            TaskDescriptionWidth = ReadWidth(root, "TaskDescriptionWidth", DefaultTaskDescriptionWidth),
            TaskPredecessorsWidth = ReadWidth(root, "TaskPredecessorsWidth", DefaultTaskPredecessorsWidth),
            TreeViewLineHeight = ReadWidth(root, "TreeViewLineHeight", DefaultTreeViewLineHeight),
            TreeViewLineSpacing = ReadNonNegativeWidth(root, "TreeViewLineSpacing", DefaultTreeViewLineSpacing),
            ProjectBackupRetentionCount = ReadPositiveInt(root, "ProjectBackupRetentionCount", DefaultProjectBackupRetentionCount),
            ProjectBackupIntervalMinutes = ReadNonNegativeInt(root, "ProjectBackupIntervalMinutes", DefaultProjectBackupIntervalMinutes),
            AssignSubtasksToParentAssignee = ReadBool(root, "AssignSubtasksToParentAssignee", DefaultAssignSubtasksToParentAssignee),
            DefaultTaskLeadTimeValue = ReadNonNegativeDecimal(root, "DefaultTaskLeadTimeValue", DefaultTaskLeadTime),
            DefaultTaskLeadTimeUnitValue = ReadDurationUnit(root, "DefaultTaskLeadTimeUnitValue", DefaultTaskLeadTimeUnit),
            AutoSaveDirtyProjects = ReadBool(root, "AutoSaveDirtyProjects", DefaultAutoSaveDirtyProjects),
            AutoSaveDirtyProjectIntervalMinutes = ReadPositiveInt(root, "AutoSaveDirtyProjectIntervalMinutes", DefaultAutoSaveDirtyProjectIntervalMinutes),
            UpdateCheckIntervalDays = ReadNonNegativeInt(root, "UpdateCheckIntervalDays", DefaultUpdateCheckIntervalDays),
            LastUpdateCheckUtc = ReadNullableUtcDateTime(root, "LastUpdateCheckUtc"),
            PromptBeforeSavingProjects = ReadBool(root, "PromptBeforeSavingProjects", DefaultPromptBeforeSavingProjects),
            MinimiseToTray = ReadBool(root, "MinimiseToTray", DefaultMinimiseToTray),
            HideClosedTasks = ReadBool(root, "HideClosedTasks", DefaultHideClosedTasks),
            SendTaskAllocationEmails = ReadBool(root, "SendTaskAllocationEmails", DefaultSendTaskAllocationEmails),
            SmtpHost = NullIfEmpty((string?)root.Element("SmtpHost")) ?? string.Empty,
            SmtpPort = ReadPositiveInt(root, "SmtpPort", DefaultSmtpPort),
            SmtpEnableSsl = ReadBool(root, "SmtpEnableSsl", true),
            SmtpUsername = NullIfEmpty((string?)root.Element("SmtpUsername")) ?? string.Empty,
            SmtpPassword = Unprotect((string?)root.Element("SmtpPasswordProtected")),
            SmtpFromAddress = NullIfEmpty((string?)root.Element("SmtpFromAddress")) ?? string.Empty,
            SmtpTestRecipient = NullIfEmpty((string?)root.Element("SmtpTestRecipient")) ?? string.Empty,
            CompletedTaskColor = ReadColor(root, "CompletedTaskColor", DefaultCompletedTaskColor),
            ProgrammeOnScheduleColor = ReadColor(root, "ProgrammeOnScheduleColor", DefaultProgrammeOnScheduleColor),
            ProgrammeOverScheduleColor = ReadColor(root, "ProgrammeOverScheduleColor", DefaultProgrammeOverScheduleColor),
            CurrentUserContactId = ReadNullableGuid(root, "CurrentUserContactId"),
            CurrentUserContactName = NullIfEmpty((string?)root.Element("CurrentUserContactName")),
            DefaultProjectTeamOrganisationId = ReadNullableGuid(root, "DefaultProjectTeamOrganisationId"),
            DefaultProjectTeamOrganisationName = NullIfEmpty((string?)root.Element("DefaultProjectTeamOrganisationName"))
        };

        // The initializer already filled the list with the defaults, so it is cleared first;
        // otherwise the file's definitions would be appended after them.
        parameters.TaskPriorityDefinitions.Clear();
        parameters.TaskPriorityDefinitions.AddRange(ReadTaskPriorityDefinitions(root));
        // If the file has no TaskPriorities element, or every entry was rejected, the built-in
        // five are restored, so the list is never empty after a load.
        if (parameters.TaskPriorityDefinitions.Count == 0)
        {
            parameters.TaskPriorityDefinitions.AddRange(CreateDefaultTaskPriorityDefinitions());
        }

        return parameters;
    }

    /// <summary>
    /// Writes every property in a fixed element order, replacing the file at path. Values are
    /// clamped or normalised on the way out, so the file may differ from memory: a
    /// ProjectBackupRetentionCount of 0 is written as 1, and a colour that normalises to empty is
    /// written as its default.
    /// </summary>
    public void Save(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // Path.GetDirectoryName returns null for a root path, and the application base directory
        // is then passed instead.
        Directory.CreateDirectory(directory ?? AppContext.BaseDirectory);
        // SavePath is created even though this method writes nothing into it, so the folder exists
        // once settings have been saved.
        Directory.CreateDirectory(SavePath);
        // Doubles and the lead time are formatted with the invariant culture, which the readers
        // also parse with, so the file reads back on any machine locale. Bools and the enum go
        // through XElement's own conversion, which bool.TryParse and the case-insensitive
        // Enum.TryParse read back. Priorities are written sorted by Value with colours normalised;
        // duplicates are not removed here, but Load keeps only the first of each value.
        var document = new XDocument(
            new XElement("Parameters",
                XmlFileVersion.CreateAttributes(),
                new XElement("SavePath", SavePath),
                new XElement("ApplicationVersion", NormalizeApplicationVersion(ApplicationVersion)),
                new XElement("ThemeName", ThemeName),
                new XElement("FavoriteMainView", FavoriteMainView),
                new XElement("TaskNameWidth", TaskNameWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskStatusWidth", TaskStatusWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskStartDateWidth", TaskStartDateWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskDurationWidth", TaskDurationWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskDurationUnitWidth", TaskDurationUnitWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskPriorityWidth", TaskPriorityWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskMoscowWidth", TaskMoscowWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskDueDateWidth", TaskDueDateWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskAssignedWidth", TaskAssignedWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskDescriptionWidth", TaskDescriptionWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TaskPredecessorsWidth", TaskPredecessorsWidth.ToString(CultureInfo.InvariantCulture)),
                new XElement("TreeViewLineHeight", TreeViewLineHeight.ToString(CultureInfo.InvariantCulture)),
                new XElement("TreeViewLineSpacing", TreeViewLineSpacing.ToString(CultureInfo.InvariantCulture)),
                new XElement("ProjectBackupRetentionCount", Math.Max(1, ProjectBackupRetentionCount)),
                new XElement("ProjectBackupIntervalMinutes", Math.Max(0, ProjectBackupIntervalMinutes)),
                new XElement("AssignSubtasksToParentAssignee", AssignSubtasksToParentAssignee),
                new XElement("DefaultTaskLeadTimeValue", Math.Max(0m, DefaultTaskLeadTimeValue).ToString(CultureInfo.InvariantCulture)),
                new XElement("DefaultTaskLeadTimeUnitValue", DefaultTaskLeadTimeUnitValue),
                new XElement("AutoSaveDirtyProjects", AutoSaveDirtyProjects),
                new XElement("AutoSaveDirtyProjectIntervalMinutes", Math.Max(1, AutoSaveDirtyProjectIntervalMinutes)),
                new XElement("UpdateCheckIntervalDays", Math.Max(0, UpdateCheckIntervalDays)),
                new XElement("LastUpdateCheckUtc", LastUpdateCheckUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? string.Empty),
                new XElement("PromptBeforeSavingProjects", PromptBeforeSavingProjects),
                new XElement("MinimiseToTray", MinimiseToTray),
                new XElement("HideClosedTasks", HideClosedTasks),
                new XElement("SendTaskAllocationEmails", SendTaskAllocationEmails),
                new XElement("SmtpHost", SmtpHost.Trim()),
                new XElement("SmtpPort", Math.Max(1, SmtpPort)),
                new XElement("SmtpEnableSsl", SmtpEnableSsl),
                new XElement("SmtpUsername", SmtpUsername.Trim()),
                new XElement("SmtpPasswordProtected", Protect(SmtpPassword)),
                new XElement("SmtpFromAddress", SmtpFromAddress.Trim()),
                new XElement("SmtpTestRecipient", SmtpTestRecipient.Trim()),
                new XElement("CompletedTaskColor", ReadColorValue(CompletedTaskColor, DefaultCompletedTaskColor)),
                new XElement("ProgrammeOnScheduleColor", ReadColorValue(ProgrammeOnScheduleColor, DefaultProgrammeOnScheduleColor)),
                new XElement("ProgrammeOverScheduleColor", ReadColorValue(ProgrammeOverScheduleColor, DefaultProgrammeOverScheduleColor)),
                new XElement("CurrentUserContactId", CurrentUserContactId?.ToString() ?? string.Empty),
                new XElement("CurrentUserContactName", CurrentUserContactName ?? string.Empty),
                new XElement("DefaultProjectTeamOrganisationId", DefaultProjectTeamOrganisationId?.ToString() ?? string.Empty),
                new XElement("DefaultProjectTeamOrganisationName", DefaultProjectTeamOrganisationName ?? string.Empty),
                new XElement("TaskPriorities", TaskPriorityDefinitions
                    .OrderBy(definition => definition.Value)
                    .Select(definition => new XElement("TaskPriority",
                        new XElement("Value", definition.Value),
                        new XElement("Name", definition.Name),
                        new XElement("Color", TaskPriorityColor.Normalize(definition.Color))))))
        );

        document.Save(path);
    }

    /// <summary>
    /// Resolved from the current user's Documents folder on each call.
    /// </summary>
    public static string GetDefaultSavePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ApplicationFolderName);

    /// <summary>
    /// The parameter file lives under local application data, apart from SavePath, so changing
    /// SavePath does not move the settings file.
    /// </summary>
    public static string GetDefaultParameterFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationFolderName, ParameterFileName);

    /// <summary>
    /// Accepts only values above zero; a missing element, unparsable text, 0 or a negative number
    /// returns the fallback. NumberStyles.Float takes forms such as 1.5e2 but not thousands
    /// separators.
    /// </summary>
    private static double ReadWidth(XElement root, string elementName, double fallback) =>
        double.TryParse((string?)root.Element(elementName), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width > 0
            ? width
            : fallback;

    /// <summary>
    /// Same as ReadWidth, except that 0 is accepted, so a line spacing of 0 survives a round trip.
    /// </summary>
    private static double ReadNonNegativeWidth(XElement root, string elementName, double fallback) =>
        double.TryParse((string?)root.Element(elementName), NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width >= 0
            ? width
            : fallback;

    /// <summary>
    /// Returns the fallback unless the text is an integer greater than zero.
    /// ReadTaskPriorityDefinitions calls it with a fallback of 0, so an invalid Value becomes 0 and
    /// is filtered out.
    /// </summary>
    private static int ReadPositiveInt(XElement root, string elementName, int fallback) =>
        int.TryParse((string?)root.Element(elementName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : fallback;

    /// <summary>
    /// Accepts 0 as well as positive integers; used for the backup interval and the update-check
    /// interval, which Save also floors at 0 rather than 1.
    /// </summary>
    private static int ReadNonNegativeInt(XElement root, string elementName, int fallback) =>
        int.TryParse((string?)root.Element(elementName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
            ? value
            : fallback;

    /// <summary>
    /// RoundtripKind keeps the Z of the O format written by Save, so a saved value parses as UTC
    /// and ToUniversalTime leaves it unchanged. Text without an offset parses as unspecified, and
    /// ToUniversalTime then treats it as local time. The empty element written for null fails
    /// TryParse and yields null.
    /// </summary>
    private static DateTime? ReadNullableUtcDateTime(XElement root, string elementName) =>
        DateTime.TryParse(
            (string?)root.Element(elementName),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var value)
            ? value.ToUniversalTime()
            : null;

    /// <summary>
    /// NumberStyles.Number allows a decimal point and thousands separators but not exponents;
    /// negative values fall back.
    /// </summary>
    private static decimal ReadNonNegativeDecimal(XElement root, string elementName, decimal fallback) =>
        decimal.TryParse((string?)root.Element(elementName), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value >= 0
            ? value
            : fallback;

    /// <summary>
    /// The true argument ignores case, so days and Days both parse to the same member.
    /// </summary>
    private static DurationUnit ReadDurationUnit(XElement root, string elementName, DurationUnit fallback) =>
        Enum.TryParse((string?)root.Element(elementName), true, out DurationUnit value)
            ? value
            : fallback;

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so the true and false that Save
    /// writes read back; anything else, such as 1 or yes, gives the fallback.
    /// </summary>
    private static bool ReadBool(XElement root, string elementName, bool fallback) =>
        bool.TryParse((string?)root.Element(elementName), out var value) ? value : fallback;

    private static string ReadApplicationVersion(XElement root) =>
        NormalizeApplicationVersion((string?)root.Element("ApplicationVersion"));

    /// <summary>
    /// Compares the text with each option in the current culture, ignoring case, and returns the
    /// option's own spelling; null or unmatched text gives Free.
    /// </summary>
    private static string NormalizeApplicationVersion(string? value) =>
        ApplicationVersionOptions.FirstOrDefault(option => string.Equals(option, value, StringComparison.CurrentCultureIgnoreCase))
        ?? DefaultApplicationVersion;

    private static string ReadColor(XElement root, string elementName, string fallback) =>
        ReadColorValue((string?)root.Element(elementName), fallback);

    /// <summary>
    /// The fallback is used when TaskPriorityColor.Normalize returns an empty string. Save passes
    /// its values through here too, so a colour that normalises to empty is replaced on disk.
    /// </summary>
    private static string ReadColorValue(string? value, string fallback)
    {
        var normalized = TaskPriorityColor.Normalize(value);
        return normalized.Length > 0 ? normalized : fallback;
    }

    /// <summary>
    /// An empty element, which Save writes for a null id, fails to parse and comes back as null.
    /// </summary>
    private static Guid? ReadNullableGuid(XElement root, string elementName) =>
        Guid.TryParse((string?)root.Element(elementName), out var value) ? value : null;

    /// <summary>
    /// Whitespace-only text counts as empty; callers that add ?? string.Empty turn it into an empty
    /// string.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Encrypts the UTF-8 bytes with the Windows data-protection API under the current user scope
    /// and returns Base64 text for the XML element. An empty password is written as an empty
    /// element. If encryption throws a CryptographicException, the element is also written empty,
    /// and the next Load returns an empty password.
    /// </summary>
    private static string Protect(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        try
        {
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reverses Protect: it decodes the Base64 text, then decrypts it under the current user's
    /// scope. Text that is not Base64, or that this user cannot decrypt, such as a file copied from
    /// another account, gives an empty password instead of an exception.
    /// </summary>
    private static string Unprotect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
        catch (CryptographicException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds definitions from TaskPriority children, dropping any whose Value is not a positive
    /// integer or whose Name is blank. Among entries that share a Value, GroupBy keeps document
    /// order, so the first one wins. For example, entries 2 A, 2 B and 1 C yield C at 1, then A at
    /// 2. A missing TaskPriorities element gives an empty list, which Load replaces with the
    /// defaults.
    /// </summary>
    private static List<TaskPriorityDefinition> ReadTaskPriorityDefinitions(XElement root)
    {
        var element = root.Element("TaskPriorities");
        return element is null
            ? []
            : element.Elements("TaskPriority")
                .Select(element => new TaskPriorityDefinition
                {
                    Value = ReadPositiveInt(element, "Value", 0),
                    Name = (string?)element.Element("Name") ?? string.Empty,
                    Color = TaskPriorityColor.Normalize((string?)element.Element("Color"))
                })
                .Where(definition => definition.Value > 0 && !string.IsNullOrWhiteSpace(definition.Name))
                .GroupBy(definition => definition.Value)
                .Select(group => group.First())
                .OrderBy(definition => definition.Value)
                .ToList();
    }

    /// <summary>
    /// Creates new objects on each call, so the property initializer and Load never share
    /// instances. The Urgent colour reuses the over-schedule default constant.
    /// </summary>
    private static List<TaskPriorityDefinition> CreateDefaultTaskPriorityDefinitions() =>
    [
        new() { Value = 1, Name = "Low", Color = "#6B7280" },
        new() { Value = 2, Name = "Medium", Color = "#2563EB" },
        new() { Value = 3, Name = "High", Color = "#D97706" },
        new() { Value = 4, Name = "Urgent", Color = DefaultProgrammeOverScheduleColor },
        new() { Value = 5, Name = "Critical", Color = "#7F1D1D" }
    ];
}
