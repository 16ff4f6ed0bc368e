/*
 * Serves the saved-query endpoints: listing the caller's own or team queries, reading one,
 * creating, updating and deleting. Each action takes the caller's id (and, where needed, role or
 * email) from claims and builds a parameter dictionary. It passes that dictionary with a string
 * key to one of two methods on the injected ISqliteData. __n52971bcba71a75792dbd36ac returns rows
 * as dictionaries, which are returned or inspected, and __nabfbd10daf8965c8860b3582 handles the
 * writes. Update and delete first load the row with "SqlGetSavedQueryById" and compare its
 * "UserId" column with the caller before writing.
 */
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

/// <summary>
/// Endpoints for saved queries. Every action requires an authenticated user, and identity and role
/// are read from the "userid" and "role" claims.
/// </summary>
[ApiController]
[Route("v1/api/saved-queries")]
[Authorize]
public class SavedQueriesController : ControllerBase
{
    /// <summary>
    /// Injected through the constructor and used by every action; the controller keeps no other
    /// state between requests.
    /// </summary>
    private readonly ISqliteData _sqliteData;

    public SavedQueriesController(ISqliteData sqliteData)
    {
        _sqliteData = sqliteData;
    }

    [HttpGet]
    [Route("my")]
    public async Task<IActionResult> GetMyQueries()
    {
        // A missing "userid" claim becomes an empty string, so the lookup still runs with "" as
        // userId rather than failing here.
        string userId = User.FindFirst("userid")?.Value ?? "";
        List<Dictionary<string, object>> queries = await _sqliteData.__n52971bcba71a75792dbd36ac("SqlGetSavedQueriesMy", new Dictionary<string, object>
        {
            { "userId", userId }
        });
        return Ok(queries);
    }

    [HttpGet]
    [Route("team")]
    public async Task<IActionResult> GetTeamQueries()
    {
        string userId = User.FindFirst("userid")?.Value ?? "";
        // Only the exact value "admin" grants admin; "Admin" or a missing role claim gives false.
        bool isAdmin = User.FindFirst("role")?.Value == "admin";
        // Admins and other users differ only in the key; both get the same userId parameter.
        string key = isAdmin ? "SqlGetSavedQueriesAdmin" : "SqlGetSavedQueriesTeam";
        List<Dictionary<string, object>> queries = await _sqliteData.__n52971bcba71a75792dbd36ac(key, new Dictionary<string, object> { { "userId", userId } });
        return Ok(queries);
    }

    [HttpGet]
    [Route("{queryId}")]
    public async Task<IActionResult> GetQuery(string queryId)
    {
        string userId = User.FindFirst("userid")?.Value ?? "";
        // The admin flag is passed to the lookup as 1 or 0 rather than as a bool.
        bool isAdmin = User.FindFirst("role")?.Value == "admin";
        List<Dictionary<string, object>> queries = await _sqliteData.__n52971bcba71a75792dbd36ac("SqlGetSavedQueryById", new Dictionary<string, object>
        {
            { "queryId", queryId },
            { "userId", userId },
            { "isAdmin", isAdmin ? 1 : 0 }
        });
        // An empty result becomes 404 with the "SavedQueryNotFound" code; otherwise only the first
        // row is returned.
        if (queries.Count == 0)
        {
            return NotFound(new ErrorResponse("SavedQueryNotFound"));
        }
        return Ok(queries[0]);
    }

    [HttpPost]
    public async Task<IActionResult> CreateQuery([FromBody] SaveQueryRequest request)
    {
        string userId = User.FindFirst("userid")?.Value ?? "";
        string userEmail = User.FindFirst("email")?.Value ?? "";
        // The id is generated here rather than taken from the request, and is echoed back so the
        // client learns it.
        var queryId = Guid.NewGuid().ToString();
        await _sqliteData.__nabfbd10daf8965c8860b3582("SqlInsertSavedQuery", new Dictionary<string, object>
        {
            { "queryId", queryId },
            { "title", request.Title },
            { "description", request.Description },
            { "queryText", request.QueryText },
            { "connectionId", request.ConnectionId },
            { "isTeam", request.IsTeam ? 1 : 0 },
            { "userId", userId },
            { "userEmail", userEmail }
        });
        // Created is given an empty location, so the new id is carried only in the body.
        return Created("", new IdMessageResponse
        {
            QueryId = queryId,
            Message = "SavedQueryCreated"
        });
    }

    [HttpPut]
    [Route("{queryId}")]
    public async Task<IActionResult> UpdateQuery(string queryId, [FromBody] SaveQueryRequest request)
    {
        string userId = User.FindFirst("userid")?.Value ?? "";
        // isAdmin is fixed to 0 here, so the lookup runs as for a non-admin even when the caller
        // is an admin.
        List<Dictionary<string, object>> queries = await _sqliteData.__n52971bcba71a75792dbd36ac("SqlGetSavedQueryById", new Dictionary<string, object>
        {
            { "queryId", queryId },
            { "userId", userId },
            { "isAdmin", 0 }
        });
        if (queries.Count == 0)
        {
            return NotFound(new ErrorResponse("SavedQueryNotFound"));
        }
        // The dictionary indexer throws KeyNotFoundException if the row has no "UserId" column. A
        // null value gives a null ownerId, which never equals userId.
        string? ownerId = queries[0]["UserId"]?.ToString();
        // Only the owner may update; unlike delete, there is no admin exception.
        if (ownerId != userId)
        {
            return Forbid();
        }
        // No userId is passed, so ownership is enforced only by the check above.
        await _sqliteData.__nabfbd10daf8965c8860b3582("SqlUpdateSavedQuery", new Dictionary<string, object>
        {
            { "queryId", queryId },
            { "title", request.Title },
            { "description", request.Description },
            { "queryText", request.QueryText },
            { "connectionId", request.ConnectionId },
            { "isTeam", request.IsTeam ? 1 : 0 }
        });
        return Ok(new MessageResponse("SavedQueryUpdated"));
    }

    [HttpDelete]
    [Route("{queryId}")]
    public async Task<IActionResult> DeleteQuery(string queryId)
    {
        string userId = User.FindFirst("userid")?.Value ?? "";
        bool isAdmin = User.FindFirst("role")?.Value == "admin";
        List<Dictionary<string, object>> queries = await _sqliteData.__n52971bcba71a75792dbd36ac("SqlGetSavedQueryById", new Dictionary<string, object> { { "queryId", queryId }, { "userId", userId }, { "isAdmin", isAdmin ? 1 : 0 } });
        if (queries.Count == 0)
        {
            return NotFound(new ErrorResponse("SavedQueryNotFound"));
        }
        string? ownerId = queries[0]["UserId"]?.ToString();
        // The owner or any admin may delete; for example, an admin deleting another user's query
        // passes this check.
        if (ownerId != userId && !isAdmin)
        {
            return Forbid();
        }
        await _sqliteData.__nabfbd10daf8965c8860b3582("SqlDeleteSavedQuery", new Dictionary<string, object> { { "queryId", queryId } });
        return Ok(new MessageResponse("SavedQueryDeleted"));
    }
}
