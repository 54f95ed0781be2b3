/*
 * Sends task-related email over SMTP with MailKit. QueueNotification checks the feature flag, the
 * settings and the recipient, builds an HTML message from the task, and hands it to
 * SendNotificationAsync without waiting; that method sends the message and then records and saves
 * an audit entry. SendTestEmailAsync sends a plain-text message through the same SendAsync path,
 * but its failures reach the caller. Settings are read from Parameters on each call, and each send
 * opens, authenticates, sends on and closes its own SmtpClient.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ProjectManager.Models;

namespace ProjectManager.Services;

public static class TaskAllocationEmailService
{
    public static void QueueNotification(
        Parameters parameters,
        ProjectTask task,
        TaskEmailNotificationKind kind)
    {
        // No email is sent unless the feature is on, the SMTP settings are valid, the task has an
        // assignee with an email address, that contact is a team member who has allocation emails
        // enabled, and the address parses as a mailbox.
        if (!parameters.SendTaskAllocationEmails ||
            !TryCreateSettings(parameters, out SmtpSettings settings) ||
            task.AssignedTo is not { } assignee ||
            assignee.Email is not { } recipient ||
            !task.Project.TeamMembers.Any(member =>
                member.Contact?.Id == assignee.Id &&
                member.SendTaskAllocationEmails) ||
            !MailboxAddress.TryParse(recipient, out _))
        {
            return;
        }

        // The message, including every field in its body, is built here on the caller's thread
        // before sending starts, so it reflects the task as it is at the time of this call.
        MimeMessage message = BuildTaskNotification(
            settings.FromAddress,
            task,
            assignee,
            recipient,
            kind);

        // The returned task is discarded, so this method returns without waiting for delivery;
        // SendNotificationAsync catches and logs send, audit and save failures itself.
        _ = SendNotificationAsync(settings, message, task, kind);
    }

    public static async Task SendTestEmailAsync(
        Parameters parameters,
        string recipient)
    {
        // QueueNotification skips bad input silently, but the test path throws
        // InvalidOperationException with a message for the user, and SMTP failures from SendAsync
        // also propagate.
        if (!TryCreateSettings(parameters, out SmtpSettings settings))
        {
            throw new InvalidOperationException(
                "Enter a valid SMTP server, port, and from address before sending a test email.");
        }

        if (!MailboxAddress.TryParse(recipient, out MailboxAddress? recipientAddress))
        {
            throw new InvalidOperationException("Enter a valid test recipient email address.");
        }

        MimeMessage message = new();
        message.From.Add(MailboxAddress.Parse(settings.FromAddress));
        message.To.Add(recipientAddress);
        message.Subject = "Project Manager SMTP test";
        message.Body = new TextPart("plain")
        {
            Text = "This confirms that the Project Manager SMTP settings can send email."
        };

        await SendAsync(settings, message);
    }

    private static async Task SendNotificationAsync(
        SmtpSettings settings,
        MimeMessage message,
        ProjectTask task,
        TaskEmailNotificationKind kind)
    {
        // The audit entry is recorded and saved only after SendAsync completes; if sending throws,
        // no audit entry is written and the exception is logged instead.
        try
        {
            await SendAsync(settings, message);
            ProjectAuditLog.RecordTaskEvent(task.Project, task, GetAuditAction(kind));
            XmlDataStore.SaveProjectAuditEntries(task.Project);
        }
        catch (Exception ex)
        {
            ErrorLogService.Log(ex, "Failed to send task notification email", null);
        }
    }

    private static async Task SendAsync(SmtpSettings settings, MimeMessage message)
    {
        using SmtpClient client = new();
        client.ServerCertificateValidationCallback = IsAcceptableServerCertificate;
        // With SSL enabled, port 465 encrypts from the start and any other port, such as 587,
        // upgrades a plain connection with STARTTLS; with SSL off, no TLS is requested.
        SecureSocketOptions secureSocket = settings.EnableSsl
            ? settings.Port == 465
                ? SecureSocketOptions.SslOnConnect
                : SecureSocketOptions.StartTls
            : SecureSocketOptions.None;

        await client.ConnectAsync(settings.Host, settings.Port, secureSocket);

        // Authentication happens only when a username is set; the username was trimmed in
        // TryCreateSettings but the password is passed as entered.
        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            await client.AuthenticateAsync(settings.Username, settings.Password);
        }

        await client.SendAsync(message);
        // Passing true sends QUIT before closing; the using declaration disposes the client even
        // if an earlier step throws.
        await client.DisconnectAsync(true);
    }

    private static bool IsAcceptableServerCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // Otherwise the certificate and the chain must both be present, chain errors must be the
        // only reported error (a name mismatch rejects it), and every chain status must be no
        // error or an unknown or offline revocation check; a chain reporting UntrustedRoot is
        // rejected.
        return certificate is not null &&
            chain is not null &&
            (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 &&
            chain.ChainStatus.All(status =>
                status.Status is X509ChainStatusFlags.NoError or
                    X509ChainStatusFlags.RevocationStatusUnknown or
                    X509ChainStatusFlags.OfflineRevocation);
    }

    /// <summary>
    /// Trims the host, the username and the from address, then accepts the settings only with a
    /// non-blank host, a port from 1 to 65,535 and a from address that parses; the out value is set
    /// even when false is returned.
    /// </summary>
    private static bool TryCreateSettings(
        Parameters parameters,
        out SmtpSettings settings)
    {
        settings = new SmtpSettings(
            parameters.SmtpHost.Trim(),
            parameters.SmtpPort,
            parameters.SmtpEnableSsl,
            parameters.SmtpUsername.Trim(),
            parameters.SmtpPassword,
            parameters.SmtpFromAddress.Trim());

        return !string.IsNullOrWhiteSpace(settings.Host) &&
            settings.Port is > 0 and <= 65_535 &&
            MailboxAddress.TryParse(settings.FromAddress, out _);
    }

    private static MimeMessage BuildTaskNotification(
        string fromAddress,
        ProjectTask task,
        Contact assignee,
        string recipient,
        TaskEmailNotificationKind kind)
    {
        MimeMessage message = new();
        message.From.Add(MailboxAddress.Parse(fromAddress));
        message.To.Add(MailboxAddress.Parse(recipient));
        // The label is lower-cased, so Reassigned gives "Task reassigned: " followed by the task
        // name.
        message.Subject = $"Task {GetEventLabel(kind).ToLowerInvariant()}: {task.Name}";
        message.Body = new TextPart("html")
        {
            Text = BuildHtmlBody(task, assignee, kind)
        };

        return message;
    }

    /// <summary>
    /// Renders the task as fixed label/value rows in an inline-styled HTML table; every text value
    /// goes through Encode before it is placed in the markup.
    /// </summary>
    private static string BuildHtmlBody(
        ProjectTask task,
        Contact assignee,
        TaskEmailNotificationKind kind)
    {
        (string Label, string Value)[] rows =
        [
            ("Project", task.Project.Name),
            ("Project ID", task.Project.Id.ToString()),
            ("Task", task.Name),
            ("Task ID", task.Id.ToString()),
            ("Task Type", task.TaskType.ToString()),
            ("WBS", task.Wbs),
            ("Description", task.Description ?? string.Empty),
            ("Note", TaskNoteRichTextService.ExtractPlainText(task.NoteContent)),
            ("Status", task.Status?.Name ?? string.Empty),
            ("Category", task.Category?.Name ?? string.Empty),
            ("Budget Category", task.BudgetCategory?.Name ?? string.Empty),
            ("Budget Item", task.BudgetItem?.Description ?? string.Empty),
            ("Priority", task.Priority.ToString()),
            ("MoSCoW", task.Moscow.ToString()),
            ("Start Date", FormatDate(task.StartDate)),
            ("Finish Date", FormatDate(task.FinishDate)),
            ("Anticipated Start", FormatDate(task.AnticipatedStartDate)),
            ("Anticipated End", FormatDate(task.AnticipatedEndDate)),
            ("Start Date Calculation", task.StartDateCalculationDetails),
            ("Duration", $"{task.Duration:0.##} {task.DurationUnit}"),
            ("Assigned To", task.AssignedTo?.DisplayName ?? string.Empty),
            ("Completed", task.IsCompleted ? "Yes" : "No"),
            ("Parent Task", task.ParentTask?.Name ?? string.Empty),
            ("Predecessors", string.Join(", ", task.Predecessors.Select(predecessor => predecessor.Name))),
            ("Gantt Bar Colour", task.GanttBarColor)
        ];

        // Each label becomes a th cell and each value a td cell. Duration was formatted with 0.##,
        // so 2.5 shows as 2.5, 3 as 3 and 1.234 as 1.23, followed by the unit.
        string table = string.Join(
            string.Empty,
            rows.Select(row =>
                $"<tr><th>{Encode(row.Label)}</th><td>{Encode(row.Value)}</td></tr>"));

        // In a $$ raw string, single braces are literal and only double-braced expressions are
        // interpolated.
        return $$"""
        <!DOCTYPE html>
        <html><body style="margin:0;background:#f3f4f6;font-family:Segoe UI,Arial,sans-serif;color:#1f2937;">
        <div style="max-width:720px;margin:24px auto;background:#ffffff;border:1px solid #d1d5db;">
          <div style="padding:20px 24px;background:#1d4ed8;color:#ffffff;"><div style="font-size:20px;font-weight:600;">Task {{Encode(GetEventLabel(kind))}}</div><div style="margin-top:4px;">{{Encode(task.Name)}}</div></div>
          <div style="padding:24px;"><p>Hello {{Encode(assignee.DisplayName)}},</p><p>This task has been {{Encode(GetEventLabel(kind).ToLowerInvariant())}}.</p>
          <table style="border-collapse:collapse;width:100%;font-size:14px;">{{table}}</table></div>
        </div></body></html>
        """;
    }

    /// <summary>
    /// Encodes first and only then turns line breaks into &lt;br/&gt;, so the inserted tags are not
    /// escaped; CRLF is replaced before LF so that one Windows line ending gives one break rather
    /// than two.
    /// </summary>
    private static string Encode(string? value) =>
        WebUtility.HtmlEncode(value ?? string.Empty).Replace("\r\n", "<br/>").Replace("\n", "<br/>");

    /// <summary>
    /// The abbreviated month name follows the current culture; a missing date leaves the cell
    /// empty.
    /// </summary>
    private static string FormatDate(DateOnly? value) => value?.ToString("dd MMM yyyy") ?? string.Empty;

    /// <summary>
    /// Any kind not listed here is labelled Updated.
    /// </summary>
    private static string GetEventLabel(TaskEmailNotificationKind kind) => kind switch
    {
        TaskEmailNotificationKind.Allocated => "Allocated",
        TaskEmailNotificationKind.Reassigned => "Reassigned",
        TaskEmailNotificationKind.Completed => "Completed",
        TaskEmailNotificationKind.Reopened => "Reopened",
        TaskEmailNotificationKind.Deleted => "Deleted",
        _ => "Updated"
    };

    /// <summary>
    /// Any kind not listed here maps to AllocationEmailSent.
    /// </summary>
    private static ProjectTaskAuditAction GetAuditAction(TaskEmailNotificationKind kind) => kind switch
    {
        TaskEmailNotificationKind.Allocated => ProjectTaskAuditAction.AllocationEmailSent,
        TaskEmailNotificationKind.Reassigned => ProjectTaskAuditAction.ReassignedEmailSent,
        TaskEmailNotificationKind.Completed => ProjectTaskAuditAction.CompletionEmailSent,
        TaskEmailNotificationKind.Reopened => ProjectTaskAuditAction.ReopenedEmailSent,
        TaskEmailNotificationKind.Deleted => ProjectTaskAuditAction.DeletionEmailSent,
        _ => ProjectTaskAuditAction.AllocationEmailSent
    };

    /// <summary>
    /// Holds the trimmed values that go from TryCreateSettings to SendAsync.
    /// </summary>
    private sealed record SmtpSettings(
        string Host,
        int Port,
        bool EnableSsl,
        string Username,
        string Password,
        string FromAddress);
}
