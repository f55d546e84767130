using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using RabbitMQ.Client;

namespace TelteFen.RabbitMQ.Utilities.Connection;

/// <summary>
/// Controls RabbitMQ client TLS. In <see cref="RabbitMqTlsMode.Preferred"/> every connection hands the client
/// an explicit endpoint list — port 5671 with a TLS handshake when the host really terminates TLS, port 5672
/// otherwise — preferring TLS only when its handshake still works. Availability is re-checked once the cached
/// probe result has expired and again on a background timer, so connections made later, or lost connections
/// recovering against the then-current state, follow the change on server without a restart. The default
/// <see cref="RabbitMqTlsMode.Off"/> hands the client the plain endpoints unchanged.
/// </summary>
public static class RabbitMqTls
{
    private sealed class HostState
    {
        public bool Checked;
        public bool Ok;
        public DateTime AtUtc;
        public readonly object Gate = new();
    }

    /// <summary>
    /// Host names differing only in case share one state and one probe.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HostState> States =
        new(StringComparer.OrdinalIgnoreCase);

    private static Timer? _timer;

    /// <summary>TLS behaviour: <see cref="RabbitMqTlsMode.Off"/>, the default, always uses the plain endpoint.</summary>
    public static RabbitMqTlsMode Mode { get; set; } = RabbitMqTlsMode.Off;

    /// <summary>The plain AMQP port to fall back to; 5672.</summary>
    public static int PlainPort { get; set; } = 5672;

    /// <summary>The implicit-TLS AMQP port; 5671.</summary>
    public static int TlsPort { get; set; } = 5671;

