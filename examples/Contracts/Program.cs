// Shows the contracts as they travel: prints a FlightRequest and the default AiConfigurationSettings as
// JSON, then reads back a FlightResponse given on the command line, or on stdin, and prints its results.
//   dotnet run --project examples/Contracts -- '{"flightResults":[{"featureName":"AutoML","isEnabled":true}]}'
using System;
using System.Collections.Generic;
using Microsoft.AI.Contracts;
using Microsoft.AI.Contracts.DataContracts;
using Newtonsoft.Json;

namespace Contracts
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var request = new FlightRequest
            {
                FeatureNames = new[] { "AutoML", "CognitiveServices" },
                CapacityObjectId = "c7d3e0a2-0f4b-4c55-9a61-5d2e8b7f1a30",
                TenantObjectId = "1e6b9f24-3a7c-4d8e-b5f0-92c4d1a6e873",
                UserObjectId = "a4f8c2d6-7b1e-4e9a-8c3f-0d5b6e2a9174",
            };
            Console.WriteLine(JsonConvert.SerializeObject(request));

            var settings = new AiConfigurationSettings();
            Console.WriteLine(JsonConvert.SerializeObject(settings));
            Console.WriteLine(settings);

            var response = JsonConvert.DeserializeObject<FlightResponse>(args.Length > 0 ? args[0] : Console.In.ReadToEnd());
            foreach (FlightResult result in response?.FlightResults ?? new List<FlightResult>())
            {
                Console.WriteLine($"{result.FeatureName}: {(result.IsEnabled ? "enabled" : "disabled")}");
            }
        }
    }
}
