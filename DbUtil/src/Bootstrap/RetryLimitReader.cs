using System.Text.Json;
using DbUtil.Api.Controllers;
using JalteRix.Data;

namespace Bootstrap;

/// <summary>Keys of the limits in the stored licence JSON.</summary>
public static class DataKeys
{
    public const string ApiMaxConnections = "maxConnections";
}

public static class ProcessEnvVarKeys
{
    public const string MaxUsers = "maxUsers";
}

/// <summary>Reads a limit from the stored licence; without one the trial limit applies.</summary>
public static class RetryLimitReader
{
    public const int TrialLimit = 10;

    public static async Task<int> ReadLimitAsync(IAppStateData appState, string key)
    {
        string? json = await appState.GetAsync(LicenseController.PlanConfigKey);
        if (string.IsNullOrWhiteSpace(json)) return TrialLimit;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(key, out var value) && value.TryGetInt32(out int limit) ? limit : TrialLimit;
        }
        catch (JsonException)
        {
            return TrialLimit;
        }
    }
}
