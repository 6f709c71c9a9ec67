/*
 * Caches method return values in memory, keyed by a named cache and by the method and its argument
 * values, and lets callers list or clear those caches. AspectInjector weaves HandleCache around
 * each method marked with the attribute. HandleCache builds a key with GetKey and GetArgumentKey
 * and returns a live entry if one exists; otherwise it runs the method and stores the result with
 * an expiry. All entries sit in one static two-level dictionary shared by every marked method,
 * which a timer sweeps for expired items. The static clear methods remove whole named caches here
 * or ask other instances to do so over HTTP.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using AspectInjector.Broker;
using Newtonsoft.Json;

namespace BaseWebApi.AOP
{
    /// <summary>
    /// Scope.Global means one aspect instance serves every woven method, so per-method settings are
    /// read from the triggering attribute passed to HandleCache rather than from this instance.
    /// </summary>
    [Aspect(Scope.Global)]
    [Injection(typeof(CacheAttribute))]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class CacheAttribute : Attribute
    {
        /// <summary>
        /// Default lifetime of one day, 86400 seconds.
        /// </summary>
        private const int DefaultExpirySeconds = 86400;
        /// <summary>
        /// The outer key is the cache Name and the inner key is the string from GetKey; both
        /// compare ordinally, so names that differ only in case are separate caches.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, CacheItem>> _cache = new(StringComparer.Ordinal);
        /// <summary>
        /// Lazy creates the timer once, on the first HandleCache call. It sweeps immediately and
        /// then every minute, and the static field keeps it referenced.
        /// </summary>
        private static readonly Lazy<Timer> _cleanupTimer = new(
            () => new Timer(CleanupExpiredItems, null, TimeSpan.Zero, TimeSpan.FromMinutes(1)));

        /// <summary>
        /// Required, since HandleCache throws when it is null or empty; methods sharing a Name
        /// share one inner dictionary and are cleared together.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// List of instances address for cache synchronization
        /// <para>Example ["localhost:7118", "localhost:5118"] </para>
        /// </summary>
        public static List<string>? CacheInstancesAddressList { get; set; }

        /// <summary>
        /// Cache expiration time in seconds. If value is -1 => never be expired.
        /// </summary>
        public int ExpirySeconds { get; set; } = DefaultExpirySeconds;

        /// <summary>
        /// Runs in place of the marked method; methodDelegate invokes the real body with the given
        /// arguments.
        /// </summary>
        [Advice(Kind.Around, Targets = Target.Method)]
        public object? HandleCache(
            [Argument(Source.Metadata)] MethodBase methodBase,
            [Argument(Source.Target)] Func<object[], object> methodDelegate,
            [Argument(Source.Arguments)] object[] arguments,
            [Argument(Source.Triggers)] Attribute[] attributes)
        {
            var cacheAttribute = attributes.First(a => a is CacheAttribute) as CacheAttribute;
            if (cacheAttribute is null || string.IsNullOrEmpty(cacheAttribute.Name))
            {
                throw new ArgumentException("CacheAttribute must have name.");
            }

            // Start the cleanup timer on first use of the cache
            _ = _cleanupTimer.Value;

            // Try to get request results from cache
            //  if can cache then return
            ConcurrentDictionary<string, CacheItem>? resultsCacheByNamespace = null;
            // Computed before the lookup because both the hit path and the store below use the
            // same key.
            var key = GetKey(methodBase as MethodInfo, arguments);
            if (_cache.TryGetValue(cacheAttribute.Name, out resultsCacheByNamespace) && resultsCacheByNamespace is not null)
            {
                // An expired entry is removed and the method runs again, so the fresh result can
                // be stored under the same key.
                if (resultsCacheByNamespace.TryGetValue(key, out CacheItem? cacheItem) && cacheItem is not null)
                {
                    // Cache hit
                    if (!cacheItem.IsExpired())
                    {
                        // Valid cache
                        return cacheItem.Value;
                    }

                    // Expired cache
                    resultsCacheByNamespace.TryRemove(key, out _);
                    // continue
                }
                // no cache
                // continue to execute method
            }
            else
            {
                // GetOrAdd returns whichever dictionary is stored if another call creates the same
                // name at the same moment.
                resultsCacheByNamespace = _cache.GetOrAdd(cacheAttribute.Name, _ =>
                    new ConcurrentDictionary<string, CacheItem>(StringComparer.Ordinal));
            }

            // Reached on a miss or after an expired entry was removed; an exception from the
            // method propagates and nothing is cached.
            object? results = methodDelegate(arguments);

            // Set expireAt based on ExpirySeconds
            DateTime? expireAt = cacheAttribute.ExpirySeconds != -1 ?
                DateTime.UtcNow.AddSeconds(cacheAttribute.ExpirySeconds) : null;

            // TryAdd keeps an entry another call stored first for the same key, but this call
            // still returns its own result. With ExpirySeconds 60, a result stored at time T is
            // served until T plus 60 seconds; with -1, expireAt is null and the entry never
            // expires.
            resultsCacheByNamespace.TryAdd(key, new CacheItem(results, expireAt));

            return results;
        }

        /// <summary>
        /// Snapshot of each cache name with its entry count; counts include expired entries not yet
        /// swept.
        /// </summary>
        public static Dictionary<string, int> GetCacheNames()
        {
            return _cache.ToDictionary(
                outerPair => outerPair.Key,
                outerPair => outerPair.Value.Count);
        }

        public static bool ClearCacheByName(List<string> cacheNamesList)
        {
            var allSucceeded = true;

            foreach (var cacheName in cacheNamesList)
            {
                // TryRemove is evaluated first so every name is attempted even after a failure; a
                // name that is absent or repeated in the list makes the result false.
                allSucceeded = _cache.TryRemove(cacheName, out _) && allSucceeded;
            }

            return allSucceeded;
        }

        public static async Task<bool> ClearCacheByNameInAllInstances(List<string> cacheNamesList)
        {
            // With addresses configured, clearing goes only through each listed instance's
            // ClearCacheByName endpoint, so this instance is cleared only if its own address is
            // listed. Otherwise the local caches are cleared directly.
            if (CacheInstancesAddressList?.Any() ?? false)
            {
                var allSucceeded = true;

                using var httpClient = new HttpClient();

                // Rejoined with commas to match the split done by CacheController.
                string cacheNames = string.Join(",", cacheNamesList);

                foreach (var instanceAddress in CacheInstancesAddressList)
                {
                    try
                    {
                        // flush cache for each listed instance
                        var url = $"https://{instanceAddress}/api/Cache/ClearCacheByName/?cacheNames={cacheNames}";
                        var response = await httpClient.DeleteAsync(url);

                        // A failed status or an exception for one instance makes the result false,
                        // but the loop still contacts the rest.
                        if (!response.IsSuccessStatusCode)
                        {
                            allSucceeded = false;
                        }
                    }
                    catch
                    {
                        allSucceeded = false;
                    }
                }
                return allSucceeded;
            }

            // Clear local cache بدون ارتباط با کش خارجی و خالی کردن سایر کش ها
            return ClearCacheByName(cacheNamesList);
        }

        /// <summary>
        /// Runs on a timer thread. Expired keys are collected first and then removed in a second
        /// pass through the live dictionaries; a null ExpiryTime compares false with &lt;=, so
        /// never-expiring entries stay.
        /// </summary>
        private static void CleanupExpiredItems(object? state)
        {
            var currentTime = DateTime.UtcNow;
            var keysByOuter = new Dictionary<string, List<string>>();

            // Collect expired keys
            foreach (var outerPair in _cache)
            {
                var expiredKeys = outerPair.Value
                    .Where(innerPair => innerPair.Value.ExpiryTime <= currentTime)
                    .Select(innerPair => innerPair.Key)
                    .ToList();

                if (expiredKeys.Count > 0)
                {
                    keysByOuter.Add(outerPair.Key, expiredKeys);
                }
            }

            // Remove expired items
            foreach (var expiredEntry in keysByOuter)
            {
                // A cache removed between the two passes is skipped.
                if (_cache.TryGetValue(expiredEntry.Key, out var innerCache))
                {
                    foreach (var key in expiredEntry.Value)
                    {
                        innerCache.TryRemove(key, out _);
                    }
                }
            }
        }

        // Key format: "<Declaring Type Name>.<Method Name nameof(Func)>(<argument1_value>, <argument2_value>, ...)"
        private string GetKey(MethodInfo? method, object[]? arguments)
        {
            // For example, method Foo on type N.C called with (5, null) gives "N.C.Foo(5,
            // <NULL>)". With no arguments the key is just "N.C.Foo".
            if (method is null) { throw new ArgumentNullException(nameof(method)); }
            var keyBuilder = new StringBuilder();

            // Basic key generated by class and method
            keyBuilder.Append($"{method.DeclaringType?.FullName}.{method.Name}");

            // Add calling arguments to key for return different results by different arguments
            if (arguments != null && arguments.Length > 0)
            {
                keyBuilder.Append("(");
                foreach (var arg in arguments)
                {
                    // for array of objects
                    keyBuilder.Append(arg is null ? "<NULL>" : GetArgumentKey(arg));
                    keyBuilder.Append(", ");
                }
                // For two arguments a and b this leaves "(a, b)".
                keyBuilder.Length -= 2; // Remove last comma and space
                keyBuilder.Append(")");
            }

            return keyBuilder.ToString();
        }

        // Dictionaries or lists
        private string GetArgumentKey(object arg)
        {
            if (arg == null)
                return "<NULL>";

            // Handle dictionary
            if (arg is System.Collections.IDictionary dictArg)
            {
                // Entries become key=value pairs in the dictionary's enumeration order, such as
                // {a=1, b=2}, so the same contents enumerated in another order give a different
                // key.
                var keyValues = new List<string>();
                foreach (System.Collections.DictionaryEntry entry in dictArg)
                {
                    keyValues.Add($"{GetArgumentKey(entry.Key)}={GetArgumentKey(entry.Value)}");
                }
                return $"{{{string.Join(", ", keyValues)}}}";
            }

            // Handle array or List
            if (arg is System.Collections.IEnumerable enumerableArg)
            {
                // Any IEnumerable reaches here, including a string, which is enumerated as
                // characters, so "ab" becomes "[a, b]".
                var elements = new List<string>();
                foreach (var element in enumerableArg)
                {
                    elements.Add(GetArgumentKey(element)); // Recursive call for each element
                }
                return $"[{string.Join(", ", elements)}]";
            }

            // Base case: Primitive or unhandled type; a type without its own ToString adds its values
            var text = arg.ToString();
            // Object.ToString returns the type's full name by default, so a match means no
            // override and the object's JSON is appended, as in N.Dto{"Id":1}. Reference loops in
            // the object graph are ignored during serialization.
            return text == arg.GetType().ToString()
                ? text + JsonConvert.SerializeObject(arg, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })
                : text;
        }

        #region Helper classes

        /// <summary>
        /// Holds one cached result and its UTC expiry time.
        /// </summary>
        private class CacheItem
        {
            public object Value { get; }
            public DateTime? ExpiryTime { get; }

            public CacheItem(object value, DateTime? expiryTime)
            {
                Value = value;
                ExpiryTime = expiryTime;
            }

            /// <summary>
            /// A lifted comparison with a null ExpiryTime yields false, so such entries never count
            /// as expired.
            /// </summary>
            public bool IsExpired() => ExpiryTime <= DateTime.UtcNow;
        }
        #endregion
    }
}
