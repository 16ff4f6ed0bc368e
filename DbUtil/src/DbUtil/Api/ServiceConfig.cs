namespace DbUtil.Api;

public static class ServiceConfig
{
    /// <summary>Registers the OpenAPI document that Program maps in Development.</summary>
    public static void ConfigureSwagger(IServiceCollection services) => services.AddOpenApi();
}
