/*
 * Exercises the provider's parameter types directly, with no service involved. DataFlowParameter
 * infers its DbType from its value and accepts only the input direction. The command's parameter
 * collection holds only DataFlowParameter items and matches names by string, ignoring case.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.PowerBI.Dataflows.ADO.Provider;
using Microsoft.ServicePlatform.Exceptions.Core;
using Xunit;

namespace Tests
{
    public class ParameterTests
    {
        [Fact]
        public void ParameterInfersItsTypeAndIsInputOnly()
        {
            // 42 is an int, so the inferred type is Int32. After the value becomes 4.5,
            // ResetDbType recomputes it as Double, while a parameter made by the factory with no
            // value reports String.
            var parameter = new DataFlowParameter("@n", 42);
            Assert.Equal(DbType.Int32, parameter.DbType);
            parameter.Value = 4.5;
            parameter.ResetDbType();
            Assert.Equal(DbType.Double, parameter.DbType);
            Assert.Equal(DbType.String, DataFlowsProviderFactory.Instance.CreateParameter().DbType);

            parameter.Direction = ParameterDirection.Input;
            // Setting Input again is allowed, but any other direction throws
            // InternalErrorException rather than an argument exception.
            Assert.Throws<InternalErrorException>(() => parameter.Direction = ParameterDirection.Output);
        }

        [Fact]
        public void CollectionKeepsOnlyDataFlowParametersAndFindsNamesIgnoringCase()
        {
            DbParameterCollection parameters = new DataFlowCommand().Parameters;
            var first = new DataFlowParameter("@city", "Seattle");
            var second = new DataFlowParameter("@CITY", "Denver");
            var third = new DataFlowParameter("@staff", 5);

            // Add returns the new item's index, which is 0 for the first item.
            Assert.Equal(0, parameters.Add(first));
            Assert.Throws<ArgumentNullException>(() => parameters.Add(null));
            // The string in the middle makes AddRange throw after second is already in and before
            // third is added, so the count is two.
            Assert.Throws<UserErrorException>(() => parameters.AddRange(new object[] { second, "not a parameter", third }));
            Assert.Equal(2, parameters.Count);

            Assert.True(parameters.Contains("@City"));
            // Name lookups ignore case and take the first match, so "@City" finds first at 0 even
            // though second also matches. "@staff" was never added and gives -1.
            Assert.Equal(0, parameters.IndexOf("@City"));
            Assert.Equal(-1, parameters.IndexOf("@staff"));
            Assert.Same(first, parameters["@city"]);
            // The object overload throws for a non-parameter instead of returning -1 as the string
            // overload does.
            Assert.Throws<UserErrorException>(() => parameters.IndexOf((object)"@city"));

            // CopyTo accepts only a DataFlowParameter array and refuses an object array of the
            // right size.
            Assert.Throws<UserErrorException>(() => parameters.CopyTo(new object[2], 0));
            var copy = new DataFlowParameter[2];
            parameters.CopyTo(copy, 0);
            Assert.Equal(new[] { first, second }, copy);

            // Removing a missing name does nothing. Removing by a matching name takes out the
            // first match only, leaving second.
            parameters.RemoveAt("@nothing");
            parameters.RemoveAt("@City");
            Assert.Same(second, Assert.Single(parameters));
            Assert.Throws<UserErrorException>(() => parameters.Remove("@CITY"));
        }
    }
}
