/*
 * Gives the JSON shape of command text. DataFlowCommand reads only its Query property, and the
 * remaining properties are just carried.
 */
namespace Microsoft.PowerBI.Dataflows.ADO.Provider
{
    public class DataFlowCommandText
    {
        public string WorkspaceId { get; set; }
        public string WorkspaceType { get; set; }
        public string DataflowId { get; set; }
        public string ServiceEndpoint { get; set; }
        public string AccessToken { get; set; }
        public string Query { get; set; }
        public string EntityName { get; set; }
    }
}
