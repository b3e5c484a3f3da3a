/*
 * Tests an external sort plugin and a disk-based sorter over shared fixtures: a nine-column schema
 * and a seeded generator of shuffled rows. The tests call PrepareExternalSort before ExternalSort,
 * and calling ExternalSort unprepared is expected to fail. ChunkFiles takes a snapshot of matching
 * temp files before and after a sort, so the tests can see chunk files appear on disk and then
 * disappear. The last test sorts rows through DiskBasedSort and checks that its CSV reader config
 * turns empty fields into null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using Microsoft.AI.Common.Exceptions;
using Microsoft.AI.Mashup.Extensions;
using Microsoft.AI.Mashup.Extensions.Utils;
using Microsoft.AnalysisServices.Dax.ExtensionInterfaces;
using Microsoft.ServicePlatform.Exceptions.Core;
using Xunit;

namespace Tests
{
    public class SortTests
    {
        /// <summary>
        /// The columns cover each value type the sort must write to disk and read back.
        /// </summary>
        private static readonly RowSchema Schema = new RowSchema(new[]
        {
            new Column("Id", DbType.Int32), new Column("Price", DbType.Double), new Column("Rank", DbType.Int32),
            new Column("Count", DbType.Int64), new Column("Amount", DbType.Decimal), new Column("When", DbType.DateTime),
            new Column("Flag", DbType.Boolean), new Column("Name", DbType.String), new Column("Small", DbType.Int16),
        });

        /// <summary>
        /// Rows in shuffled order, every column but the id null now and then, prices that repeat and
        /// times with fractions of a second.
        /// </summary>
        private static List<IReadOnlyRow> Rows(int count)
        {
            // The fixed seed makes the shuffle and every derived value the same on each run.
            var random = new Random(7);
            // The id i is unique and never null, so it matches each output row to its input row.
            // Prices repeat every 500 ids, so ids 3 and 503 both get 3.75. An id of 0 (or any
            // multiple of 2,3,4,5,6,7,9,11,13 as listed) nulls those columns.
            return Enumerable.Range(0, count).OrderBy(_ => random.Next()).Select(i => (IReadOnlyRow)new Row(Schema, new object[]
            {
                i, i % 13 == 0 ? null : (i % 500) * 1.25, i % 7 == 0 ? null : i % 50, i % 11 == 0 ? null : i * 100000000L,
                i % 5 == 0 ? null : i / 8m, i % 3 == 0 ? null : new DateTime(2026, 1, 1).AddMinutes(i).AddTicks(i * 1234567), i % 4 == 0 ? null : i % 2 == 0,
                i % 6 == 0 ? null : "name" + i, i % 9 == 0 ? null : (short)i,
            })).ToList();
        }

        /// <summary>
        /// Files that existed before a test are subtracted by the callers, so only this sort's
        /// chunks count.
        /// </summary>
        private static string[] ChunkFiles() => Directory.GetFiles(Path.GetTempPath(), "P*.dat");

        [Fact]
        public void PrepareFindsTheColumnAndReturnsACloneOfTheSchema()
        {
            // The lowercase "price" must resolve to the "Price" column, so the test expects name
            // lookup to ignore case.
            IReadOnlyRowSchema output = new SortExtensions().PrepareExternalSort(Schema, "price", 1000);

            Assert.NotSame(Schema, output);
            Assert.Equal(Schema.Select(c => (c.Name, c.DataType)), output.Select(c => (c.Name, c.DataType)));
        }

        [Fact]
        public void SortYieldsEveryRowInOrderThroughChunksOnDisk()
        {
            // A culture with comma decimals and day-first dates must not change what comes back.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE, text written with comma decimals and day-first dates would not parse
            // back the same if the sort used the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            List<IReadOnlyRow> input = Rows(2500);
            var before = ChunkFiles();
            var plugin = new SortExtensions();
            plugin.PrepareExternalSort(Schema, "Price", 1000);

            var output = new List<IReadOnlyRow>();
            foreach (IReadOnlyRow row in plugin.ExternalSort(input, "Price", 1000))
            {
                if (output.Count == 0)
                {
                    // The chunks must already be on disk when the first row arrives.
                    Assert.Equal(2, ChunkFiles().Except(before).Count());
                }

                output.Add(row);
            }

            // Finishing the enumeration must delete every chunk the sort created.
            Assert.Empty(ChunkFiles().Except(before));
            Assert.Equal(input.Count, output.Count);
            var prices = output.Select(row => (double?)row["PRICE"]).ToList();
            // OrderBy on double? puts nulls first, so null prices must lead the output.
            Assert.Equal(prices.OrderBy(price => price), prices);
            var inputById = input.ToDictionary(row => (int)row[0]);
            // Whole rows must come back with the same values, including sub-second ticks and
            // decimals.
            Assert.All(output, row => Assert.Equal(inputById[(int)row["id"]], row.ToArray()));
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void DisposingTheSortedDataEarlyRemovesTheChunkFiles()
        {
            var before = ChunkFiles();
            var plugin = new SortExtensions();
            plugin.PrepareExternalSort(Schema, "Rank", 1000);

            // First stops enumerating after one row, and disposing the enumerator must remove the
            // chunk files. Null ranks sort first, so the first row's rank is null.
            Assert.Null(plugin.ExternalSort(Rows(3000), "Rank", 1000).First()[2]);
            Assert.Empty(ChunkFiles().Except(before));
        }

        [Fact]
        public void BadCallsFailWithThePluginsErrors()
        {
            var plugin = new SortExtensions();
            // ToList forces the lazy sort to run, and it fails because PrepareExternalSort was
            // never called.
            Assert.Throws<InternalErrorException>(() => plugin.ExternalSort(Rows(1), "Price", 1000).ToList());

            // A limit of 999 is rejected and 1000 is accepted, so 1000 is the smallest allowed
            // value.
            var tooSmall = Assert.Throws<UserErrorException>(() => plugin.PrepareExternalSort(Schema, "Price", 999));
            Assert.Equal(StringErrCodes.InvalidParameterValue, tooSmall.ErrorCode);
            var unknown = Assert.Throws<UserErrorException>(() => plugin.PrepareExternalSort(Schema, "Cost", 1000));
            Assert.Equal(StringErrCodes.ColumnNotFound, unknown.ErrorCode);

            plugin.PrepareExternalSort(Schema, "Price", 1000);
            // A fractional 999.5 is also below the minimum.
            tooSmall = Assert.Throws<UserErrorException>(() => plugin.ExternalSort(Rows(1), "Price", 999.5).ToList());
            Assert.Equal(StringErrCodes.InvalidParameterValue, tooSmall.ErrorCode);
        }

        [Fact]
        public async Task DiskBasedSortSortsPlainRowsAndItsCsvConfigReadsEmptyTextAsNull()
        {
            var schema = new List<Tuple<string, Type>> { Tuple.Create("Key", typeof(long)), Tuple.Create("Name", typeof(string)) };
            var rows = new[] { new object[] { 3L, "c" }, new object[] { null, "none" }, new object[] { 1L, "a" }, new object[] { 2L, "b" } };

            // The sort key is column 0, and the row with a null key comes first.
            using (ISortedData sorted = await new DiskBasedSort().SortAsync(schema, rows, 0, Path.GetTempPath(), 2))
            {
                Assert.Equal(new[] { "none", "a", "b", "c" }, sorted.Data.Select(row => (string)row[1]));
            }

            // The line has seven fields, and every empty one must read as null whatever its type.
            using var reader = new CsvReader(new StringReader(",,,,,,x\n"), DiskBasedSort.GetCsvReaderConfig());
            reader.Configuration.HasHeaderRecord = false;
            reader.Read();
            var types = new[] { typeof(int), typeof(long), typeof(double), typeof(decimal), typeof(DateTime), typeof(bool), typeof(string) };
            Assert.Equal(new object[] { null, null, null, null, null, null, "x" }, types.Select((type, i) => reader.GetField(type, i)));
        }
    }
}
