/*
 * Exposes validate and execute endpoints for a query against a stored connection, both delegating
 * to IQueryService with the caller's identity read from claims. Execute turns the returned
 * DataTable into a list of column-name-to-value dictionaries for JSON output and maps exception
 * types from the service to HTTP status codes.
 */
using System.Data;
using App;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using JalteRix.Business;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DbUtil.Api.Controllers
{
    [ApiController]
    [Route("v1/api/[controller]")]
    [Authorize]
    public class QueryController : ControllerBase            
    {
        private readonly IQueryService _queryService;        

        public QueryController(IQueryService queryService)
        {
            _queryService = queryService;            
        }

        [HttpPost("{connectionId}/validate")]
        public async Task<IActionResult> ValidateQuery(string connectionId, [FromBody] QueryRequest request)
        {
            var userId = User.FindFirst(StringTable.GetText71())?.Value;
            // isAdmin is true only when the claim exists and its value equals StringTable text 93
            // exactly; a missing claim gives false.
            var isAdmin = User.FindFirst(StringTable.GetText92())?.Value == StringTable.GetText93();
            var result = await _queryService.Validate(connectionId, userId, isAdmin, request);
            return Ok(result);
        }

        [HttpPost("{connectionId}")]
        public async Task<IActionResult> ExecuteQuery(
            string connectionId,
            [FromBody] QueryRequest request)
        {
            try
            {
                var userId = User.FindFirst(StringTable.GetText71())?.Value;
                var isAdmin = User.FindFirst(StringTable.GetText92())?.Value == StringTable.GetText93();
                // Email and remote IP are passed only to Execute, not Validate; the email falls
                // back to a fixed StringTable text when the claim is absent, and the IP can be
                // null.
                var userEmail = User.FindFirst(StringTable.GetText94())?.Value ?? StringTable.GetText121();
                var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
                var table = await _queryService.Execute(connectionId, userId, isAdmin, request, userEmail, ip);
                var result = new List<Dictionary<string, object?>>();
                // Each row becomes a dictionary keyed by column name, with DBNull mapped to null
                // so it serializes as JSON null.
                foreach (DataRow row in table.Rows)
                {
                    var dict = new Dictionary<string, object?>();
                    foreach (DataColumn col in table.Columns)
                        dict[col.ColumnName] = row[col] == DBNull.Value ? null : row[col];
                    result.Add(dict);
                }
                return Ok(result);
            }
            catch (UnauthorizedAccessException ex)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new ErrorResponse(ex.Message));
            }
            catch (OperationCanceledException)
            {
                // This clause must stay ahead of the general Exception handler;
                // TaskCanceledException derives from OperationCanceledException and so also maps
                // to 408.
                return StatusCode(StatusCodes.Status408RequestTimeout, new ErrorResponse("Query execution timed out."));
            }
            catch (InvalidOperationException ex)
            {
                // ObjectDisposedException derives from InvalidOperationException, so it also maps
                // to 400 here.
                return BadRequest(new ErrorResponse(ex.Message));
            }
            catch (KeyNotFoundException ex)
            {
                return NotFound(new ErrorResponse(ex.Message));
            }
            catch (NotSupportedException ex)
            {
                return BadRequest(new ErrorResponse(ex.Message));
            }
            catch (Exception ex)
            {
                // The inner exception message is appended after a dash, e.g. outer "A" with inner
                // "B" yields "A — B"; only one level of nesting is included.
                var message = ex.Message;
                if (ex.InnerException != null)
                    message += " — " + ex.InnerException.Message;
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(message));
            }
        }
    }
}
