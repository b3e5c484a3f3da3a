// Stand-in for the dataflow service that the ADO.NET provider calls; the real service can't be had here.
// It serves exactly the calls DataflowHttpClient makes, over the data in a folder: each dataflow is a
// SQL script <data>/<workspaceId>/<dataflowId>.sql, loaded into an in-memory SQLite database that runs
// the query. User access tokens are only checked to be present (sign-in is not rebuilt); dataflow
// tokens are JWTs signed with a key made at start.
//   dotnet run --project stubs/DataflowService -- --urls http://localhost:5001 --data <folder>
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Dataflows.Contracts.Core.ApiContracts;
using Microsoft.Dataflows.Contracts.Core.ApiContracts.ControllerApis.Commands;
using Microsoft.IdentityModel.Tokens;
using Microsoft.PowerBI.DataMovement.ExternalContracts;
using Microsoft.PowerBI.DataMovement.ExternalContracts.API;
using Microsoft.ServicePlatform.Exceptions.DataContracts;
using Newtonsoft.Json;

namespace DataflowService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// The service, listening where --urls says, over the data folder that --data names.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string data = Path.GetFullPath(app.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required."));
            var signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
            string capacityId = Guid.NewGuid().ToString();
            var tokenHandler = new JwtSecurityTokenHandler();

            app.MapPut("/spglobalservice/GetOrInsertClusterUrisByTenantlocation", (HttpRequest request) =>
                HasUserToken(request) ? Json(new ClusterAssignmentRecord { FixedClusterUri = BaseUrl(request) }) : Results.Unauthorized());

            app.MapGet("/metadata/v201606/cdsa/workspaces", (HttpRequest request) =>
                HasUserToken(request)
                    ? Json(Directory.GetDirectories(data).Select(folder => new Workspace { Id = Path.GetFileName(folder), Type = WorkspaceType.Group }))
                    : Results.Unauthorized());

            app.MapPost("/metadata/v201606/cdsa/dataflows/{dataflowId}/generatedataflowtoken", (HttpRequest request, string dataflowId) =>
            {
                if (!HasUserToken(request))
                {
                    return Results.Unauthorized();
                }

                if (FindScript(data, dataflowId) == null)
                {
                    var details = new PowerBIErrorDetails { ExceptionCulprit = ExceptionCulprit.User };
                    return Json(new PowerBIApiErrorResponse { Error = new PowerBIApiError { Code = "DataflowNotFound", PowerBIErrorDetails = details } }, StatusCodes.Status404NotFound);
                }

                var token = new JwtSecurityToken(
                    audience: dataflowId,
                    expires: DateTime.UtcNow.AddHours(1),
                    signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
                return Json(new MWCTokenResponse
                {
                    Token = tokenHandler.WriteToken(token),
                    ValidTo = token.ValidTo,
                    CapacityRolloutUrl = BaseUrl(request),
                    CapacityObjectId = capacityId,
                });
            });

            async Task<IResult> Execute(HttpRequest request, string dataflowId)
            {
                string authorization = request.Headers.Authorization.ToString();
                try
                {
                    tokenHandler.ValidateToken(
                        authorization.StartsWith("MwcToken ", StringComparison.Ordinal) ? authorization.Substring("MwcToken ".Length) : string.Empty,
                        new TokenValidationParameters { IssuerSigningKey = signingKey, ValidAudience = dataflowId, ValidateIssuer = false, ClockSkew = TimeSpan.Zero },
                        out _);
                }
                catch (Exception e)
                {
                    return Results.Text($"Invalid MwcToken: {e.Message}", statusCode: StatusCodes.Status401Unauthorized);
                }

                var command = JsonConvert.DeserializeObject<DirectQueryCommand>(await new StreamReader(request.Body).ReadToEndAsync());
                try
                {
                    using var connection = new SqliteConnection("Data Source=:memory:");
                    connection.Open();
                    using var load = connection.CreateCommand();
                    load.CommandText = File.ReadAllText(FindScript(data, dataflowId));
                    load.ExecuteNonQuery();

                    using var query = connection.CreateCommand();
                    query.CommandText = command.Query;
                    foreach (QueryParameter parameter in command.Parameters ?? new List<QueryParameter>())
                    {
                        query.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                    }

                    using var reader = query.ExecuteReader();
                    return Results.Bytes(WriteResults(reader), "application/octet-stream");
                }
                catch (Exception e)
                {
                    var rootActivityId = new ExceptionDetail { Code = "RootActivityId", Message = request.Headers["x-ms-parent-activity-id"] };
                    var error = new ExceptionData { Code = "DirectQueryFailed", Message = e.Message, TimeStamp = DateTime.UtcNow, Details = new List<ExceptionDetail> { rootActivityId } };
                    return Json(error, StatusCodes.Status400BadRequest);
                }
            }

            app.MapPost("/directquery/{dataflowId}/execute", Execute);
            app.MapPost("/webapi/capacities/{capacityId}/workloads/CDSA/CdsaService/automatic/directquery/{dataflowId}/execute", Execute);
            return app;
        }

        private static bool HasUserToken(HttpRequest request)
        {
            string authorization = request.Headers.Authorization.ToString();
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && authorization.Length > "Bearer ".Length;
        }

        private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        private static string FindScript(string data, string dataflowId) =>
            Directory.EnumerateFiles(data, dataflowId + ".sql", SearchOption.AllDirectories).FirstOrDefault();

        private static IResult Json(object value, int statusCode = StatusCodes.Status200OK) =>
            Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, statusCode);

        /// <summary>
        /// Writes every result set in the format PagingDataReader reads (see the top of its file).
        /// </summary>
        private static byte[] WriteResults(SqliteDataReader reader)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                do
                {
                    var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetFieldType(i))
                        .Select(type => type == typeof(long) || type == typeof(double) || type == typeof(string) ? type : typeof(byte[]))
                        .ToArray();
                    writer.Write((byte)1);
                    writer.Write(types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        writer.Write(reader.GetName(i));
                        writer.Write(types[i].FullName);
                    }

                    while (reader.Read())
                    {
                        writer.Write((byte)1);
                        for (int i = 0; i < types.Length; i++)
                        {
                            bool isNull = reader.IsDBNull(i);
                            writer.Write(!isNull);
                            if (isNull)
                            {
                                continue;
                            }

                            switch (Type.GetTypeCode(types[i]))
                            {
                                case TypeCode.Int64:
                                    writer.Write(reader.GetInt64(i));
                                    break;
                                case TypeCode.Double:
                                    writer.Write(reader.GetDouble(i));
                                    break;
                                case TypeCode.String:
                                    writer.Write(reader.GetString(i));
                                    break;
                                default:
                                    byte[] bytes = reader.GetFieldValue<byte[]>(i);
                                    writer.Write(bytes.Length);
                                    writer.Write(bytes);
                                    break;
                            }
                        }
                    }

                    writer.Write((byte)0);
                }
                while (reader.NextResult());

                writer.Write((byte)0);
            }

            return stream.ToArray();
        }
    }
}
