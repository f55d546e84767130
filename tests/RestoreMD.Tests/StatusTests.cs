using System.Text.Json.Nodes;
using HttpStandIn;
using netDumbster.smtp;
using SlackNet;
using TelteFen.Tools;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>Status email and Slack post to the HTTP stand-in; SMTP mail to netDumbster.</summary>
public class StatusTests
{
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
        Email.AzureFunctionUrl = server.BaseUrl + "api/SendEmails";
        SlackServiceBuilder.ApiBaseUrl = server.BaseUrl + "api/";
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
        Assert.DoesNotContain(Helpers.dicStatus.Values, v => v.Contains("event"));
    }

    [Fact]
    public async Task PostStatusToSlack_PostsWithAToken_AndSkipsWithout()
    {
        using var server = new StandInServer(5102);
        await ConfigureWithStatus(server, new());
        await Processor.PostStatusToSlack();
        Assert.Empty(server.Accepted);
        Assert.Equal(2, Helpers.dicStatus.Count);

        await ConfigureWithStatus(server, new() { ["SlackBotToken"] = "xoxb-test", ["SlackChannel"] = "#restores" });
        await Processor.PostStatusToSlack();
        var post = (await WaitFor(server, 1)).Single();
        Assert.Equal("Bearer xoxb-test", post.Authorization);
        Assert.Equal("#restores", (string?)post.Body!["channel"]);
        var blocks = post.Body["blocks"]!.AsArray();
        Assert.Equal(new[] { "header", "section", "context" }, blocks.Select(b => (string?)b!["type"]));
        Assert.Contains("second event", (string?)blocks[1]!["text"]!["text"]);

        Assert.False(await Processor.SendSlackMessageAsync("", "#restores", "no token"));
    }

    [Fact]
    public async Task SendMail_DeliversWithAttachments_AndSendEmailAzureRefusesWithoutRecipients()
    {
        using var smtp = SimpleSmtpServer.Start(2526);
        var settings = new Email.Settings { OutgoingServer = "127.0.0.1", OutgoingServerPort = 2526, IsHTML = false };
        string file = Path.Combine(TestEnv.NewFolder("mail"), "report.txt");
        File.WriteAllText(file, "report body");

        Email.SendMail("one", "a@mail.example", null!, "with file", file, settings);
        Email.SendMail("two", "b@mail.example", new List<string> { "c@mail.example" }, "with stream", new MemoryStream("streamed"u8.ToArray()), "s.txt", settings);

        Assert.Equal(2, smtp.ReceivedEmailCount);
        var withFile = smtp.ReceivedEmail.Single(m => m.Subject == "with file");
        Assert.Contains("report.txt", withFile.Data);
        Assert.Contains(Convert.ToBase64String("report body"u8.ToArray()), withFile.Data);
        var withStream = smtp.ReceivedEmail.Single(m => m.Subject == "with stream");
        Assert.Contains("s.txt", withStream.Data);
        Assert.Contains("c@mail.example", withStream.Data);

        using var server = new StandInServer(5103);
        Email.AzureFunctionUrl = server.BaseUrl + "api/SendEmails";
        Assert.Equal((400, "No recipients provided"), await Email.SendEmail_Azure("x@mail.example", new List<string>(), "s", "b"));
        Assert.Equal((400, "From email address is required"), await Email.SendEmail_Azure("", new List<string> { "y@mail.example" }, "s", "b"));
        Assert.Empty(server.Accepted);
    }
}
