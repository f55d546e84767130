namespace TelteFen.RabbitMQ.Utilities.Connection;

/// <summary>Controls whether a RabbitMQ connection uses TLS/SSL.</summary>
public enum RabbitMqTlsMode
{
    /// <summary>Plain AMQP only; no TLS (default).</summary>
    Off = 0,
    /// <summary>TLS is preferred but not required.</summary>
    Preferred = 1,
    /// <summary>Connect over TLS only.</summary>
    Required = 2,
}
