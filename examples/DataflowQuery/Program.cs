// Runs a query through the provider as an ADO.NET caller does, and prints the column names and every row.
//   dotnet run --project examples/DataflowQuery -- "<connection string>" "<query>" [name=value ...]
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.PowerBI.Dataflows.ADO.Provider;

namespace DataflowQuery
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DataflowQuery <connection string> <query> [name=value ...]");
                // Exit code 2 marks a usage error; 1 is kept for a failure while connecting or
                // querying, and 0 for success.
                return 2;
            }

            // Every connection, command and parameter comes from the provider's factory, as a
            // generic ADO.NET caller gets them, not from the provider's concrete types.
            DbProviderFactory factory = DataFlowsProviderFactory.Instance;
            try
            {
                using DbConnection connection = factory.CreateConnection();
                connection.ConnectionString = args[0];
                connection.Open();

                using DbCommand command = factory.CreateCommand();
                command.Connection = connection;
                command.CommandText = args[1];
                // Each argument after the query becomes a parameter, split at its first '='. For
                // example, "id=7=x" gives the name "id" and the value "7=x", and the value stays a
                // string. An argument with no '=' makes Substring throw, which the catch below
                // reports with exit code 1.
                foreach (string pair in args.Skip(2))
                {
                    DbParameter parameter = factory.CreateParameter();
                    parameter.ParameterName = pair.Substring(0, pair.IndexOf('='));
                    parameter.Value = pair.Substring(pair.IndexOf('=') + 1);
                    command.Parameters.Add(parameter);
                }

                using DbDataReader reader = command.ExecuteReader();
                // The header line lists the column names, separated by tabs, and is written before
                // any row is read.
                Console.WriteLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
                while (reader.Read())
                {
                    // A null prints as NULL. Other values are formatted in the invariant culture,
                    // so 1.5 prints the same on every machine.
                    Console.WriteLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount)
                        .Select(i => reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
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
