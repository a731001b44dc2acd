/*
 * Holds a process-wide root service provider and an optional source of per-request providers.
 * GetService uses the request provider when that source returns one, and otherwise falls back to
 * the root. One of the Init overloads must run before GetService or CreateScope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Petal.Framework
{
    public static class IocManager
    {
        private static IServiceProvider _root;
        private static Func<IServiceProvider> _httpContextResolver;

        public static void Init(IServiceProvider root,
            Func<IServiceProvider> httpContextResolver)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _httpContextResolver = httpContextResolver
                ?? throw new ArgumentNullException(nameof(httpContextResolver));
        }

        public static void Init(IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            // Builds a provider only when none is set yet, so calling this after the two-argument
            // Init keeps that root. The request resolver stays unset here, so GetService then
            // always uses the root.
            _root ??= services.BuildServiceProvider();
        }

        public static T GetService<T>()
        {
            if (_root == null)
                throw new InvalidOperationException("IocManager 未初始化，请先调用 IocManager.Init()。");

            var http = _httpContextResolver?.Invoke();
            if (http != null)
                return http.GetRequiredService<T>();

            // Outside a request services come from the root provider, so no scope is left
            // undisposed; use CreateScope for scoped services there.
            return _root.GetRequiredService<T>();
        }

        public static IServiceScope CreateScope()
        {
            if (_root == null)
                throw new InvalidOperationException("IocManager 未初始化，请先调用 IocManager.Init()。");
            return _root.CreateScope();
        }
    }
}
