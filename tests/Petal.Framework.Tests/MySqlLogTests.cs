/*
 * Tests MySqlLog against the configured database. Error fills the ErrorLog's Id, so the row can be
 * found again with its exception restored. Write stores HttpLogs in the background, so the test
 * polls GetPage until all three rows appear.
 */
using Petal.Framework;
using Xunit;

namespace Petal.Framework.Tests;

public class MySqlLogTests
{
    [Fact]
    public void ErrorWritesRowWithSerializedException()
    {
        var log = new MySqlLog("test-error");
        var error = new ErrorLog { Message = "m", Exception = new InvalidOperationException("boom") };
        log.Error(error);

        var row = log.GetPage(new Para<ErrorLog> { Filter = t => t.Id == error.Id }).Items.Single();
        Assert.Equal(("test-error", "m", "boom"), (row.Logger, row.Message, row.Exception.Message));
        Assert.InRange(row.Date, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public async Task WriteQueuesHttpLogsThatGetPageReads()
    {
        // A new logger name for each run keeps rows from earlier runs out of the filter.
        var logger = "http-" + Guid.NewGuid().ToString("N");
        var log = new MySqlLog(logger);
        for (var i = 0; i < 3; i++)
        {
            log.Write(new HttpLog { Path = "/p" + i, Method = "GET", Time = i, Date = DateTime.Now });
        }

        var para = new Para<HttpLog> { Filter = t => t.Logger == logger, PageSize = 2, OrderKey = "Time" };
        Pager<HttpLog> page = null;
        for (var i = 0; i < 100 && page?.TotalItems != 3; i++)
        {
            await Task.Delay(100);
            page = log.GetPage(para);
        }

        // Three rows with page size 2 make two pages. Ordered by Time, the first page holds /p0
        // and /p1.
        Assert.Equal((3, 2), (page.TotalItems, page.TotalPages));
        Assert.Equal(["/p0", "/p1"], page.Items.Select(t => t.Path));
    }
}
