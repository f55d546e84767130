using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using HttpStandIn;
using SlackNet;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using TelteFen.Tools;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>Status email and Slack post to the HTTP stand-in; SMTP mail to SmtpServer with STARTTLS.</summary>
public class StatusTests
{
    /// <summary>
    /// Message store that keeps each delivered message as raw UTF-8 text, so tests can search it
    /// for subjects, file names and base64 content.
    /// </summary>
    private sealed class Inbox : MessageStore
    {
        public readonly List<string> Received = new();

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // SaveAsync runs on a server session while the test may read the list, hence the lock.
            lock (Received) Received.Add(Encoding.UTF8.GetString(buffer.ToArray()));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    /// <summary>
    /// Accepts only the account the test's Email.Settings uses; any other user or password fails
    /// authentication.
    /// </summary>
    private sealed class SendAccount : UserAuthenticator
    {
        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(user == "mailer" && password == "mail-pass");
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, until count requests have arrived, then
    /// returns a copy; it does not fail on timeout, so the callers' Single assertions catch a
    /// shortfall.
    /// </summary>
    private static async Task<List<AcceptedRequest>> WaitFor(StandInServer server, int count)
    {
        for (int i = 0; i < 100 && server.Accepted.Count < count; i++) await Task.Delay(100);
        return server.Accepted.ToList();
    }

    private static async Task ConfigureWithStatus(StandInServer server, Dictionary<string, string> settings)
    {
        settings["UnZipPath"] = TestEnv.NewFolder("status");
        settings["SiteName"] = "Status Site";
        await TestEnv.Configure(settings);
        // These static URLs keep every request on the machine; they stay set for later tests until
        // reassigned.
        Email.AzureFunctionUrl = server.BaseUrl + "api/SendEmails";
        SlackServiceBuilder.ApiBaseUrl = server.BaseUrl + "api/";
        // Two entries an hour apart let the tests check ordering, with the 02:00 entry expected
        // before the 01:00 one in reports.
        Helpers.dicStatus[new DateTime(2026, 12, 1, 1, 0, 0, DateTimeKind.Utc)] = "first event";
        Helpers.dicStatus[new DateTime(2026, 12, 1, 2, 0, 0, DateTimeKind.Utc)] = "second event";
        Helpers.SessionSummary.FilesDownloaded = 3;
    }

    [Fact]
    public async Task SendStatusEmail_SendsSummaryAndNewestFirstLog_AndClearsTheLog()
    {
        using var server = new StandInServer(5101);
        await ConfigureWithStatus(server, new());

        await Processor.SendStatusEmail();

        var sent = (await WaitFor(server, 1)).Single().Body!;
        Assert.Equal("RestoreMD@mail.example", (string?)sent["Sender"]);
        Assert.Equal("support@mail.example", (string?)sent["Recipients"]![0]);
        Assert.Equal($"Status Site [{Environment.MachineName}] - RestoreMD Status", (string?)sent["Subject"]);
        string body = (string)sent["Body"]!;
        Assert.Contains("Files Downloaded: 3", body);
        Assert.True(body.IndexOf("second event") < body.IndexOf("first event"));
        // Sending the email must also remove the log entries from dicStatus.
        Assert.DoesNotContain(Helpers.dicStatus.Values, v => v.Contains("event"));
    }

    [Fact]
    public async Task PostStatusToSlack_PostsWithAToken_AndSkipsWithout()
    {
        using var server = new StandInServer(5102);
        await ConfigureWithStatus(server, new());
        // Without SlackBotToken the post is skipped: no request is sent and both status entries
        // are kept.
        await Processor.PostStatusToSlack();
        Assert.Empty(server.Accepted);
        Assert.Equal(2, Helpers.dicStatus.Count);

        // Reconfiguring clears dicStatus and adds both entries again before the post with a token.
        await ConfigureWithStatus(server, new() { ["SlackBotToken"] = "xoxb-test", ["SlackChannel"] = "#restores" });
        await Processor.PostStatusToSlack();
        var post = (await WaitFor(server, 1)).Single();
        Assert.Equal("Bearer xoxb-test", post.Authorization);
        Assert.Equal("#restores", (string?)post.Body!["channel"]);
        var blocks = post.Body["blocks"]!.AsArray();
        // The post is three blocks in order: header, a section carrying the log text, then
        // context.
        Assert.Equal(new[] { "header", "section", "context" }, blocks.Select(b => (string?)b!["type"]));
        Assert.Contains("second event", (string?)blocks[1]!["text"]!["text"]);

        // An empty token makes the send return false instead of throwing.
        Assert.False(await Processor.SendSlackMessageAsync("", "#restores", "no token"));
    }

    [Fact]
    public async Task SendMail_DeliversWithAttachments_AndSendEmailAzureRefusesWithoutRecipients()
    {
        // the account may log in only after STARTTLS (the broker's certificate from the local CA)
        var inbox = new Inbox();
        var provider = new SmtpServer.ComponentModel.ServiceProvider();
        provider.Add(inbox);
        provider.Add(new SendAccount());
        // Reads the certificate and key from the broker's TLS folder, so the test needs read
        // access to both files.
        var certificate = X509Certificate2.CreateFromPemFile("/etc/rabbitmq/tls/server.pem", "/etc/rabbitmq/tls/server.key");
        using var stop = new CancellationTokenSource();
        // StartAsync is not awaited: the server runs in the background until stop is cancelled.
        _ = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Port(2526).Certificate(certificate).AllowUnsecureAuthentication(false).AuthenticationRequired(true)).Build(), provider).StartAsync(stop.Token);
        var settings = new Email.Settings { OutgoingServer = "localhost", OutgoingServerPort = 2526, IsHTML = false, SendAccount = "mailer", SendPassword = "mail-pass" };
        string file = Path.Combine(TestEnv.NewFolder("mail"), "report.txt");
        File.WriteAllText(file, "report body");

        // A null CC list is passed here; the first call attaches a file from disk, the second a
        // stream under its own attachment name.
        Email.SendMail("one", "a@mail.example", null!, "with file", file, settings);
        Email.SendMail("two", "b@mail.example", new List<string> { "c@mail.example" }, "with stream", new MemoryStream("streamed"u8.ToArray()), "s.txt", settings);

        // Checked without waiting, so both SendMail calls must have finished delivery by the time
        // they return.
        Assert.Equal(2, inbox.Received.Count);
        var withFile = inbox.Received.Single(m => m.Contains("Subject: with file"));
        Assert.Contains("report.txt", withFile);
        // The file content must appear base64-encoded in the message.
        Assert.Contains(Convert.ToBase64String("report body"u8.ToArray()), withFile);
        var withStream = inbox.Received.Single(m => m.Contains("Subject: with stream"));
        Assert.Contains("s.txt", withStream);
        Assert.Contains("c@mail.example", withStream);
        stop.Cancel();

        using var server = new StandInServer(5103);
        Email.AzureFunctionUrl = server.BaseUrl + "api/SendEmails";
        // Both argument checks return a 400 code and message before any HTTP call, as the empty
        // Accepted list confirms.
        Assert.Equal((400, "No recipients provided"), await Email.SendEmail_Azure("x@mail.example", new List<string>(), "s", "b"));
        Assert.Equal((400, "From email address is required"), await Email.SendEmail_Azure("", new List<string> { "y@mail.example" }, "s", "b"));
        Assert.Empty(server.Accepted);
    }
}
