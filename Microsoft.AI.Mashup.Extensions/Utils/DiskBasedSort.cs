using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Microsoft.AI.Common.Exceptions;
using Microsoft.AI.Common.Metadata;
using Microsoft.AI.Common.Telemetry;

namespace Microsoft.AI.Mashup.Extensions.Utils
{
    /// <summary>
    /// DiskBasedSort provides sort functionality on large input data without exhausting memory.
    /// It buffers the input data in integer chunks of RAM, then flushes the chunks to disk, and performs
    /// sort-merge to get the sorted output.
    /// </summary>
    public class DiskBasedSort
    {
        class ChunkBuffer : IDisposable
        {
            private readonly int sortColIndex;

            private readonly List<Tuple<string, Type>> schema;

            List<object[]> memoryBuffer;

            readonly string dataFile;

            CsvReader csvReader;

            public object[] CurrentRow { get; private set; }

            int currentRowIndex = -1;

            public ChunkBuffer(List<Tuple<string, Type>> schema, int sortColIndex, string tempFolder)
            {
                this.schema = schema;
                this.memoryBuffer = new List<object[]>();
                this.sortColIndex = sortColIndex;
                // A GUID name keeps chunk files from colliding, both within one sort and between
                // sorts running at the same time in the shared temp folder.
                this.dataFile = Path.Combine(tempFolder, "P" + Guid.NewGuid().ToString() + ".dat");
            }

            /// <summary>
            /// Adds an input row to the memory buffer.
            /// The rows are cloned, so that the state of the row is not lost between iterations.
            /// </summary>
            public void Push(IEnumerable<object> row)
            {
                // The values are copied into a new array because the input row may be reused or
                // become invalid when the source moves on.
                this.memoryBuffer.Add(row.ToArray());
            }

            /// <summary>
            /// Sorts the memory buffer, optionally disk flushes it, resets the states and initializes for conesecutive sort ops.
            /// </summary>
            public async Task SortAsync(bool flushToDisk)
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // Yield makes the caller's await return straight away, so the caller can keep
                // reading input into the next chunk while this chunk sorts and flushes on another
                // thread.
                await Task.Yield();
                var rowCount = this.memoryBuffer.Count;
                // Sort the buffer, inline
                this.memoryBuffer.Sort(
                    (x, y) => DataHelper.ObjectComparer(x[this.sortColIndex], y[this.sortColIndex], this.schema[this.sortColIndex].Item2));

                if (flushToDisk)
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var writer = new StreamWriter(ms))
                        {
                            using (var csvWriter = new CsvWriter(writer))
                            {
                                int iRow = 0;
                                while (iRow < this.memoryBuffer.Count)
                                {
                                    for (int iColumn = 0; iColumn < this.memoryBuffer[iRow].Length; iColumn++)
                                    {
                                        // Every value is written as invariant-culture text, dates in the
                                        // round-trip format that keeps fractions of a second. A null
                                        // becomes an empty field, which is read back as null.
                                        var value = this.memoryBuffer[iRow][iColumn];
                                        csvWriter.WriteField(value is DateTime || value is DateTimeOffset ? ((IFormattable)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
                                    }

                                    // release the row
                                    this.memoryBuffer[iRow] = null;

                                    await csvWriter.NextRecordAsync();

                                    iRow++;
                                }

                                writer.Flush();

                                using (var fs = new FileStream(this.dataFile, FileMode.Create))
                                {
                                    // Only the first ms.Length bytes of GetBuffer are real data;
                                    // the rest of the buffer is unused spare capacity.
                                    await fs.WriteAsync(ms.GetBuffer(), 0, (int)ms.Length);
                                }
                            }
                        }
                    }

                    // This will release the reference to the memory buffer
                    this.memoryBuffer = null;

                    // Prepare for read
                    var readStream = new StreamReader(new FileStream(this.dataFile, FileMode.Open));
                    // The csv reader is disposed in Dispose(), which closes the read stream.
                    this.csvReader = new CsvReader(readStream, GetCsvReaderConfig());
                    // No header row is written, so the reader must not treat the first row as a
                    // header.
                    this.csvReader.Configuration.HasHeaderRecord = false;
                }

