/*
 * Exposes the connection tree to any authenticated user, and folder create, update and delete plus
 * connection moves only to callers that pass IsAdmin. All real work is delegated to
 * IFoldersService. The tree call passes the user id claim and the admin flag on to the service.
 * Each write endpoint returns Forbid before the service is touched when the check fails.
 */
using App;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using JalteRix.Business;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api")]
[Authorize]
public class FoldersController : ControllerBase
{
    private readonly IFoldersService _foldersService;

    public FoldersController(IFoldersService foldersService)
    {
        _foldersService = foldersService;
    }

    [HttpGet("connections/tree")]
    public async Task<IActionResult> GetConnectionTree()
    {
        // The user id may be null when the claim is absent, and it is passed to the service
        // unchanged.
        string? userId = User.FindFirst(StringTable.GetText71())?.Value;
        // This is the same comparison IsAdmin makes, but here a false result is passed on to the
        // service instead of blocking the request.
        bool isAdmin = User.FindFirst(StringTable.GetText92())?.Value == StringTable.GetText93();
        ConnectionTreeResult tree = await _foldersService.GetConnectionTree(userId, isAdmin);
        return Ok(tree);
    }

    [HttpPost("folders")]
    public async Task<IActionResult> CreateFolder([FromBody] CreateFolderRequest request)
    {
        // Folder CRUD is Admin-only
        if (!IsAdmin())
        {
            return Forbid();
        }

        try
        {
            string folderId = await _foldersService.CreateFolder(request.Name, request.ParentFolderId, request.SortOrder);
            // The Location value is the StringTable.GetText160 prefix joined directly to the new
            // id, with no separator added here.
            return Created(StringTable.GetText160() + folderId, new FolderIdResponse(folderId));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException from the service maps to a 400 with its message; any
            // other exception propagates.
            return BadRequest(new ErrorResponse(ex.Message));
        }
    }

    [HttpPut("folders/{folderId}")]
    public async Task<IActionResult> UpdateFolder(string folderId, [FromBody] CreateFolderRequest request)
    {
        if (!IsAdmin())
        {
            return Forbid();
        }

        try
        {
            // Update reuses CreateFolderRequest, so the name, parent and sort order are all sent
            // to the service on each call.
            await _foldersService.UpdateFolder(folderId, request.Name, request.ParentFolderId, request.SortOrder);
            return NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ErrorResponse(ex.Message));
        }
    }

    [HttpDelete("folders/{folderId}")]
    public async Task<IActionResult> DeleteFolder(string folderId)
    {
        if (!IsAdmin())
        {
            return Forbid();
        }

        // Delete and move have no try/catch, so a service InvalidOperationException here is not
        // turned into a 400.
        await _foldersService.DeleteFolder(folderId);
        return NoContent();
    }

    [HttpPut("connections/{connectionId}/move")]
    public async Task<IActionResult> MoveConnection(string connectionId, [FromBody] MoveConnectionRequest request)
    {
        if (!IsAdmin())
        {
            return Forbid();
        }

        await _foldersService.MoveConnection(connectionId, request.FolderId);
        return NoContent();
    }

    private bool IsAdmin()
    {
        return User.FindFirst(StringTable.GetText92())?.Value == StringTable.GetText93();
    }
}
