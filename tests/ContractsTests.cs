/*
 * Checks the JSON shape of the AI contracts with Newtonsoft.Json. Requests serialize under
 * camel-case member names in declaration order, and flight responses deserialize into per-feature
 * results. Configuration settings fill every omitted flag with true.
 */
using System.Collections.Generic;
using Microsoft.AI.Contracts;
using Microsoft.AI.Contracts.DataContracts;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class ContractsTests
    {
        [Fact]
        public void ContractsTravelAsJsonUnderTheirDataMemberNames()
        {
            // All four members are set, so the expected string below pins both every serialized
            // name and the order of the names.
            var request = new FlightRequest { FeatureNames = new[] { "AutoML" }, CapacityObjectId = "c", TenantObjectId = "t", UserObjectId = "u" };
            Assert.Equal(
                "{\"featureNames\":[\"AutoML\"],\"capacityObjectId\":\"c\",\"tenantObjectId\":\"t\",\"userObjectId\":\"u\"}",
                JsonConvert.SerializeObject(request));
            Assert.Equal("{\"capacityObjectId\":\"c\"}", JsonConvert.SerializeObject(new MWCTokenRequest { CapacityObjectId = "c" }));

            // The response holds two results, one enabled and one not, so the tuple comparison
            // checks that IsEnabled is read for each item and that the order is kept.
            var response = JsonConvert.DeserializeObject<FlightResponse>(
                "{\"flightResults\":[{\"featureName\":\"AutoML\",\"isEnabled\":true},{\"featureName\":\"Vision\",\"isEnabled\":false}]}");
            Assert.Equal(new[] { ("AutoML", true), ("Vision", false) }, new List<FlightResult>(response.FlightResults).ConvertAll(r => (r.FeatureName, r.IsEnabled)));
        }

        [Fact]
        public void SettingsDefaultToTrueAndShowTwoFlags()
        {
            // Only allowAutoML is given. The asserts show that the other flags come out true, and
            // that ToString lists just two of the three flags.
            var settings = JsonConvert.DeserializeObject<AiConfigurationSettings>("{\"allowAutoML\":false}");

            Assert.True(settings.AllowRemoteCalls);
            Assert.True(settings.EnableCognitiveServiceIntraRequestParallelism);
            Assert.Equal("{AllowRemoteCalls: True, AllowAutoML: False}", settings.ToString());
            Assert.Equal(
                "{\"allowRemoteCalls\":true,\"allowAutoML\":true,\"enableCognitiveServiceIntraRequestParallelism\":true}",
                JsonConvert.SerializeObject(new AiConfigurationSettings()));
        }
    }
}