    /// <summary>Bounds the TCP connect and the TLS handshake of one probe.</summary>
    public static TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>How long a successful TLS probe keeps being trusted.</summary>
    public static TimeSpan GoodTtl { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>How long to wait before probing again after a failed handshake.</summary>
    public static TimeSpan BadTtl { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How often the background timer re-probes every known host.
    /// Hosts are discovered when a connection to them is made.
    /// </summary>
    public static TimeSpan ProbeInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Reports the first probe result for a host and later changes of its TLS availability.</summary>
    public static event Action<string>? Notice;

    /// <summary>An endpoint resolver applying <see cref="Resolve"/> on every connect.</summary>
    public static IEndpointResolver Resolver(IEnumerable<(string Host, int Port)> endpoints)
        => new TlsAwareEndpointResolver(endpoints.ToList());

    /// <summary>
    /// Resolves <paramref name="endpoints"/> as one list — first = preferred, the rest are fallbacks.
    /// Off mode hands over the endpoints unchanged and in order. Preferred mode puts every host that still
    /// terminates TLS — its port-5671 endpoint — before the plain 5672 alternatives, so the client's
    /// connect phase tries all TLS sockets before any plain one; a host whose handshake fails gets no
    /// TLS endpoint. Required mode replaces every plain 5672 endpoint with its 5671 endpoint.
    /// </summary>
    public static IReadOnlyList<AmqpTcpEndpoint> Resolve(IEnumerable<(string Host, int Port)> endpoints)
    {
        var list = endpoints.ToList();
        // Mode is read once so a concurrent change cannot mix two modes within one list.
        var mode = Mode;
        if (mode == RabbitMqTlsMode.Off)
        {
            return list.Select(e => new AmqpTcpEndpoint(e.Host, e.Port)).ToList();
        }

        EnsureTimer();
        var tls = new List<AmqpTcpEndpoint>();
        var plain = new List<AmqpTcpEndpoint>();
        foreach (var (host, port) in list)
        {
            // Only endpoints on PlainPort get a TLS counterpart. Any other port passes through
            // unchanged but lands after every TLS endpoint.
            if (port != PlainPort)
            {
                plain.Add(new AmqpTcpEndpoint(host, port));
                continue;
            }

            // Required adds the TLS endpoint without probing, and its host never enters States.
            if (mode == RabbitMqTlsMode.Required || IsTlsUsable(host))
            {
                tls.Add(TlsEndpoint(host));
            }

            // Only Preferred keeps the plain endpoint as a fallback. Required drops it.
            if (mode == RabbitMqTlsMode.Preferred)
            {
                plain.Add(new AmqpTcpEndpoint(host, port));
            }
        }

        // TLS endpoints go first, then the plain ones, each group in input order. For
        // (a,5672),(b,5672) with both probes good, the list is a:5671, b:5671, a:5672, b:5672.
        tls.AddRange(plain);
        return tls;
    }

    private static AmqpTcpEndpoint TlsEndpoint(string host)
        => new(host, TlsPort, new SslOption(host, string.Empty, true)
        {
            Version = SslProtocols.Tls12 | SslProtocols.Tls13,
        });

    /// <summary>Whether a cached probe for <paramref name="host"/> is still fresh; probes on demand otherwise.</summary>
    private static bool IsTlsUsable(string host)
    {
        var state = States.GetOrAdd(host, _ => new HostState());
        lock (state.Gate)
        {
            // The freshness window depends on the last result. With the defaults, a success is
            // reused for 1 minute and a failure suppresses on-demand probing for 5 minutes.
            if (state.Checked && DateTime.UtcNow - state.AtUtc < (state.Ok ? GoodTtl : BadTtl))
            {
                return state.Ok;
            }

            // The probe runs under the host's lock, so concurrent connects to one host wait for a
            // single probe. Each can block for up to ProbeTimeout.
            Probe(host, state);
            return state.Ok;
        }
    }

    /// <summary>Runs one probe against a host and notifies the <see cref="Notice"/> observer about a (re)discovery or outage.</summary>
    private static void Probe(string host, HostState state)
    {
        bool ok;
        string detail;
        try
        {
            (ok, detail) = ProbeAsync(host).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Anything escaping ProbeAsync counts as a failed probe rather than failing the
            // connect.
            ok = false;
            detail = $"{ex.GetType().Name}: {ex.Message}";
        }

        // Both flags must be taken before the fields below are overwritten.
        var firstProbe = !state.Checked;
        var statusChanged = state.Checked && state.Ok != ok;
        state.Checked = true;
        state.Ok = ok;
        // The timestamp is taken after the probe finishes, so the TTL counts from completion.
        state.AtUtc = DateTime.UtcNow;

        string? message = null;
        if (firstProbe)
        {
            message = ok
                ? $"RabbitMQ TLS is available for {host}:{TlsPort} ({detail}); connecting with TLS, plain {PlainPort} stays as the fallback."
                : $"RabbitMQ TLS is NOT available for {host}:{TlsPort} ({detail}); using plain AMQP on {PlainPort}. Re-checking every {ProbeInterval.TotalMinutes:0.#} min.";
        }
        else if (statusChanged)
        {
            message = ok
                ? $"RabbitMQ TLS to {host}:{TlsPort} is working again ({detail}); new connections will use TLS."
                : $"RabbitMQ TLS to {host}:{TlsPort} stopped working ({detail}); falling back to plain AMQP on {PlainPort}.";
        }

        if (message is null)
        {
            return;
        }

        try
        {
            // This runs while the caller holds state.Gate.
            Notice?.Invoke(message);
        }
        catch
        {
            // the observer must not be able to take the connect path down
        }
    }

    /// <summary>TCP connect + real TLS 1.3/1.2 handshake to verify the server really terminates TLS, bounded by <see cref="ProbeTimeout"/>.</summary>
    private static async Task<(bool Ok, string Detail)> ProbeAsync(string host)
    {
        // One token bounds connect and handshake together, so the whole probe gets 4 seconds by
        // default, not 4 each.
        using var cts = new CancellationTokenSource(ProbeTimeout);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, TlsPort, cts.Token).ConfigureAwait(false);
            using var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, cts.Token).ConfigureAwait(false);
            return (true, ssl.SslProtocol.ToString());
        }
        catch (OperationCanceledException)
        {
            return (false, $"no TLS response within {ProbeTimeout.TotalSeconds:0.#}s");
        }
        catch (Exception ex)
        {
            // Only one level of wrapping is unwrapped for the message.
            var inner = ex.InnerException ?? ex;
            return (false, $"{inner.GetType().Name}: {inner.Message}");
        }
    }

    private static void EnsureTimer()
    {
        // Lock-free fast path. The lock plus ??= below ensures at most one timer is ever created.
        if (_timer is not null)
        {
            return;
        }

        lock (States)
        {
            // The first refresh fires one ProbeInterval after the first non-Off resolve, not
            // immediately.
            _timer ??= new Timer(_ => RefreshAll(), null, ProbeInterval, ProbeInterval);
        }
    }

    /// <summary>Re-probes every known host so recoveries and drops are noticed — and announced — without waiting for the next connection.</summary>
    private static void RefreshAll()
    {
        // The timer keeps ticking in other modes but does nothing.
        if (Mode != RabbitMqTlsMode.Preferred)
        {
            return;
        }

        // Hosts added during enumeration may or may not be visited this round.
        foreach (var (host, state) in States)
        {
            try
            {
                // This ignores the TTLs and always re-probes. It shares the per-host lock with
                // on-demand probing.
                lock (state.Gate)
                {
                    Probe(host, state);
                }
            }
            catch
            {
                // keep the timer alive regardless of individual host problems
            }
        }
    }
}

/// <summary>Hands the client the TLS-aware endpoint list on every connect and recovery, re-evaluated against <see cref="RabbitMqTls"/>.</summary>
public sealed class TlsAwareEndpointResolver : IEndpointResolver
{
    private readonly IReadOnlyList<(string Host, int Port)> _endpoints;

    public TlsAwareEndpointResolver(IReadOnlyList<(string Host, int Port)> endpoints) => _endpoints = endpoints;

    /// <summary>
    /// Resolves again on every call, so recovery follows the current probe state.
    /// </summary>
    public IEnumerable<AmqpTcpEndpoint> All() => RabbitMqTls.Resolve(_endpoints);
}
