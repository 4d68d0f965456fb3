// Stand-in for the host framework's cache (GALREVAN.Framework.Cache), over the in-process memory cache.
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T?> Get<T>(string key);
        Task Set<T>(string key, T value);
    }
    public class MemoryCacheService(IMemoryCache cache) : ICacheService
    {
        public Task<T?> Get<T>(string key) => Task.FromResult(cache.Get<T>(key));
        public Task Set<T>(string key, T value)
        {
            cache.Set(key, value);
            return Task.CompletedTask;
        }
    }
}
