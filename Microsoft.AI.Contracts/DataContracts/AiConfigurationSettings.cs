namespace Microsoft.AI.Contracts.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The AI configuration settings.
    /// </summary>
    [DataContract]
    public class AiConfigurationSettings
    {
        /// <summary>
        /// The allow remote calls default value.
        /// </summary>
        public static readonly bool AllowRemoteCallsDefaultValue = true;

        /// <summary>
        /// The allow auto ml default value.
        /// </summary>
        public static readonly bool AllowAutoMLDefaultValue = true;

        /// <summary>
        /// The enable cognitive service intra-request parallelism default value.
        /// </summary>
        public static readonly bool EnableCognitiveServiceIntraRequestParallelismDefaultValue = true;

        /// <summary>
        /// Gets or sets an instance of <see cref="bool"/> indicating wheter remote call should be allowed or not.
        /// </summary>
        [DataMember(Name = "allowRemoteCalls")]
        public bool AllowRemoteCalls { get; set; } = AllowRemoteCallsDefaultValue;

        /// <summary>
        /// Gets or sets an instance of <see cref="bool"/> indicating if AutoML should be used or not.
        /// </summary>
        [DataMember(Name = "allowAutoML")]
        public bool AllowAutoML { get; set; } = AllowAutoMLDefaultValue;

        /// <summary>
        /// Gets or sets an instance of <see cref="bool"/> indicating whether to use parallelism when calling Cognitive Services' APIs.
        /// </summary>
        [DataMember(Name = "enableCognitiveServiceIntraRequestParallelism")]
        public bool EnableCognitiveServiceIntraRequestParallelism { get; set; } = EnableCognitiveServiceIntraRequestParallelismDefaultValue;

        /// <summary>
        /// Generate an override string representation for debugging purposes.
        /// </summary>
        /// <returns>A string representation of the current object.</returns>
        public override string ToString()
        {
            // The doubled braces are escapes for literal braces, so with default settings this
            // returns "{AllowRemoteCalls: True, AllowAutoML: True}". Only these two flags are
            // written out, and bool formats as "True" or "False".
            return $"{{{nameof(this.AllowRemoteCalls)}: {this.AllowRemoteCalls}, {nameof(this.AllowAutoML)}: {this.AllowAutoML}}}";
        }
    }
}
