/*
 * Exposes authorized, read-only HTTP endpoints for listing keys and reading one key's value on a
 * stored Redis connection. Each action looks up the connection by the route id and returns 404 if
 * it is absent or 400 if it is not a Redis connection. Otherwise it passes the connection string
 * to the injected Redis data layer. Any exception from that layer becomes a 500 whose message is a
 * fixed text followed by the exception message.
 */
using App;
using JalteRix.Business;
using JalteRix.Data;
using DbUtil.Entities.enums;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DbUtil.Api.Controllers
{
    [ApiController]
    [Route("v1/api/connections/{connectionId}/redis")]
    [Authorize]
    public class RedisController : ControllerBase
    {
        private readonly IConnectionService    _connectionService;
        private readonly IRedisData            _redisData;

        public RedisController(IConnectionService connectionService, IRedisData redisData)
        {
            _connectionService = connectionService;
            _redisData         = redisData;
        }

        [HttpGet("keys")]
        public async Task<IActionResult> GetKeys(
            string connectionId,
            [FromQuery] string pattern = "*",
            [FromQuery] int max        = 500)
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);

            if (conn is null)
                return NotFound(new ErrorResponse(StringTable.GetText142()));

            if (conn.Type != ConnectionType.Redis)
                return BadRequest(new ErrorResponse(StringTable.GetText197()));

            try
            {
                // Clamp keeps the requested count between 1 and 500: max=0 becomes 1, max=10000
                // becomes 500, and max=50 stays 50.
                var limit = Math.Clamp(max, 1, 500);
                var keys  = await _redisData.GetKeysAsync(conn.ConnString, pattern, limit);

                // Total is just the size of the returned list, so it reflects what came back
                // rather than being computed separately.
                return Ok(new RedisKeysResponse
                {
                    Keys    = keys,
                    Total   = keys.Count,
                    Pattern = pattern
                });
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(StringTable.GetText200() + ex.Message));
            }
        }

        [HttpGet("key")]
        public async Task<IActionResult> GetKey(string connectionId, [FromQuery] string name)
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);

            if (conn is null)
                return NotFound(new ErrorResponse(StringTable.GetText142()));

            if (conn.Type != ConnectionType.Redis)
                return BadRequest(new ErrorResponse(StringTable.GetText197()));

            // The name is checked only after the connection checks, so an unknown connection
            // yields 404 even when the name is blank.
            if (string.IsNullOrWhiteSpace(name))
                return BadRequest(new ErrorResponse(StringTable.GetText198()));

            try
            {
                var result = await _redisData.GetValueAsync(conn.ConnString, name);
                // The data layer's result is returned as is, without the wrapper response type
                // used for key listings.
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(StringTable.GetText199() + ex.Message));
            }
        }
    }
}