                // Loads the first row into CurrentRow so that BuildMinHeap can compare chunks
                // straight away. An empty chunk leaves CurrentRow null.
                this.MoveNext();

                stopwatch.Stop();
                ATracer.LogMessage($"Sorted {rowCount} rows in {stopwatch.ElapsedMilliseconds}ms. FlushToDIsk:{flushToDisk}");
            }

            /// <summary>
            /// Read the next row from the sorted buffer, either from memory or from disk.
            /// </summary>
            public bool MoveNext()
            {
                this.currentRowIndex++;
                this.CurrentRow = null;
                if (this.csvReader == null)
                {
                    // This is the in-memory case, used only for the final chunk. Once the index
                    // passes the end, CurrentRow is null.
                    this.CurrentRow = this.memoryBuffer != null && this.currentRowIndex >= 0 && this.currentRowIndex < this.memoryBuffer.Count
                        ? this.memoryBuffer[this.currentRowIndex]
                        : null;
                }
                else
                {
                    if (this.csvReader.Read())
                    {
                        // populate row from data file
                        this.CurrentRow = new object[this.schema.Count];
                        for (int iColumn = 0; iColumn < this.schema.Count; iColumn++)
                        {
                            // Columns are read by position and converted back to their schema
                            // types. This relies on the write order matching the schema order
                            // exactly. An empty field is a null, whatever the type.
                            this.CurrentRow[iColumn] = this.csvReader.GetField(iColumn).Length == 0 ? null : this.csvReader.GetField(this.schema[iColumn].Item2, iColumn);
                        }
                    }
                }

                return this.CurrentRow != null;
            }

