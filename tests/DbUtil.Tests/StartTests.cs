using System.Net;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class StartTests(ApiFixture api)
{
    [Fact]
    public async Task Starts_and_reports_both_databases_ready()
    {
        var client = api.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/v1/api/health")).StatusCode);

        var status = ApiFixture.Json(await client.GetAsync("/v1/api/health/setup-status"));
        Assert.True(status.GetProperty("databasesReady").GetBoolean());
        Assert.True(status.GetProperty("auditDb").GetProperty("canWrite").GetBoolean());
    }
}
