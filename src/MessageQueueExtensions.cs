/*
 * Registers one MessageQueue<T> as a singleton and hands the host that same instance as a hosted
 * service. Messages queued through the injected queue are then read by its background loop.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Petal.Framework;

public static class MessageQueueExtensions
{
    /// <summary>
    /// 注册消息队列，同时注册为单例服务和 Hosted Service
    /// </summary>
    public static IServiceCollection AddMessageQueue<T>(
        this IServiceCollection services,
        Func<T, IServiceProvider, CancellationToken, Task> handler,
        int capacity = 0)
    {
        services.AddSingleton(sp => new MessageQueue<T>(
            sp.GetRequiredService<IServiceScopeFactory>(),
            handler,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MessageQueue<T>>>(),
            capacity));
        // The host is given the singleton itself, so it runs the same instance that callers
        // enqueue into.
        services.AddHostedService(sp => sp.GetRequiredService<MessageQueue<T>>());
        return services;
    }
}
