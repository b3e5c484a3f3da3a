namespace Microsoft.AI.Contracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// FlightRequest
    /// </summary>
    [DataContract]
    public sealed class FlightRequest
    {
        /// <summary>
        /// Gets or sets the feature name.
        /// </summary>
        /// <value>
        /// The name of the feature.
        /// </value>
        [DataMember(Name = "featureNames")]
        public string[] FeatureNames { get; set; }

        /// <summary>
        /// Gets or sets the capacity object identifier.
        /// </summary>
        /// <value>
        /// The capacity object identifier.
        /// </value>
        [DataMember(Name = "capacityObjectId")]
        public string CapacityObjectId { get; set; }

        /// <summary>
        /// Gets or sets the tenant object identifier.
        /// </summary>
        /// <value>
        /// The tenant object identifier.
        /// </value>
        [DataMember(Name = "tenantObjectId")]
        public string TenantObjectId { get; set; }

        /// <summary>
        /// Gets or sets the user object identifier.
        /// </summary>
        /// <value>
        /// The user object identifier.
        /// </value>
        [DataMember(Name = "userObjectId")]
        public string UserObjectId { get; set; }
    }
}
