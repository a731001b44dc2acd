/*
 * Covers logging through IocManager and the two background queues. QueueConsume is checked for
 * batching, survival after a failed batch, and draining on Dispose. MessageQueue is checked inside
 * a Generic Host.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Petal.Framework;
using Xunit;

namespace Petal.Framework.Tests;

/// <summary>
/// The non-generic ILogger that LogHelper resolves through IocManager; it keeps what is written.
/// </summary>
public class ListLogger : ILogger
{
    public static readonly ListLogger Instance = new();
    public ConcurrentQueue<string> Lines { get; } = new();

    /// <summary>
    /// Runs once, on first use of the type, and makes this instance the container's ILogger. It
    /// also registers a scoped ListLogger for the scope assertions. Init is empty and exists only
    /// to trigger this constructor before a test logs.
    /// </summary>
    static ListLogger()
    {
        IocManager.Init(new ServiceCollection().AddSingleton<ILogger>(Instance).AddScoped<ListLogger>());
    }

    public static void Init()
    {
    }

    public IDisposable BeginScope<TState>(TState state) => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
        Func<TState, Exception, string> formatter)
    {
        // A log without an exception still ends with a space, as the "hello 1 " assertion expects.
        Lines.Enqueue($"{logLevel}: {formatter(state, exception)} {exception?.Message}");
    }
}

public class HostingTests
{
    [Fact]
    public void LogHelperWritesThroughIocManager()
    {
        ListLogger.Init();
        LogHelper.Info("hello {0}", 1);
        LogHelper.Error(new Exception("boom"), "bad");
        Assert.Contains("Information: hello 1 ", ListLogger.Instance.Lines);
        Assert.Contains("Error: bad boom", ListLogger.Instance.Lines);
        using var scope = IocManager.CreateScope();
        Assert.Same(ListLogger.Instance, scope.ServiceProvider.GetService<ILogger>());
        // Outside a request no scope is made per call, so a scoped service is the same each time.
        Assert.Same(IocManager.GetService<ListLogger>(), IocManager.GetService<ListLogger>());
    }

    [Fact]
    public async Task QueueConsumeHandsOnBatches()
    {
        ListLogger.Init();
        var batches = new ConcurrentQueue<List<int>>();
        // At most three items go to a batch. The batch holding 3 throws after being recorded, and
        // the batch holding 9 sleeps so that Dispose has in-flight work to wait for.
        var queue = new QueueConsume<int>(batch =>
        {
            batches.Enqueue(batch.ToList());
            if (batch.Contains(3)) throw new InvalidOperationException("batch failed");
            if (batch.Contains(9)) Thread.Sleep(100);
            return Task.CompletedTask;
        }, 3, 100);
        for (var i = 1; i <= 8; i++) queue.Enqueue(i);

        // Polls every 50 ms, up to 100 times, until all eight items have been recorded. The order
        // holds across batches, including the failed one.
        for (var i = 0; i < 100 && batches.Sum(t => t.Count) < 8; i++) await Task.Delay(50);
        Assert.Equal(Enumerable.Range(1, 8), batches.SelectMany(t => t));
        Assert.All(batches, t => Assert.InRange(t.Count, 1, 3));
        // A failing batch is logged and the later ones still come.
        Assert.Contains(ListLogger.Instance.Lines, t => t.Contains("批量出错") && t.EndsWith("batch failed"));

        // Dispose returns once the items still queued are processed.
        for (var i = 9; i <= 12; i++) queue.Enqueue(i);
        queue.Dispose();
        Assert.Equal(Enumerable.Range(1, 12), batches.SelectMany(t => t));
    }

    [Fact]
    public async Task MessageQueueRunsInGenericHost()
    {
        var got = new ConcurrentQueue<string>();
        var builder = Host.CreateApplicationBuilder();
        // A throwing "bad" message does not stop the later "b". Messages enqueued before
        // StartAsync wait until the host starts.
        builder.Services.AddMessageQueue<string>(async (message, services, token) =>
        {
            Assert.NotNull(services.GetService<MessageQueue<string>>());
            await Task.Delay(10, token);
            if (message == "bad") throw new InvalidOperationException();
            got.Enqueue(message);
        });
        using var host = builder.Build();
        var queue = host.Services.GetRequiredService<MessageQueue<string>>();
        queue.Enqueue("a");
        queue.Enqueue("bad");
        queue.Enqueue("b");

        // Messages still buffered when the host stops are handled before the token is cancelled.
        await host.StartAsync();
        await host.StopAsync();
        Assert.Equal(["a", "b"], got);
    }
}
