// Plays the query engine that hosts the AI.ExternalSort plug-in: reads a CSV file whose header gives each
// column as Name:DbType (Id:Int32,Name:String,Price:Double), hands the plug-in the schema and the rows as
// the host does, and prints the sorted rows. An empty field is a null.
//   dotnet run --project examples/ExternalSort -- <file.csv> <sort column> [max buffer rows]
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AI.Common.Metadata;
using Microsoft.AI.Mashup.Extensions;
using Microsoft.AnalysisServices.Dax.ExtensionInterfaces;

namespace ExternalSort
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ExternalSort <file.csv> <sort column> [max buffer rows]");
                return 2;
            }

            var columns = File.ReadLines(args[0]).First().Split(',')
                .Select(field => field.Split(':'))
                .Select(parts => new Column(parts[0], Enum.Parse<DbType>(parts[1])))
                .ToList();
            var schema = new RowSchema(columns);
            IEnumerable<IReadOnlyRow> rows = File.ReadLines(args[0]).Skip(1)
                .Select(line => new Row(schema, line.Split(',')
                    .Select((text, i) => text.Length == 0 ? null : Convert.ChangeType(text, DbTypeConverter.ToClrType(columns[i].DataType), CultureInfo.InvariantCulture))
                    .ToArray()));
            double maxBufferRows = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 25000;

            try
            {
                var plugin = new SortExtensions();
                plugin.PrepareExternalSort(schema, args[1], maxBufferRows);
                Console.WriteLine(string.Join(",", columns.Select(column => column.Name)));
                foreach (IReadOnlyRow row in plugin.ExternalSort(rows, args[1], maxBufferRows))
                {
                    Console.WriteLine(string.Join(",", row.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))));
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
        }
    }
}
