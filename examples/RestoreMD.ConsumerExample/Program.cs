// Example consumer of the RestoreMD events: listens on the restoremd.* queues over TLS with
// ConfigureRestoreMDConsumerFull and prints each event it handles.
// Run: dotnet RestoreMD.ConsumerExample.dll [host:tlsPort] [user] [password]   (default localhost:5671 guest guest)
using RestoreMD.Messages;
using TelteFen.RabbitMQ.RestoreMD.Contracts;

var endpoint = args.Length > 0 ? args[0] : "localhost:5671";
var builder = WebApplication.CreateBuilder();
builder.Host.ConfigureRestoreMDConsumerFull(builder.Services, [endpoint],
    args.Length > 1 ? args[1] : "guest", args.Length > 2 ? args[2] : "guest",
    (message, values) => Console.WriteLine($"{message} [{string.Join(", ", values)}]"),
    typeof(RestoreMDEventHandler).Assembly);
await builder.Build().RunAsync();

/// <summary>Prints every RestoreMD event it receives.</summary>
public class RestoreMDEventHandler
{
    private static void Print(object message) => Console.WriteLine($"{DateTime.UtcNow:O} {message}");

    public void Handle(RestoreMDServiceStartedMessage message) => Print(message);
    public void Handle(RestoreMDHeartbeatMessage message) => Print(message);
    public void Handle(RestoreMDJobResultMessage message) => Print(message);
    public void Handle(RestoreMDDownloadStartedMessage message) => Print(message);
    public void Handle(RestoreMDDownloadProgressMessage message) => Print(message);
    public void Handle(RestoreMDDownloadCompletedMessage message) => Print(message);
    public void Handle(RestoreMDDownloadFailedMessage message) => Print(message);
    public void Handle(RestoreMDRestoreSessionStartedMessage message) => Print(message);
    public void Handle(RestoreMDRestoreSessionCompletedMessage message) => Print(message);
    public void Handle(RestoreMDRestoreFileMessage message) => Print(message);
    public void Handle(RestoreMDRestoreProgressMessage message) => Print(message);
    public void Handle(RestoreMDPrunedMessage message) => Print(message);
    public void Handle(RestoreMDExceptionMessage message) => Print(message);
}