            /// <summary>
            /// Disk resources are disposed off if set to write out to disk.
            /// </summary>
            public void Dispose()
            {
                // Errors during cleanup are logged rather than thrown, so a failure to dispose the
                // reader does not stop the temp file from being deleted.
                void SafeCall(Action action)
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        ATracer.LogWarning("Warning:" + ex.Message);
                    }
                }

                SafeCall(() =>
                {
                    if (this.csvReader != null)
                    {
                        // Disposes off the underlying read stream as well.
                        this.csvReader.Dispose();
                        this.csvReader = null;
                    }
                });

                SafeCall(() =>
                {
                    // Chunks that never went to disk have no file, so only files that exist are
                    // deleted.
                    if (File.Exists(this.dataFile))
                    {
                        File.Delete(this.dataFile);
                    }
                });
            }
        }

        /// <summary>
        /// The SortedData class is wrapped around SortedEnumerableOnBufferList.
        /// The wrapper is required to dispose of the underlying data buffers on Dispose().
        /// SortedData is what is returned to the caller as the output, DAX engine in our case.
        /// </summary>
        class SortedData : ISortedData
        {
            readonly private SortedEnumerableOnBufferList sortedEnumerator;

            private bool disposedValue;

            public SortedData(SortedEnumerableOnBufferList sortedEnumerator)
            {
                this.sortedEnumerator = sortedEnumerator;
            }

            /// <summary>
            /// The finalizer is a backstop for when the consumer drops the sequence without
            /// disposing it, so the chunk files still get released.
            /// </summary>
            ~SortedData()
            {
                Dispose(false);
            }

            public IEnumerable<object[]> Data => this.sortedEnumerator;

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposedValue)
                {
                    try
                    {
                        // Errors from dispose are swallowed, so disposing never throws to the
                        // engine.
                        this.sortedEnumerator?.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    this.disposedValue = true;
                }
            }
        }

        /// <summary>
        /// Provides an enumerator over sorted (memory and disk) data buffers.
        /// Does a sort-merge using min-heap.
        /// </summary>
        private class SortedEnumerableOnBufferList : IEnumerable<object[]>, IEnumerator<object[]>
        {
            private readonly List<Tuple<string, Type>> schema;

            private readonly int sortColIndex;

            private readonly List<ChunkBuffer> bufferList;

            /// <summary>
            /// The first MoveNext builds the heap from each chunk's first row. Every later call
            /// moves the top chunk forward one row instead.
            /// </summary>
            private bool isHeapified;

            public SortedEnumerableOnBufferList(List<Tuple<string, Type>> schema, int sortColIndex, List<ChunkBuffer> bufferList)
            {
                this.schema = schema;
                this.sortColIndex = sortColIndex;
                this.bufferList = bufferList;
                this.isHeapified = false;
            }

            /// <summary>
            /// Index 0 is the heap root: the chunk whose current row has the smallest sort key.
            /// </summary>
            public object[] Current => this.bufferList[0].CurrentRow;

            object IEnumerator.Current => this.bufferList[0].CurrentRow;

            public IEnumerator<object[]> GetEnumerator()
            {
                // The object is its own enumerator, so the sorted data can be enumerated only
                // once. Reset throws.
                return this;
            }

            public bool MoveNext()
            {
                if (!this.isHeapified)
                {
                    BuildMinHeap();
                    this.isHeapified = true;
                }
                else
                {
                    ReadNextRow();
                }

                // If every chunk is empty, or the root chunk has no row, enumeration stops.
                return this.bufferList.Count > 0 && this.bufferList[0].CurrentRow != null;
            }

            public void Reset()
            {
                throw new AiNotSupportedException();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }

            public void Dispose()
            {
                this.bufferList.ForEach(buf => buf?.Dispose());
                this.bufferList.Clear();
            }

            private void BuildMinHeap()
            {
                // Sifts down from the last parent to the root. For example, with 5 chunks it
                // starts at index 1, then does index 0.
                for (var i = (this.bufferList.Count / 2) - 1; i >= 0; i--)
                {
                    Heapify(i);
                }
            }

            /// <summary>
            /// Orders the sub-heap to ensure min heap property is satisfied for all nodes in sub-heap.
            /// </summary>
            private void Heapify(int index)
            {
                // Each chunk's CurrentRow must be non-null here; the compares below read a column
                // from it without checking.
                while (index < this.bufferList.Count)
                {
                    var min = index;
                    var left = (2 * index) + 1;
                    var right = left + 1;

                    // A comparer result of 1 means the parent is greater, so the child becomes the
                    // new minimum. Equal keys are never swapped.
                    if (left < this.bufferList.Count && DataHelper.ObjectComparer(this.bufferList[min].CurrentRow[this.sortColIndex], this.bufferList[left].CurrentRow[this.sortColIndex], this.schema[this.sortColIndex].Item2) == 1)
                    {
                        min = left;
                    }

                    if (right < this.bufferList.Count && DataHelper.ObjectComparer(this.bufferList[min].CurrentRow[this.sortColIndex], this.bufferList[right].CurrentRow[this.sortColIndex], this.schema[this.sortColIndex].Item2) == 1)
                    {
                        min = right;
                    }

                    if (index == min)
                    {
                        return;
                    }

                    Swap(index, min);
                    index = min;
                }
            }

            private void Swap(int i, int j)
            {
                var tmp = this.bufferList[i];
                this.bufferList[i] = this.bufferList[j];
                this.bufferList[j] = tmp;
            }

            /// <summary>
            /// Reads the next row from one of the N buffers, using the min-heap to decide which buffer to hold off.
            /// </summary>
            private void ReadNextRow()
            {
                if (this.bufferList.Count == 0)
                {
                    return;
                }

                // An empty chunk is swapped to the end, disposed, which deletes its file, and
                // removed. Then the new root is sifted down.
                if (!this.bufferList[0].MoveNext())
                {
                    // Extract last and remove
                    var last = this.bufferList.Count - 1;
                    Swap(0, last);

                    this.bufferList[last].Dispose();
                    this.bufferList.RemoveAt(last);
                }

                if (this.bufferList.Count > 0)
                {
                    Heapify(0);
                }
            }
        }

        public async Task<ISortedData> SortAsync(List<Tuple<string, Type>> schema, IEnumerable<IEnumerable<object>> data, int sortColIndex, string tempFolder, int maxBufferRows)
        {
            var bufferList = new List<ChunkBuffer>();
            Task lastOp = Task.CompletedTask;
            try
            {
                var cb = NewBuffer();
                long rowsRead = 0;

                // Flush of buffers to disk is used for memory pressure control.
                // We consume input data into chunks and sort each chunk separately.
                // Then we'd get N sorted buffers which are merge-sorted using a heap.
                long bufferRows = 0;
                foreach (var row in data)
                {
                    // Checking before the push means a chunk is flushed only when another row
                    // arrives. Because of that, the final chunk is never empty unless there was no
                    // input at all, and it always stays in memory.
                    if (bufferRows >= maxBufferRows)
                    {
                        // Waiting for the previous flush first keeps at most two chunks in memory
                        // at once: the one being flushed and the one being filled.
                        await lastOp;

                        // Start to sort and flush the current chunk async.
                        lastOp = cb.SortAsync(true);

                        cb = NewBuffer();
                        bufferRows = 0;
                    }

                    cb.Push(row);
                    rowsRead++;
                    bufferRows++;
                    if (rowsRead % 10000 == 0)
                    {
                        ATracer.LogMessage($"Read {rowsRead} rows from input.");
                    }
                }

                await lastOp;
                await cb.SortAsync(false);
            }
            catch (Exception)
            {
                // If anything fails, every chunk created so far, including ones already on disk,
                // is disposed so its temp file is removed. A flush still running is waited for
                // first, so that the file and reader it makes are released too.
                await lastOp.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                bufferList.ForEach(buf => buf?.Dispose());
                throw;
            }

            return new SortedData(
                new SortedEnumerableOnBufferList(schema, sortColIndex, bufferList));

            ChunkBuffer NewBuffer()
            {
                var cb = new ChunkBuffer(schema, sortColIndex, tempFolder);
                bufferList.Add(cb);
                return cb;
            }
        }

        public static CsvHelper.Configuration.Configuration GetCsvReaderConfig()
        {
            var config = new CsvHelper.Configuration.Configuration();
            // Values are written as invariant-culture text, so they are parsed the same way. The
            // delimiter stays the current culture's, as the writer's does.
            config.CultureInfo = CultureInfo.InvariantCulture;
            // Dates come back with the kind or offset they were written with.
            config.TypeConverterOptionsCache.GetOptions<DateTime>().DateTimeStyle = DateTimeStyles.RoundtripKind;
            // An empty field in an int column is treated as null.
            config.TypeConverterOptionsCache.GetOptions<int>().NullValues.Add(String.Empty);
            ReplaceWithNullableConverter<int>(config);
            ReplaceWithNullableConverter<double>(config);
            ReplaceWithNullableConverter<long>(config);
            ReplaceWithNullableConverter<decimal>(config);
            ReplaceWithNullableConverter<DateTime>(config);
            ReplaceWithNullableConverter<bool>(config);

            return config;
        }

        /// <summary>
        /// Data can be read back with default converters treating the string empty as non-null. This retains the null representation.
        /// </summary>
        /// <typeparam name="T">Type to replace default converter with nullable converter.</typeparam>
        /// <param name="config">Configuration to be updated.</param>
        private static void ReplaceWithNullableConverter<T>(CsvHelper.Configuration.Configuration config)
        {
            var converter = config.TypeConverterCache.GetConverter<T>();
            if (converter != null)
            {
                config.TypeConverterCache.RemoveConverter<T>();
                // The default converter is wrapped, not replaced, so non-empty text is still
                // parsed the usual way.
                config.TypeConverterCache.AddConverter<T>(new NullableTypeConverter(converter));
            }
        }

        /// <summary>
        /// This delegates to base converter after treating empty strings as null.
        /// </summary>
        class NullableTypeConverter : ITypeConverter
        {
            private readonly ITypeConverter baseConverter;

            public NullableTypeConverter(ITypeConverter baseConverter)
            {
                this.baseConverter = baseConverter;
            }

            public object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
            {
                // Empty text is returned as null before the base converter sees it, because
                // otherwise a null written out as an empty field would fail to parse for value
                // types.
                if (string.IsNullOrEmpty(text))
                {
                    return null;
                }

                return this.baseConverter.ConvertFromString(text, row, memberMapData);
            }

            public string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
            {
                return this.baseConverter.ConvertToString(value, row, memberMapData);
            }
        }
    }
}
