using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Wolverine;
using Wolverine.Runtime;

namespace TelteFen.RabbitMQ.Utilities.Wolverine;

/// <summary>
/// Provides a singleton message bus for publishing messages from anywhere in the application.
/// Supports both event-driven patterns (from handlers) and direct publishing (from services).
/// </summary>
public static class WolverineMessageBus
{
    /// <summary>
    /// Set by either initializer; a later call replaces the provider.
    /// </summary>
    private static IServiceProvider? _serviceProvider;

    /// <summary>
    /// Initialize the message bus with the application's service provider.
    /// </summary>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    /// <summary>
    /// Initialize the message bus asynchronously with a warm-up delay to ensure 
    /// Wolverine's AutoProvision completes setting up queues.
    /// </summary>
    public static async Task InitializeAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
    {
        // Assigned before the delay, so PublishAsync works even if the wait is cancelled.
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        
        // Ensure Wolverine runtime is initialized
        var runtime = serviceProvider.GetRequiredService<IWolverineRuntime>();
        
        // Give Wolverine time to complete AutoProvision and topology setup before accepting messages
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        
        var logger = serviceProvider.GetService<ILoggerFactory>()?.CreateLogger("WolverineMessageBus");
        logger?.LogInformation("Wolverine runtime initialized and ready for message publishing");
    }

    /// <summary>
    /// Publish a message to the message broker. Works from any component in the application.
    /// This ensures that all message publishing goes through Wolverine's robust infrastructure.
    /// </summary>
    public static async Task PublishAsync<T>(T message, CancellationToken cancellationToken = default)
    {
        // Only the uninitialized state throws. Publish errors below are logged and swallowed, so a
        // caller cannot tell that a message was not sent.
        if (_serviceProvider == null)
        {
            throw new InvalidOperationException(
                "WolverineMessageBus not initialized. Call Initialize() first.");
        }

        try
        {
            // Each publish gets its own scope, and the resolved IMessageBus is disposed with it.
            using var scope = _serviceProvider.CreateScope();
            var messageBus = scope.ServiceProvider.GetRequiredService<IMessageBus>();
            
            await messageBus.PublishAsync(message);
        }
        catch (Exception ex)
        {
            // Log publish failures, but avoid raising exceptions from background threads
            var loggerFactory = _serviceProvider.GetService<ILoggerFactory>();
            loggerFactory?.CreateLogger("WolverineMessageBus")
                .LogWarning(ex, "Failed to publish message to RabbitMQ for {MessageType}.", typeof(T).Name);
        }
    }
}
