// Stand-in for the SlackNet package (not served by the registry here): the members RestoreMD calls.
// Chat.PostMessage posts chat.postMessage to Slack's web API with the bearer token and throws SlackException
// when Slack answers not ok. The API's base address is one setting, SlackServiceBuilder.ApiBaseUrl
// (environment variable SLACK_API_BASE_URL), so that a run here can point it at a local stand-in.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SlackNet.Blocks;
using SlackNet.WebApi;

namespace SlackNet
{
    public class SlackException : Exception
    {
        public SlackException(string errorCode) : base($"Slack API error: {errorCode}") => ErrorCode = errorCode;
        public string ErrorCode { get; }
    }

    /// <summary>
    /// Only Chat is offered here, while SlackNet's own ISlackApiClient also exposes the other web
    /// API groups, such as Conversations and Users.
    /// </summary>
    public interface ISlackApiClient
    {
        IChatApi Chat { get; }
    }

    public class SlackServiceBuilder
    {
        public static string ApiBaseUrl { get; set; } = Environment.GetEnvironmentVariable("SLACK_API_BASE_URL") ?? "https://slack.com/api/";
        private string _token = string.Empty;

        public SlackServiceBuilder UseApiToken(string token)
        {
            _token = token;
            return this;
        }

        public ISlackApiClient GetApiClient() => new SlackApiClient(_token);
    }

    internal class SlackApiClient : ISlackApiClient
    {
        public SlackApiClient(string token) => Chat = new ChatApi(token);
        public IChatApi Chat { get; }
    }
}

namespace SlackNet.WebApi
{
    public class Message
    {
        public string? Channel { get; set; }
        public string? Username { get; set; }
        public string? IconEmoji { get; set; }
        public string? Text { get; set; }
        public IList<Block> Blocks { get; set; } = new List<Block>();
    }

    public class PostMessageResponse
    {
        public string? Ts { get; set; }
        public string? Channel { get; set; }
    }

    public interface IChatApi
    {
        Task<PostMessageResponse> PostMessage(Message message, CancellationToken cancellationToken = default);
    }

    internal class ChatApi : IChatApi
    {
        private static readonly HttpClient Client = new();
        private readonly string _token;

        public ChatApi(string token) => _token = token;

        public async Task<PostMessageResponse> PostMessage(Message message, CancellationToken cancellationToken = default)
        {
            var body = new Dictionary<string, object?>
            {
                ["channel"] = message.Channel,
                ["username"] = message.Username,
                ["icon_emoji"] = message.IconEmoji,
                ["text"] = message.Text,
                ["blocks"] = message.Blocks.Select(b => b.ToJson()).ToList()
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, SlackServiceBuilder.ApiBaseUrl.TrimEnd('/') + "/chat.postMessage");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            request.Content = JsonContent.Create(body);
            using var response = await Client.SendAsync(request, cancellationToken);
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = answer.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                throw new SlackException(root.TryGetProperty("error", out var error) ? error.GetString() ?? "unknown_error" : $"http_{(int)response.StatusCode}");
            }
            return new PostMessageResponse
            {
                Ts = root.TryGetProperty("ts", out var ts) ? ts.GetString() : null,
                Channel = root.TryGetProperty("channel", out var channel) ? channel.GetString() : null
            };
        }
    }
}

namespace SlackNet.Blocks
{
    public interface IContextElement
    {
        object ToJson();
    }

    public abstract class TextObject : IContextElement
    {
        protected TextObject(string text) => Text = text;
        public string Text { get; set; }
        public abstract object ToJson();
    }

    public class PlainText : TextObject
    {
        public PlainText(string text) : base(text) { }
        public override object ToJson() => new { type = "plain_text", text = Text };
    }

    public class Markdown : TextObject
    {
        public Markdown(string text) : base(text) { }
        public override object ToJson() => new { type = "mrkdwn", text = Text };
    }

    public abstract class Block
    {
        public abstract object ToJson();
    }

    public class HeaderBlock : Block
    {
        public PlainText Text { get; set; } = new(string.Empty);
        public override object ToJson() => new { type = "header", text = Text.ToJson() };
    }

    public class SectionBlock : Block
    {
        public TextObject? Text { get; set; }
        public override object ToJson() => new { type = "section", text = Text?.ToJson() };
    }

    public class ContextBlock : Block
    {
        public IList<IContextElement> Elements { get; set; } = new List<IContextElement>();
        public override object ToJson() => new { type = "context", elements = Elements.Select(e => e.ToJson()).ToList() };
    }
}
