// Stand-in for the query engine's extension interfaces (Microsoft.AnalysisServices.Dax.ExtensionInterfaces):
// the attributes a plug-in is found by, the row and schema interfaces, and the plain schema and row
// classes the host hands in. The engine itself is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Microsoft.AnalysisServices.Dax.ExtensionInterfaces
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExtensionFunctionAttribute : Attribute
    {
        public string PrepareFunction { get; set; }

        public string Name { get; set; }

        public string DaxNamespace { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PrepareFunctionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class PassRowSchemaToPrepareAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class PassValueToPrepareAttribute : Attribute
    {
    }

    public interface IReadOnlyColumn
    {
        string Name { get; }

        DbType DataType { get; }
    }

    public interface IReadOnlyRowSchema : IEnumerable<IReadOnlyColumn>
    {
        /// <summary>
        /// The column's position, or -1 when no column has the name.
        /// </summary>
        int IndexOf(string columnName);
    }

    public interface IRowSchema : IReadOnlyRowSchema
    {
    }

    public interface IReadOnlyRow : IEnumerable<object>
    {
        int Count { get; }

        bool Pinned { get; set; }

        object this[int index] { get; }

        object this[string columnName] { get; }
    }

    public class Column : IReadOnlyColumn
    {
        public Column(string name, DbType dataType)
        {
            this.Name = name;
            this.DataType = dataType;
        }

        public string Name { get; }

        public DbType DataType { get; }
    }

    /// <summary>
    /// The host's schema; column names compare case-insensitively.
    /// </summary>
    public class RowSchema : IRowSchema, ICloneable
    {
        private readonly List<IReadOnlyColumn> columns;

        public RowSchema(IEnumerable<IReadOnlyColumn> columns)
        {
            this.columns = columns.ToList();
        }

        public int IndexOf(string columnName) => this.columns.FindIndex(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));

        public object Clone() => new RowSchema(this.columns);

        public IEnumerator<IReadOnlyColumn> GetEnumerator() => this.columns.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// The host's row over an object array.
    /// </summary>
    public class Row : IReadOnlyRow
    {
        private readonly IReadOnlyRowSchema schema;
        private readonly object[] values;

        public Row(IReadOnlyRowSchema schema, object[] values)
        {
            this.schema = schema;
            this.values = values;
        }

        public int Count => this.values.Length;

        public bool Pinned { get; set; }

        public object this[int index] => this.values[index];

        public object this[string columnName] => this.values[this.schema.IndexOf(columnName)];

        public IEnumerator<object> GetEnumerator() => ((IEnumerable<object>)this.values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.values.GetEnumerator();
    }
}
