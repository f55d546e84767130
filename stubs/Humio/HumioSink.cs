// Stand-in for the Serilog.Sinks.Humio package (not served by the registry here): HumioSinkConfiguration and
// WriteTo.HumioSink(...), which send events in batches, with the ingest token and tags, to the configured
// Url's structured ingest API. A failed send is dropped and never stops the program.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Humio;

public class HumioSinkConfiguration
{
    public string IngestToken { get; set; } = string.Empty;
    public int BatchSizeLimit { get; set; } = 50;
    public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(5);
    public string Url { get; set; } = string.Empty;
    public KeyValuePair<string, string>[] Tags { get; set; } = [];
}

public class HumioSink : IBatchedLogEventSink
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly HumioSinkConfiguration _config;

    public HumioSink(HumioSinkConfiguration config) => _config = config;

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        var payload = new[]
        {
            new
            {
                tags = _config.Tags.ToDictionary(t => t.Key, t => t.Value),
                events = batch.Select(e => new
                {
                    timestamp = e.Timestamp.ToString("o"),
                    attributes = e.Properties.ToDictionary(p => p.Key, p => p.Value.ToString()),
                    rawstring = $"[{e.Level}] {e.RenderMessage()}{(e.Exception is null ? string.Empty : Environment.NewLine + e.Exception)}"
                })
            }
        };
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _config.Url.TrimEnd('/') + "/api/v1/ingest/humio-structured");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.IngestToken);
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await Client.SendAsync(request);
        }
        catch
        {
            // logging must never take the program down
        }
    }

    public Task OnEmptyBatchAsync() => Task.CompletedTask;
}

public static class HumioSinkExtensions
{
    public static LoggerConfiguration HumioSink(this LoggerSinkConfiguration sinkConfiguration, HumioSinkConfiguration config) =>
        sinkConfiguration.Sink(new HumioSink(config), new BatchingOptions { BatchSizeLimit = config.BatchSizeLimit, BufferingTimeLimit = config.Period });
}
