// Stand-in for the Power BI external contracts (Microsoft.PowerBI.DataMovement.ExternalContracts.*):
// the JSON error body of the Power BI API.
namespace Microsoft.PowerBI.DataMovement.ExternalContracts
{
    /// <summary>
    /// Who caused an error.
    /// </summary>
    public enum ExceptionCulprit
    {
        Unknown,
        User,
    }
}

namespace Microsoft.PowerBI.DataMovement.ExternalContracts.API
{
    public class PowerBIApiErrorResponse
    {
        public PowerBIApiError Error { get; set; }
    }

    public class PowerBIApiError
    {
        public string Code { get; set; }

        public PowerBIErrorDetails PowerBIErrorDetails { get; set; }
    }

    public class PowerBIErrorDetails
    {
        public ExceptionCulprit ExceptionCulprit { get; set; }
    }
}
