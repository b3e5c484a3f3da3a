namespace Microsoft.AI.Contracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// FlightResponse
    /// </summary>
    [DataContract]
    public sealed class FlightResponse
    {
        /// <summary>
        /// Gets or sets the flight results.
        /// </summary>
        /// <value>
        /// The flight results.
        /// </value>
        [DataMember(Name = "flightResults")]
        public IList<FlightResult> FlightResults { get; set; }
    }
}
