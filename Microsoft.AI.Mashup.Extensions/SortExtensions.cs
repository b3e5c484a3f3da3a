using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AI.Common.Exceptions;
using Microsoft.AI.Common.Metadata;
using Microsoft.AI.Common.Scope;
using Microsoft.AI.Common.Telemetry;
using Microsoft.AI.Mashup.Extensions.Utils;
using Microsoft.AnalysisServices.Dax.ExtensionInterfaces;
using Microsoft.ServicePlatform.Exceptions.Core;

namespace Microsoft.AI.Mashup.Extensions
{
    /// <summary>
    /// DAX extension interface for performing sort on large dataset.
    /// </summary>
    public class SortExtensions
    {
        const int DefaultMaxBufferRows = 25000;

        const int MinBufferRows = 1000;

        /// <summary>
        /// Stays -1 until PrepareExternalSort finds the column, so ExternalSort can tell whether
        /// prepare ran on this instance.
        /// </summary>
        int sortColumnIndex = -1;

        /// <summary>
        /// A clone of the schema passed to prepare; ExternalSort reads column names and types from
        /// it.
        /// </summary>
        private IRowSchema schema;

        /// <summary>
        /// Function exposed to DAX which uses DiskBasedSort on given input data, sorted by the sortColumnName.
        /// Sort is performed in chunks and does sort-merge to perform sort of large dataset while controlling memory pressure. 
        /// </summary>
        /// <param name="data">Data sequence</param>
        /// <param name="maxBufferRows">Max number of rows in each sort chunk.</param>
        /// <param name="sortColumnName">Sort column name</param>
        /// <returns>Yields sequence of IReadOnlyRow</returns>
        [ExtensionFunction(PrepareFunction = nameof(PrepareExternalSort), Name = "AI.ExternalSort", DaxNamespace = "PreProcessing")]
        public IEnumerable<IReadOnlyRow> ExternalSort(
                        [PassRowSchemaToPrepare] IEnumerable<IReadOnlyRow> data,
                        [PassValueToPrepare] string sortColumnName,
                        [PassValueToPrepare] double maxBufferRows = DefaultMaxBufferRows)
        {
            // The body is an iterator, so nothing here runs until the engine starts enumerating
            // the result, and the scope and sorted data are disposed only when enumeration ends or
            // the enumerator is disposed.
            using (new ExtensionScope(nameof(this.ExternalSort)))
            {
                Check.AssertArgumentNotNull(data, nameof(data));

                Check.Assert(sortColumnIndex >= 0, "Extension invoked without first calling prepare.");
                // The limit arrives as a double from DAX and is checked again here because it is
                // passed to the call separately from prepare. Values below 1000 are rejected; a
                // fractional value is rounded by Convert.ToInt32 (1500.5 becomes 1500).
                Check.Validate(maxBufferRows >= MinBufferRows, StringErrCodes.InvalidParameterValue, maxBufferRows, nameof(maxBufferRows));
                var tempFolder = System.IO.Path.GetTempPath();
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                ATracer.LogMessage($"Calling DiskBasedSort with temp folder:{tempFolder} MaxBufferRows:{maxBufferRows} Sort:{sortColumnIndex}");
                var sorter = new DiskBasedSort();

                // SortAsync is awaited synchronously because an iterator method cannot be async.
                // By the time it returns, every full chunk is already on disk and the last chunk
                // is sorted in memory.
                using (var sortedData = sorter.SortAsync(this.schema.Select((IReadOnlyColumn col) => new Tuple<string, Type>(col.Name, DbTypeConverter.ToClrType(col.DataType))).ToList(),
                                                    data,
                                                    this.sortColumnIndex,
                                                    tempFolder,
                                                    Convert.ToInt32(maxBufferRows)).GetAwaiter().GetResult())
                {
                    ATracer.LogMessage($"Sort completed:{stopwatch.ElapsedMilliseconds} ms");

                    // Built once per call and shared by every output row. Lookups ignore case, so
                    // "Price" and "price" both find the same column. Two columns differing only in
                    // case would make ToDictionary throw.
                    var colNameLookup = this.schema
                        .Select((IReadOnlyColumn value, int index) => new { Name = value.Name, index = index })
                        .ToDictionary(pair => pair.Name, pair => pair.index, StringComparer.OrdinalIgnoreCase);

                    ATracer.LogMessage($"Starting merge:");
                    // Each step of this loop drives one step of the heap merge, so rows go to the
                    // engine one at a time and are never all in memory together.
                    foreach (var row in sortedData.Data)
                    {
                        yield return new RowOnObjectArray(colNameLookup, row);
                    }

                    ATracer.LogMessage($"Merge completed:{stopwatch.ElapsedMilliseconds} ms");
                    stopwatch.Stop();
                }
            }
        }

