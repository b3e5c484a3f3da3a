// Stand-in for the dataflow platform's utilities (Microsoft.Dataflows.Core.Platform.Utilities):
// tracing, a process-wide cache with expiration, and query-parameter typing.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AI.Common.Metadata;
using Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis.Commands;

namespace Microsoft.Dataflows.Core.Platform.Utilities
{
    public static class CTracer
    {
        public static void LogSanitizedMessage(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void LogSanitizedWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void LogSanitizedWarning(string message, Exception exception)
        {
            Trace.TraceWarning($"{message}: {exception}");
        }
    }

    public sealed record CacheKey(string Key);

    public sealed class MemoryCaching
    {
        private readonly ConcurrentDictionary<CacheKey, Tuple<object, DateTimeOffset>> entries = new ConcurrentDictionary<CacheKey, Tuple<object, DateTimeOffset>>();

        public static MemoryCaching Instance { get; } = new MemoryCaching();

        /// <summary>
        /// The cached value while its expiration is in the future and no refresh is forced;
        /// otherwise a new value from the factory, cached until the expiration it is given.
        /// </summary>
        public async Task<T> GetObjectAsync<T>(CacheKey key, Func<Task<T>> factory, Func<T, DateTimeOffset> expiration, bool forceRefresh)
        {
            if (!forceRefresh && this.entries.TryGetValue(key, out var entry) && entry.Item2 > DateTimeOffset.UtcNow)
            {
                return (T)entry.Item1;
            }

            T value = await factory();
            this.entries[key] = Tuple.Create((object)value, expiration(value));
            return value;
        }
    }

    public static class TypeHelper
    {
        /// <summary>
        /// The DbType of the value's CLR type; Object for a null or a type with no DbType.
        /// </summary>
        public static DbType InferTypeFromValue(object value)
        {
            foreach (var pair in DbTypeConverter.ClrTypes)
            {
                if (pair.Value == value?.GetType())
                {
                    return pair.Key;
                }
            }

            return DbType.Object;
        }

        public static QueryParameter CreateQueryParameter(DbParameter parameter)
        {
            return new QueryParameter { Name = parameter.ParameterName, DbType = parameter.DbType, Value = parameter.Value };
        }
    }
}
