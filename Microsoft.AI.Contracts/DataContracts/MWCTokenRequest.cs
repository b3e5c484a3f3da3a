namespace Microsoft.AI.Contracts.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// MWC token request used to validate configuration calls.
    /// </summary>
    [DataContract]
    public class MWCTokenRequest
    {
        /// <summary>
        /// Gets or sets the capacityObjectId.
        /// </summary>
        [DataMember(Name = "capacityObjectId", IsRequired = false)]
        public string CapacityObjectId { get; set; }
    }
}
