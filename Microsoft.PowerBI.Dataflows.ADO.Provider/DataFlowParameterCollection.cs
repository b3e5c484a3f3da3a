/*
 * Holds DataFlowParameter objects in a private list and exposes them through the
 * DbParameterCollection contract. Objects of any other type are rejected by validation checks on
 * add, index lookup and removal. Name lookups match the first parameter whose name equals the key
 * under ordinal, case-insensitive comparison. Names are not checked for uniqueness on add, so
 * duplicates can coexist, and every name-based member sees only the earliest one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Microsoft.ServicePlatform.Exceptions;
using Microsoft.ServicePlatform.Exceptions.Core;

namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowParameterCollection : DbParameterCollection
    {
        /// <summary>
        /// Insertion-ordered backing store; positions in this list are the indexes that the
        /// integer-based members use.
        /// </summary>
        private List<DataFlowParameter> parameters = new List<DataFlowParameter>();

        #region DbParameterCollection Overrides

        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override bool IsFixedSize
        {
            get
            {
                return false;
            }
        }

        public override int Count
        {
            get
            {
                return this.parameters.Count;
            }
        }

        public override object SyncRoot
        {
            get
            {
                return ((ICollection)this.parameters).SyncRoot;
            }
        }

        public override bool IsSynchronized
        {
            get
            {
                return ((ICollection)this.parameters).IsSynchronized;
            }
        }

        /// <summary>
        /// Returns the new item's index, which is the last position after appending: adding to an
        /// empty collection returns 0, and a second add returns 1. A null value fails the argument
        /// check before the type check runs.
        /// </summary>
        public override int Add(object value)
        {
            Check.AssertArgumentNotNull(value, nameof(value));
            Check.Validate(value is DataFlowParameter, (ServicePlatformErrorCode)"ValidationFailedError", nameof(DataFlowParameter), typeof(DataFlowParameter).Name);
            this.parameters.Add((DataFlowParameter)value);
            return this.parameters.Count - 1;
        }

        public override void AddRange(Array values)
        {
            Check.AssertArgumentNotNull(values, nameof(values));

            // Items are added one at a time through Add, so if an element fails validation, the
            // elements before it stay in the collection.
            foreach (object value in values)
            {
                this.Add(value);
            }
        }

        public override void Clear()
        {
            this.parameters.Clear();
        }

        public override bool Contains(string parameterName)
        {
            return this.parameters.Any(p => p.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public override bool Contains(object value)
        {
            // Unlike IndexOf(object) and Remove, this does not validate the type; a value that is
            // not a parameter simply yields false.
            return this.parameters.Contains(value);
        }

        public override void CopyTo(Array array, int index)
        {
            Check.AssertArgumentNotNull(array, nameof(array));
            // The target must be a DataFlowParameter array; an object[] or DbParameter[] fails
            // validation even though its elements could hold the items.
            Check.Validate(array is DataFlowParameter[], (ServicePlatformErrorCode)"ValidationFailedError", nameof(DataFlowParameter), typeof(DataFlowParameter).Name);
            this.parameters.CopyTo((DataFlowParameter[])array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return this.parameters.GetEnumerator();
        }

        public override int IndexOf(string parameterName)
        {
            // The counter is advanced before the comparison so that it equals the current item's
            // position; for names A, B, C, looking up "b" returns 1, and no match returns -1.
            int position = -1;
            foreach (DataFlowParameter parameter in this.parameters)
            {
                ++position;
                if (parameter.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return position;
                }
            }
            return -1;
        }

        public override int IndexOf(object value)
        {
            Check.Validate(value is DataFlowParameter, (ServicePlatformErrorCode)"ValidationFailedError", nameof(DataFlowParameter), typeof(DataFlowParameter).Name);
            // Returns -1 when the parameter is not in the list.
            return this.parameters.IndexOf((DataFlowParameter)value);
        }

        public override void Insert(int index, object value)
        {
            throw new NotImplementedException();
        }

        public override void Remove(object value)
        {
            Check.Validate(value is DataFlowParameter, (ServicePlatformErrorCode)"ValidationFailedError", nameof(DataFlowParameter), typeof(DataFlowParameter).Name);
            // Removing a parameter that is not present changes nothing.
            this.parameters.Remove((DataFlowParameter)value);
        }

        public override void RemoveAt(string parameterName)
        {
            // Only the first match is removed, so a later parameter with the same name stays, and
            // an unknown name leaves the collection unchanged.
            DataFlowParameter parameter = this.parameters.FirstOrDefault(p => p.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
            if (parameter != null)
            {
                this.parameters.Remove(parameter);
            }
        }

        public override void RemoveAt(int index)
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException from the list.
            this.parameters.RemoveAt(index);
        }

        protected override DbParameter GetParameter(int index)
        {
            return this.parameters[index];
        }

        /// <summary>
        /// Like IndexOf, this returns the first match, using ordinal, case-insensitive comparison.
        /// </summary>
        protected override DbParameter GetParameter(string parameterName)
        {
            return this.parameters.FirstOrDefault(p => p.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase));
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            throw new NotImplementedException();
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            throw new NotImplementedException();
        }

        #endregion DbParameterCollection Overrides

    }
}
