/*
 * Represents one input-only query parameter for the dataflow ADO.NET provider, holding a name, a
 * value and a DbType as plain auto-properties. When no DbType is given, it is inferred from the
 * value through TypeHelper. ResetDbType repeats that inference against whatever Value holds at the
 * time, so assigning a new Value later leaves DbType unchanged until ResetDbType is called.
 */
using System;
using System.Data;
using System.Data.Common;

using Microsoft.Dataflows.Core.Platform.Utilities;
using Microsoft.ServicePlatform.Exceptions.Core;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowParameter : DbParameter
    {
        /// <summary>
        /// Delegates to the three-argument constructor, inferring the type once from the initial
        /// value.
        /// </summary>
        public DataFlowParameter(string parameterName, object value)
            : this(parameterName, TypeHelper.InferTypeFromValue(value), value) { }

        public DataFlowParameter(string parameterName, DbType dbType, object value)
        {
            this.ParameterName = parameterName;
            this.DbType = dbType;
            this.Value = value;
        }

        #region DbParameter Overrides

        public override DbType DbType { get; set; }

        /// <summary>
        /// Direction is fixed to Input: the getter always returns Input, and the setter stores
        /// nothing and only asserts that the caller passed Input, so any other direction fails the
        /// assertion.
        /// </summary>
        public override ParameterDirection Direction
        {
            get
            {
                return ParameterDirection.Input;
            }
            set
            {
                Check.Assert(
                    value == ParameterDirection.Input,
                    $"Invalid ParameterDirection {value}");
            }
        }

        public override bool IsNullable { get; set; }

        public override int Size { get; set; }

        public override string ParameterName { get; set; }

        public override string SourceColumn
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override DataRowVersion SourceVersion
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override object Value { get; set; }

        public override bool SourceColumnNullMapping
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void ResetDbType()
        {
            this.DbType = TypeHelper.InferTypeFromValue(this.Value);
        }

        #endregion DbParameter Overrides
    }
}
