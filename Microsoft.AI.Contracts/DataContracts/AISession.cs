namespace Microsoft.AI.Contracts.DataContracts
{
    using System;

    /// <summary>
    /// This is a session and blob going directly from client libraries with sas token.
    /// </summary>
    public class AISession
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary> 
        public Guid SessionId { get; set; }

        /// <summary>
        /// Gets or sets the blob url with SAS token.
        /// </summary>
        public string BlobUrlWithSasToken { get; set; }
    }
}
