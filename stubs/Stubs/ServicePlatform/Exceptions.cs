// Stand-in for the service platform's exception library (Microsoft.ServicePlatform.Exceptions.*):
// error codes, argument and validation checks, and the exceptions the provider throws and catches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.Serialization;

namespace Microsoft.ServicePlatform.Exceptions
{
    /// <summary>
    /// An error code, known by its name.
    /// </summary>
    public sealed record ServicePlatformErrorCode(string Name)
    {
        public static explicit operator ServicePlatformErrorCode(string name) => new ServicePlatformErrorCode(name);

        public override string ToString() => this.Name;
    }
}

namespace Microsoft.ServicePlatform.Exceptions.Core
{
    [Serializable]
    public class ServiceException : Exception
    {
        public ServiceException()
        {
        }

        public ServiceException(string message) : base(message)
        {
        }

        public ServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ServicePlatformErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Keeps the pair in the exception's Data.
        /// </summary>
        public ServiceException WithTechnicalDetails(string key, string value)
        {
            this.Data[key] = value;
            return this;
        }
    }

    /// <summary>
    /// A broken assumption inside the program.
    /// </summary>
    public class InternalErrorException : ServiceException
    {
        public InternalErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A request the user can correct; carries the error code and the values it names.
    /// </summary>
    public class UserErrorException : ServiceException
    {
        public UserErrorException(ServicePlatformErrorCode errorCode, string message, params object[] values) : base(message)
        {
            this.ErrorCode = errorCode;
            this.Values = values;
        }

        public object[] Values { get; }
    }

    public static class Check
    {
        private static readonly ServicePlatformErrorCode ValidationFailed = (ServicePlatformErrorCode)"ValidationFailedError";

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new InternalErrorException(message);
            }
        }

        public static void AssertArgumentNotNull(object value, string argumentName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void AssertArgumentNotNullOrEmpty(string value, string argumentName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Value cannot be null or empty.", argumentName);
            }
        }

        public static void Validate(bool condition, string message)
        {
            if (!condition)
            {
                throw new UserErrorException(ValidationFailed, message);
            }
        }

        public static void Validate(bool condition, ServicePlatformErrorCode errorCode, params object[] values)
        {
            if (!condition)
            {
                throw new UserErrorException(errorCode, $"{errorCode}: {string.Join(", ", values)}", values);
            }
        }

        public static ServiceException Fail(string message)
        {
            return new InternalErrorException(message);
        }
    }

    public static class ExceptionUtility
    {
        /// <summary>
        /// The exception a service error body describes, with its code and message.
        /// </summary>
        public static ServiceException DeserializeFromDataContract(DataContracts.ExceptionData exceptionData)
        {
            return new ServiceException(exceptionData.Message) { ErrorCode = (ServicePlatformErrorCode)exceptionData.Code };
        }
    }
}

namespace Microsoft.ServicePlatform.Exceptions.Common.Runtime
{
    using Microsoft.ServicePlatform.Exceptions.Core;

    /// <summary>
    /// The format an ApiException's arguments are written with.
    /// </summary>
    public sealed class MessageClass
    {
        public static readonly MessageClass Default = new MessageClass("{0}");

        public MessageClass(string format)
        {
            this.Format = format;
        }

        public string Format { get; }
    }

    /// <summary>
    /// A failed call to another service, with its status and response headers.
    /// </summary>
    public class ApiException : ServiceException
    {
        public ApiException(List<KeyValuePair<string, IList<string>>> responseHeaders, HttpStatusCode httpStatusCode, MessageClass messageClass, object[] args)
            : base(string.Format(CultureInfo.InvariantCulture, messageClass.Format, args))
        {
            this.ResponseHeaders = responseHeaders;
            this.HttpStatusCode = httpStatusCode;
        }

        public HttpStatusCode HttpStatusCode { get; }

        public List<KeyValuePair<string, IList<string>>> ResponseHeaders { get; set; }
    }
}

namespace Microsoft.ServicePlatform.Exceptions.DataContracts
{
    /// <summary>
    /// The JSON body of a service error.
    /// </summary>
    public class ExceptionData
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public DateTime TimeStamp { get; set; }

        public List<ExceptionDetail> Details { get; set; }
    }

    public class ExceptionDetail
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
