/*
 * Builds one configuration when the class is first used. A missing JSON file is allowed, and a key
 * found in neither source reads as null.
 */
using Microsoft.Extensions.Configuration;

namespace Petal.Framework;

/// <summary>
/// 读取运行目录下的appsettings.json，环境变量（如db__basis）优先
/// </summary>
public static class ConfigHelper
{
    private static readonly IConfiguration Configuration = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build();

    public static string GetValue(string key)
    {
        return Configuration[key];
    }
}
