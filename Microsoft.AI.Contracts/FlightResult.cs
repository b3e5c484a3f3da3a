namespace Microsoft.AI.Contracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// FlightResult
    /// </summary>
    [DataContract(Name = "flightResult")]
    public sealed class FlightResult
    {
        /// <summary>
        /// Gets or sets the name of the feature.
        /// </summary>
        /// <value>
        /// The name of the feature.
        /// </value>
        [DataMember(Name = "featureName")]
        public string FeatureName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }
    }
}
