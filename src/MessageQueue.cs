using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Petal.Framework;

/// <summary>
/// 进程内异步消息队列，基于 System.Threading.Channels 实现生产者-消费者模式。
/// </summary>
public class MessageQueue<T> : BackgroundService
{
    private readonly Channel<T> _channel;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Func<T, IServiceProvider, CancellationToken, Task> _handler;
    private readonly ILogger<MessageQueue<T>> _logger;

    public MessageQueue(
        IServiceScopeFactory scopeFactory,
        Func<T, IServiceProvider, CancellationToken, Task> handler,
        ILogger<MessageQueue<T>> logger,
        int capacity = 0)
    {
        _scopeFactory = scopeFactory;
        _handler = handler;
        _logger = logger;
        // A capacity of zero or less means unbounded. When bounded and full, TryWrite fails
        // instead of waiting.
        _channel = capacity > 0
            ? Channel.CreateBounded<T>(new BoundedChannelOptions(capacity) { FullMode = BoundedChannelFullMode.Wait })
            : Channel.CreateUnbounded<T>();
    }

    /// <summary>
    /// 入队（非阻塞）
    /// </summary>
    public void Enqueue(T message)
    {
        // TryWrite never blocks; if the write fails, the message is lost and only a warning is
        // logged.
        if (!_channel.Writer.TryWrite(message))
            _logger.LogWarning("MessageQueue<{Type}> 写入失败，队列可能已满或已关闭", typeof(T).Name);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var message in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                // Each message gets its own scope, so scoped services are not shared between
                // messages.
                using var scope = _scopeFactory.CreateScope();
                await _handler(message, scope.ServiceProvider, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A failed message is logged and dropped, and the loop goes on.
                _logger.LogError(ex, "MessageQueue<{Type}> 处理消息失败", typeof(T).Name);
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer ends ReadAllAsync once the buffered messages are drained, and
        // later Enqueue calls fail; the stopping token is cancelled only after the loop has
        // handled them, or when the host's stop timeout runs out.
        _channel.Writer.Complete();
        await Task.WhenAny(ExecuteTask ?? Task.CompletedTask, Task.Delay(Timeout.Infinite, cancellationToken));
        await base.StopAsync(cancellationToken);
    }
}
