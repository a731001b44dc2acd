// Example: Petal.Framework's MessageQueue in the .NET Generic Host. Each request given on the
// command line is queued as an HttpLog, written through MySqlLog, read back a page at a time,
// exported to requests.xlsx and imported again. The connection comes from the library's
// appsettings.json (db:mylogdb), which the build copies beside the program.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Petal.Framework;

var builder = Host.CreateApplicationBuilder();
builder.Services.AddSingleton<ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Petal"));
builder.Services.AddSingleton<IWebLog>(_ => new MySqlLog("example"));
builder.Services.AddMessageQueue<HttpLog>((log, services, token) =>
{
    services.GetRequiredService<IWebLog>().Write(log);
    return Task.CompletedTask;
});
using var host = builder.Build();
IocManager.Init(host.Services, () => null);
await host.StartAsync();

var now = DateTime.Now;
var since = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
var paths = args.Length > 0 ? args : ["/api/users", "/api/orders", "/api/login"];
var queue = host.Services.GetRequiredService<MessageQueue<HttpLog>>();
foreach (var path in paths)
{
    queue.Enqueue(new HttpLog { Method = "GET", Path = path, Url = path, Time = path.Length, Date = DateTime.Now });
}

var webLog = host.Services.GetRequiredService<IWebLog>();
var para = new Para<HttpLog> { Filter = t => t.Logger == "example" && t.Date >= since, OrderKey = "Log_Id", PageSize = 50 };
var page = webLog.GetPage(para);
for (var i = 0; i < 100 && page.TotalItems < paths.Length; i++)
{
    await Task.Delay(100);
    page = webLog.GetPage(para);
}

Console.WriteLine($"Stored {page.TotalItems} requests:");
page.ForEach(t => Console.WriteLine($"  {t.Id} {t.Method} {t.Path} {t.Time}ms {t.Date.TimeFormat()}"));

var header = new ExcelHeader("请求日志");
header.Add("编号", "Id");
header.Add("方法", "Method");
header.Add("路径", "Path");
header.Add("耗时", "Time");
var file = Path.GetFullPath("requests.xlsx");
using (var excel = ExcelHelper.BuildExcel(header, page.Items))
using (var output = File.Create(file))
{
    excel.CopyTo(output);
}

using (var input = File.OpenRead(file))
{
    var sheet = ImportHelper.GetDatas(["编号", "方法", "路径", "耗时"], input, 1);
    Console.WriteLine($"Wrote {file} and read back {sheet.SheetData.Count} rows.");
}

await host.StopAsync();
return page.TotalItems == paths.Length ? 0 : 1;
