/*
 * Defines the two log record shapes stored through NPoco, plus a static helper that writes to
 * whatever ILogger the container supplies at each call. Both tables need an Id from the caller,
 * because the key is not auto-incremented.
 */
using Microsoft.Extensions.Logging;
using NPoco;
using Petal.Interface;

namespace Petal.Framework
{
    [TableName("sys_log_error")]
    [PrimaryKey("Log_id", AutoIncrement = false)]
    [BaseEntityPre("Log_")]
    public class ErrorLog
    {
        public long Id { get; set; }
        public string Path { get; set; }
        public string Logger { get; set; }
        public string Uid { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// NPoco's SerializedColumn stores the whole exception, serialized, in one column, next to
        /// the separate Message and StackTrace text.
        /// </summary>
        [SerializedColumn]
        public Exception Exception { get; set; }
        public DateTime Date { get; set; }
    }

    [TableName("sys_log_http")]
    [PrimaryKey("Log_id", AutoIncrement = false)]
    [BaseEntityPre("Log_")]
    public class HttpLog
    {
        public long Id { get; set; }
        public string Logger { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public string Ip { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// 请求体
        /// </summary>
        public string Req { get; set; }
        /// <summary>
        /// 返回体
        /// </summary>
        public string Res { get; set; }

        /// <summary>
        /// 处理耗时 毫秒为单位
        /// </summary>
        public int Time { get; set; }
        public DateTime Date { get; set; }
    }

    public class LogHelper
    {
        /// <summary>
        /// Resolved on every access, so inside a request the logger comes from the request
        /// provider. Before IocManager.Init has run, this throws InvalidOperationException.
        /// </summary>
        private static Microsoft.Extensions.Logging.ILogger Logger
            => IocManager.GetService<Microsoft.Extensions.Logging.ILogger>();

        public static void Error(Exception ex, string message = null)
            => Logger?.LogError(ex, message);

        public static void Error(string message)
            => Logger?.LogError(message);


        /// <summary>
        /// message is a template whose placeholders are filled from args in order.
        /// </summary>
        public static void Info(string message, params object[] args)
            => Logger?.LogInformation(message, args);

        public static void Info(string message)
            => Logger?.LogInformation(message);

    }
}
