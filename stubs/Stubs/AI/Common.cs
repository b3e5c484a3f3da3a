// Stand-in for the AI extensions' common library (Microsoft.AI.Common.*): error codes, value comparison
// and typing, telemetry scopes and tracing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Microsoft.ServicePlatform.Exceptions;

namespace Microsoft.AI.Common.Exceptions
{
    public class AiNotSupportedException : NotSupportedException
    {
    }

    public static class StringErrCodes
    {
        public static readonly ServicePlatformErrorCode InvalidParameterValue = (ServicePlatformErrorCode)"InvalidParameterValue";

        public static readonly ServicePlatformErrorCode ColumnNotFound = (ServicePlatformErrorCode)"ColumnNotFound";
    }
}

namespace Microsoft.AI.Common.Metadata
{
    public static class DataHelper
    {
        /// <summary>
        /// Compares two values as the given type: -1, 0 or 1, nulls first.
        /// </summary>
        public static int ObjectComparer(object a, object b, Type type)
        {
            bool aIsNull = a == null || a is DBNull;
            bool bIsNull = b == null || b is DBNull;
            if (aIsNull || bIsNull)
            {
                return aIsNull == bIsNull ? 0 : (aIsNull ? -1 : 1);
            }

            return Math.Sign(Comparer.DefaultInvariant.Compare(
                Convert.ChangeType(a, type, CultureInfo.InvariantCulture),
                Convert.ChangeType(b, type, CultureInfo.InvariantCulture)));
        }
    }

    public static class DbTypeConverter
    {
        /// <summary>
        /// The CLR type of each DbType; where two DbTypes share a CLR type, the first is that type's own.
        /// </summary>
        internal static readonly Dictionary<DbType, Type> ClrTypes = new Dictionary<DbType, Type>
        {
            { DbType.String, typeof(string) },
            { DbType.AnsiString, typeof(string) },
            { DbType.Boolean, typeof(bool) },
            { DbType.Byte, typeof(byte) },
            { DbType.Int16, typeof(short) },
            { DbType.Int32, typeof(int) },
            { DbType.Int64, typeof(long) },
            { DbType.Single, typeof(float) },
            { DbType.Double, typeof(double) },
            { DbType.Decimal, typeof(decimal) },
            { DbType.Currency, typeof(decimal) },
            { DbType.DateTime, typeof(DateTime) },
            { DbType.Date, typeof(DateTime) },
            { DbType.DateTimeOffset, typeof(DateTimeOffset) },
            { DbType.Time, typeof(TimeSpan) },
            { DbType.Guid, typeof(Guid) },
            { DbType.Binary, typeof(byte[]) },
            { DbType.Object, typeof(object) },
        };

        public static Type ToClrType(DbType dbType)
        {
            return ClrTypes.TryGetValue(dbType, out Type type) ? type : typeof(object);
        }
    }
}

namespace Microsoft.AI.Common.Telemetry
{
    public static class ATracer
    {
        public static void LogMessage(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}

namespace Microsoft.AI.Common.Scope
{
    using Microsoft.AI.Common.Telemetry;

    /// <summary>
    /// Traces when a named piece of work starts and how long it took.
    /// </summary>
    public sealed class ExtensionScope : IDisposable
    {
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public ExtensionScope(string name)
        {
            this.name = name;
            ATracer.LogMessage($"{name} started.");
        }

        public void Dispose()
        {
            ATracer.LogMessage($"{this.name} ended after {this.stopwatch.ElapsedMilliseconds} ms.");
        }
    }
}
