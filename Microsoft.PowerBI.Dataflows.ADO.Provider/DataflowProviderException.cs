/*
 * Defines the service exception the provider throws when the service reports a user-caused
 * failure, as GetMWCTokenAsync does. All three constructors, including the deserialization one,
 * set the same HResult, and the message constructor records the HTTP status code as a technical
 * detail under ServiceHttpStatusCode.
 */
namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    using System;
    using System.Net;
    using System.Runtime.Serialization;

    using Microsoft.ServicePlatform.Exceptions.Core;

    [Serializable]
    public class DataflowProviderException : ServiceException
    {
        private const int PfeOnPremisePowerbiServiceException = -1052442606;
        private const string ServiceHttpStatusCodeProperty = "ServiceHttpStatusCode";

        public DataflowProviderException()
        {
            this.HResult = DataflowProviderException.PfeOnPremisePowerbiServiceException;
        }

        public DataflowProviderException(string message, HttpStatusCode httpStatusCode) : base(message)
        {
            HResult = PfeOnPremisePowerbiServiceException;
            WithTechnicalDetails(ServiceHttpStatusCodeProperty, httpStatusCode.ToString());
        }

        public DataflowProviderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.HResult = DataflowProviderException.PfeOnPremisePowerbiServiceException;
        }
    }
}
