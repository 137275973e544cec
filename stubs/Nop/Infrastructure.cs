// Stand-in for the store host's Nop.Core infrastructure: engine context, file provider, start-up contract, static cache, session JSON extensions, SelectAwait.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Nop.Core.Caching
{
    public partial class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
        }

        public string Key { get; protected set; }
    }

    public partial interface IStaticCacheManager
    {
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>The stand-in caches nothing (every service reads the in-memory data), so removal has nothing to do</summary>
    public partial class MemoryCacheManager : IStaticCacheManager
    {
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => Task.CompletedTask;
    }
}

namespace Nop.Core.Http
{
    public static partial class NopHttpDefaults
    {
        public static string SessionCookie => ".Nop.Session";
    }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>Session values as JSON (Newtonsoft), as the host stores them</summary>
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            if (string.IsNullOrEmpty(value))
                return default;

            return JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.Set(key, value);
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            return session.Get<T>(key);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public partial interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
        object Resolve(Type type, IServiceScope scope = null);
    }

    /// <summary>
    /// Resolves from the given scope, else from the current request's services, else from one scope of the root provider
    /// (kept for the engine's life, so scoped services resolved outside a request live as long as the engine)
    /// </summary>
    public partial class NopEngine : IEngine
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Lazy<IServiceScope> _rootScope;

        public NopEngine(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _rootScope = new Lazy<IServiceScope>(() => _serviceProvider.CreateScope());
        }

        public T Resolve<T>(IServiceScope scope = null) where T : class
        {
            return (T)Resolve(typeof(T), scope);
        }

        public object Resolve(Type type, IServiceScope scope = null)
        {
            return GetServiceProvider(scope).GetService(type);
        }

        protected IServiceProvider GetServiceProvider(IServiceScope scope)
        {
            if (scope != null)
                return scope.ServiceProvider;

            var context = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext;

            return context?.RequestServices ?? _rootScope.Value.ServiceProvider;
        }
    }

    public partial class EngineContext
    {
        /// <summary>The engine in use: UseNopHost sets it (tests may set their own)</summary>
        public static IEngine Current { get; set; }
    }

    public partial interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>Maps virtual paths ("~/x") into the application's content root</summary>
    public partial class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(IWebHostEnvironment webHostEnvironment)
        {
            Root = webHostEnvironment?.ContentRootPath ?? Directory.GetCurrentDirectory();
        }

        protected string Root { get; }

        public string MapPath(string path)
        {
            path = path.Replace("~/", string.Empty).TrimStart('/');

            //keep the trailing separator of a folder path
            var pathEnd = path.EndsWith('/') ? Path.DirectorySeparatorChar.ToString() : string.Empty;

            return Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar)) + pathEnd;
        }
    }

    public partial interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace Nop.Data
{
    public partial interface INopDataProvider { } // the stand-in's data is NopStandInData
}

namespace System.Linq // the host's Nop.Core ships this extension in namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
