/*
 * Declares recording error and HTTP logs, plus paged queries over an optional named document.
 */
namespace Petal.Framework
{
    public interface IWebLog
    {
        void Error(ErrorLog log);
        void Write(HttpLog log);
        Pager<T> GetPage<T>(Para<T> para, string documentname = null) where T : class;
    }
}
