/*
 * Tuning values applied to every RestoreMD queue listener; the defaults are 10, 1 and 10.
 */
namespace TelteFen.RabbitMQ.RestoreMD.Contracts;

public class RestoreMDConsumerOptions
{
    public int MaxParallelMessages { get; set; } = 10;
    public int ListenerCount { get; set; } = 1;
    public int PreFetchCount { get; set; } = 10;
}
