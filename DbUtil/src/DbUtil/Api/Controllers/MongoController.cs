/*
 * Serves three HTTP endpoints under v1/api/connections that act on a stored connection record of
 * MongoDb type: listing databases, listing collections in a database, and running a filter query
 * against a collection. Each action loads the record by id through IConnectionsSetupData, answers
 * 404 when it is missing and 400 when its type is not MongoDb, then passes the record's connection
 * string to IMongoData. Exceptions from the data layer become 500 responses carrying the exception
 * message.
 */
using App;
using DbUtil.Entities;
using DbUtil.Entities.enums;
using DbUtil.Entities.Responses;
using JalteRix.Business.Parsers;
using JalteRix.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace DbUtil.Api.Controllers
{
    [ApiController]
    [Route("v1/api/connections")]
    [Authorize]
    public class MongoController : ControllerBase
    {
        private readonly IConnectionsSetupData _connectionsData;
        private readonly IMongoData _mongoData;
        /// <summary>
        /// Parsers keyed by connection type; only the MongoDb entry is looked up, and when it is
        /// absent the query runs without validation.
        /// </summary>
        private readonly IReadOnlyDictionary<ConnectionType, IQueryParser> _parsers;

        public MongoController(
            IConnectionsSetupData connectionsData,
            IMongoData mongoData,
            IReadOnlyDictionary<ConnectionType, IQueryParser> parsers)
        {
            _connectionsData = connectionsData;
            _mongoData = mongoData;
            _parsers = parsers;
        }

        [HttpGet("{connectionId}/databases")]
        public async Task<IActionResult> ListDatabases(string connectionId)
        {
            var record = await _connectionsData.GetByIdAsync(connectionId);
            if (record == null)
                return NotFound(new ErrorResponse(StringTable.GetText142()));

            if (record.Type != ConnectionType.MongoDb)
                return BadRequest(new ErrorResponse(StringTable.GetText188()));

            try
            {
                var databases = await _mongoData.GetDatabasesAsync(record.ConnString);
                return Ok(databases);
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse($"{StringTable.GetText194()}{ex.Message}"));
            }
        }

        [HttpGet("{connectionId}/collections")]
        public async Task<IActionResult> ListCollections(string connectionId, [FromQuery] string database)
        {
            // The database parameter is checked before the record lookup, so a blank value gets
            // 400 even for an unknown connection id.
            if (string.IsNullOrWhiteSpace(database))
                return BadRequest(new ErrorResponse(StringTable.GetText192()));

            var record = await _connectionsData.GetByIdAsync(connectionId);
            if (record == null)
                return NotFound(new ErrorResponse(StringTable.GetText142()));
            if (record.Type != ConnectionType.MongoDb)
                return BadRequest(new ErrorResponse(StringTable.GetText188()));

            try
            {
                var collections = await _mongoData.GetCollectionsAsync(database, record.ConnString);
                return Ok(collections);
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse($"{StringTable.GetText193()}{ex.Message}"));
            }
        }

        [HttpPost("{connectionId}/mongo-query")]
        public async Task<IActionResult> ExecuteMongoQuery(string connectionId, [FromBody] MongoQueryRequest request)
        {
            var record = await _connectionsData.GetByIdAsync(connectionId);
            if (record == null)
                return NotFound(new ErrorResponse(StringTable.GetText142()));
            if (record.Type != ConnectionType.MongoDb)
                return BadRequest(new ErrorResponse(StringTable.GetText188()));

            // Body fields are checked only after the record passes, so an unknown id yields 404
            // before a blank database yields 400.
            if (string.IsNullOrWhiteSpace(request.Database))
                return BadRequest(new ErrorResponse(StringTable.GetText189()));
            if (string.IsNullOrWhiteSpace(request.Collection))
                return BadRequest(new ErrorResponse(StringTable.GetText190()));

            // A null filter falls back to the StringTable value 174; that same value is treated as
            // no filter for validation, while the string itself is still passed to ExecuteAsync.
            var filter = request.Filter?.Trim() ?? StringTable.GetText174();

            // Validation runs only when a MongoDb parser is registered. Invalid JSON raises
            // JsonException from Deserialize, and parser rejections raise
            // InvalidOperationException; both become 400 with their message.
            if (_parsers.TryGetValue(ConnectionType.MongoDb, out var parser))
                try
                {
                    parser.Validate(new QueryRequest
                    {
                        Database = request.Database,
                        Collection = request.Collection,
                        Filter = filter == StringTable.GetText174() ? null : System.Text.Json.JsonSerializer.Deserialize<object>(filter)
                    });
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException)
                {
                    return BadRequest(new ErrorResponse(ex.Message));
                }

            try
            {
                // A positive request limit wins; zero or negative falls back to the connection's
                // MaxRows, e.g. Limit 0 with MaxRows 1000 gives 1000, while Limit 50 gives 50.
                int limit = request.Limit > 0 ? request.Limit : record.MaxRows;
                var documents = await _mongoData.ExecuteAsync(
                    request.Database, request.Collection, filter, record.ConnString, limit);

                // Count is taken from the returned list, so it always matches the number of
                // Documents.
                return Ok(new MongoQueryResult { Count = documents.Count, Documents = documents });
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse($"Query failed: {ex.Message}"));
            }
        }
    }
}
