/*
 * Runs a real SMTP server on a loopback port for each test. A MessageStore parses every delivered
 * message into a shared queue that the assertions read. TaskAllocationEmailService sends through
 * that server using settings that point at it, without SSL or credentials. The allocation test
 * also saves a project to a temporary folder and polls the file until the background send has
 * recorded its audit entry. Teardown cancels the server and deletes the folder.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MimeKit;
using ProjectManager.Models;
using ProjectManager.Services;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace ProjectManager.Tests;

/// <summary>
/// A real SMTP server (the SmtpServer package) on 127.0.0.1 and a free port stands in for the mail
/// host; the tests read what it received.
/// </summary>
public sealed class EmailTests : IAsyncLifetime
{
    /// <summary>
    /// Written by the server's session handling and read by the test thread, hence a concurrent
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<MimeMessage> _received = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// A fresh temporary folder per test instance, used as SavePath and removed in DisposeAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pm-email-").FullName;
    private Task _serverTask = Task.CompletedTask;
    private int _port;

    /// <summary>
    /// Store that turns each delivered message into a MimeMessage and accepts it with an OK reply.
    /// </summary>
    private sealed class Inbox(ConcurrentQueue<MimeMessage> received) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The buffer may span several segments, so ToArray flattens it into one array for
            // MimeKit to read.
            using var stream = new MemoryStream(buffer.ToArray());
            received.Enqueue(await MimeMessage.LoadAsync(stream, cancellationToken));
            return SmtpResponse.Ok;
        }
    }

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so the
        // SMTP server can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(builder => builder.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Inbox(_received));
        var listeners = new SmtpServer.Net.EndpointListenerFactory();
        // Completed when the endpoint starts listening. Waiting on it means no test connects
        // before the server is ready; after 10 seconds WaitAsync throws instead.
        var started = new TaskCompletionSource();
        listeners.EndpointStarted += (_, _) => started.TrySetResult();
        services.Add(listeners);
        // The server runs until _stop is cancelled; its task is kept so teardown can wait for it.
        _serverTask = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Waits at most 5 seconds for the server to end, then deletes the folder either way.
        await Task.WhenAny(_serverTask, Task.Delay(TimeSpan.FromSeconds(5)));
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The host parameter lets a test pass a blank host to exercise the validation.
    /// </summary>
    private Parameters Settings(string host = "127.0.0.1") => new()
    {
        SavePath = _folder,
        SendTaskAllocationEmails = true,
        SmtpHost = host,
        SmtpPort = _port,
        SmtpEnableSsl = false,
        SmtpUsername = string.Empty,
        SmtpFromAddress = "planner@example.com"
    };

    [Fact]
    public async Task TestEmailArrivesAndBadSettingsAreRefused()
    {
        await TaskAllocationEmailService.SendTestEmailAsync(Settings(), "someone@example.com");

        var message = Assert.Single(_received);
        Assert.Equal("Project Manager SMTP test", message.Subject);
        Assert.Equal("someone@example.com", message.To.Mailboxes.Single().Address);

        // Both invalid inputs throw InvalidOperationException, and the final Single check confirms
        // neither reached the server.
        var badRecipient = await Assert.ThrowsAsync<InvalidOperationException>(() => TaskAllocationEmailService.SendTestEmailAsync(Settings(), "not an address"));
        Assert.Equal("Enter a valid test recipient email address.", badRecipient.Message);
        var blankHost = await Assert.ThrowsAsync<InvalidOperationException>(() => TaskAllocationEmailService.SendTestEmailAsync(Settings(" "), "someone@example.com"));
        Assert.StartsWith("Enter a valid SMTP server", blankHost.Message);
        Assert.Single(_received);
    }

    [Fact]
    public async Task AllocationEmailIsSentToOptedInTeamMembersAndAudited()
    {
        var project = new Project { Name = "Office move" };
        var contact = new Contact { FullName = "Carla Mendez", Email = "carla@example.com" };
        var member = new ProjectTeamMember { Project = project, Contact = contact, SendTaskAllocationEmails = false };
        project.TeamMembers.Add(member);
        var task = new ProjectTask { Project = project, Name = "Pack boxes", AssignedTo = contact };
        project.Tasks.Add(task);
        // The project is saved first so the background send has a stored project to add its audit
        // entry to.
        XmlDataStore.SaveProjectDefinition(_folder, project, updateStoragePath: true, backupRetentionCount: 1, backupIntervalMinutes: 0);

        // The member has opted out here, so this call must not produce a message.
        TaskAllocationEmailService.QueueNotification(Settings(), task, TaskEmailNotificationKind.Allocated);
        member.SendTaskAllocationEmails = true;
        // A malformed address skips the email instead of failing the task operation.
        contact.Email = "not an address";
        TaskAllocationEmailService.QueueNotification(Settings(), task, TaskEmailNotificationKind.Allocated);
        contact.Email = "carla@example.com";
        TaskAllocationEmailService.QueueNotification(Settings(), task, TaskEmailNotificationKind.Allocated);

        // The send runs in the background: poll the saved audit file for a bounded time. A read
        // that meets the file half written is tried again.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        Project? reloaded = null;
        // `is not > 0` is also true while reloaded is null, so the loop runs until a load returns
        // an audit entry or 20 seconds pass.
        while (reloaded?.AuditEntries.Count is not > 0 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
            try
            {
                reloaded = XmlDataStore.LoadProjectDefinition(_folder, [], []);
            }
            catch (Exception exception) when (exception is IOException or System.Xml.XmlException)
            {
            }
        }

        // Only the third call, made after opting in and with a valid address, delivered a message.
        var message = Assert.Single(_received);
        Assert.Equal("Task allocated: Pack boxes", message.Subject);
        Assert.Equal("carla@example.com", message.To.Mailboxes.Single().Address);
        // Exactly one audit entry is expected, for the single email that was sent.
        var entry = Assert.Single(reloaded!.AuditEntries);
        Assert.Equal((ProjectTaskAuditAction.AllocationEmailSent, task.Id), (entry.Action, entry.TaskId));
    }
}
