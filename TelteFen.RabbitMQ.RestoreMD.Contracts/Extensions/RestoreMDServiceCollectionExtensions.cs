/*
 * Wires RestoreMD messaging into a host. AddRestoreMDRabbitMQServices registers the shared
 * RabbitMQ utilities with the RestoreMD queue list. The two host builders hand Wolverine setup to
 * the WolverineRabbitMQExtensions methods of the same name, and the consumer builder also
 * registers the utilities with TLS switched on.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TelteFen.RabbitMQ.Utilities.Configuration;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using Wolverine;

namespace TelteFen.RabbitMQ.RestoreMD.Contracts;

/// <summary>
/// Extension methods for registering RestoreMD RabbitMQ services.
/// </summary>
public static class RestoreMDServiceCollectionExtensions
{
    public static IServiceCollection AddRestoreMDRabbitMQServices(
        this IServiceCollection services,
        List<string> endpoints,
        string userName,
        string password,
        Action<RabbitMQUtilitiesOptions>? configure = null)
    {
        return services.AddRabbitMQUtilities(options =>
        {
            // A null list and an empty list both fall back to the two default endpoints, because
            // null?.Count > 0 evaluates to false.
            options.Endpoints = (endpoints?.Count > 0) ? endpoints :
            [
                "rabbitmq1.broker.example:443",
                "rabbitmq2.broker.example:443"
            ];
            options.UserName = userName;
            options.Password = password;
            options.QueueNames = [.. RestoreMDQueues.GetAllQueues()];
            // Runs after the defaults are set, so the caller's callback can override any of them,
            // including the queue list.
            configure?.Invoke(options);
        });
    }

    /// <summary>
    /// Configures the consumer on two targets: Wolverine listeners on the host, and the utilities
    /// services on the given collection. Both get the same endpoints and credentials.
    /// </summary>
    public static IHostBuilder ConfigureRestoreMDConsumerFull(
        this IHostBuilder host,
        IServiceCollection services,
        List<string> endpoints,
        string userName,
        string password,
        Action<string, object[]>? logger = null,
        Assembly? messageTypeAssembly = null,
        RestoreMDConsumerOptions? consumerOptions = null)
    {
        host.UseWolverine(opts =>
        {
            opts.ConfigureRestoreMDConsumer(
                endpoints, userName, password,
                logger, messageTypeAssembly, consumerOptions);
        });

        // The consumer always connects with TLS: the utilities connect the same way.
        services.AddRestoreMDRabbitMQServices(endpoints, userName, password, options => options.UseSsl = true);

        return host;
    }

    public static IHostBuilder ConfigureRestoreMDPublisherFull(
        this IHostBuilder host,
        List<RabbitMqEndpoint> endpoints,
        string? sqliteDbPath,
        System.Reflection.Assembly? includeAssembly = null)
    {
        host.UseWolverine(opts =>
        {
            opts.ConfigureRestoreMDPublisherFull(endpoints, sqliteDbPath, includeAssembly);
        });

        return host;
    }
}