        /// <summary>
        /// Compile-time prepare function, sets schema and sort column.
        /// </summary>
        /// <param name="schema">Input schema.</param>
        /// <param name="sortColumnName">Sort column name</param>
        /// <param name="maxBufferRows">Max number of rows in each sort chunk.</param>
        /// <returns>Returns the appropriate schema for all functions</returns>
        [PrepareFunction]
        public IReadOnlyRowSchema PrepareExternalSort(
                        IReadOnlyRowSchema schema,
                        string sortColumnName,
                        double maxBufferRows)
        {
            using (new ExtensionScope("AI.ExternalSort"))
            {
                Check.AssertArgumentNotNull(schema, nameof(schema));
                // Rejecting a bad buffer size here surfaces the error at compile time instead of
                // on the first read.
                Check.Validate(maxBufferRows >= MinBufferRows, StringErrCodes.InvalidParameterValue, maxBufferRows, nameof(maxBufferRows));

                // A column name that is not found gives a negative index, and the next check turns
                // that into a ColumnNotFound error.
                this.sortColumnIndex = schema.IndexOf(sortColumnName);
                Check.Validate(this.sortColumnIndex >= 0, StringErrCodes.ColumnNotFound, sortColumnName);
                // The schema is cloned so this instance keeps its own copy. The output schema is
                // the same as the input, because sorting never adds or removes columns.
                this.schema = (IRowSchema)((ICloneable)schema).Clone();
                return this.schema;
            }
        }

        /// <summary>
        /// RowOnObjectArray implements IReadOnlyRow for input rows to wrap around the IReadOnlyRow.
        ///
        /// This wrapper is requred because the outer consumer of the sort extension (DAX engine) doesn't dispose off the data rows between consecutive calls
        /// to Move Next(), for example, the consumer uses following access pattern:
        ///   - MoveNext()
        ///   - GetCurrent()
        ///   - MoveNext()
        ///   - GetCurrent()
        ///
        /// The DiskBasedSorter has to buffer and validate the IReadOnlyRow between consecutive MoveNext() calls and hence is wrapped around in
        /// RowOnObjectArray above.
        ///
        /// </summary>
        class RowOnObjectArray : IReadOnlyRow
        {
            private readonly object[] row;

            private readonly Dictionary<string, int> colNameLookup;

            public RowOnObjectArray(Dictionary<string, int> colNameLookup, object[] row)
            {
                this.colNameLookup = colNameLookup;
                this.row = row;
            }

            /// <summary>
            /// Each row wraps its own array, and a disk-backed chunk makes a new array for every
            /// row it reads, so a row handed out stays valid after the next MoveNext.
            /// </summary>
            public int Count => this.row.Length;

            public bool Pinned
            {
                get
                {
                    return false;
                }
                set
                {
                    throw new AiNotSupportedException();
                }
            }

            public object this[int index] => row[index];

            /// <summary>
            /// An unknown column name throws KeyNotFoundException from the dictionary; it does not
            /// return null.
            /// </summary>
            public object this[string columnName] => row[this.colNameLookup[columnName]];

            public IEnumerator<object> GetEnumerator()
            {
                // Return a copy of the row content, as the underlying IReadOnlyRow is not valid.
                return this.row.ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.row.GetEnumerator();
            }
        }
    }
}
