/*
 * Builds and runs the ASP.NET Core host. File logging, instance keys and Windows service hosting
 * are set up first. Then controllers, Swagger, HTTP clients, JWT bearer authentication,
 * authorization and configuration-driven rate limiting are registered, and ApplicationSetup adds
 * the application services. Once the app is built, it logs startup details, initializes the SQLite
 * database, ensures setup tables and a default admin exist, and then attempts a sign-in with the
 * configured initial admin credentials. Only after that are the middleware and controller routes
 * wired and the server started.
 */
using DbUtil.Api.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using JalteRix.Business;
using JalteRix.Data;
using DbUtil.Api;

namespace Bootstrap;

/// <summary>
/// Host bootstrap for the DbUtil API.
/// </summary>
public class Program
{
   /// <summary>
   /// Configures services, validates startup prerequisites, and runs the API host.
   /// </summary>
   /// <param name="args">Command-line arguments.</param>
   private static async Task Main( string[] args )
   {
      WebApplicationBuilder builder = WebApplication.CreateBuilder( args );
      LoggingBootstrap.ConfigureFileLogging( builder );
      InstanceKeys.Configure( builder );
      builder.Host.UseWindowsService();

      string? urls = builder.Configuration[ "urls" ];
      if ( !string.IsNullOrWhiteSpace( urls ) && string.IsNullOrEmpty( Environment.GetEnvironmentVariable( "ASPNETCORE_URLS" ) ) )
      {
         builder.WebHost.UseUrls( urls );
      }

      builder.Services.AddControllers();
      ServiceConfig.ConfigureSwagger( builder.Services );
      builder.Services.AddHttpClient();

      // A missing secret throws here, before the host is built, so the API never starts without a
      // signing key.
      string jwtSecret = builder.Configuration[ "Jwt:Secret" ] ?? throw new InvalidOperationException( "Jwt:Secret is required." );

      _ = builder.Services.AddAuthentication( JwtBearerDefaults.AuthenticationScheme )
         .AddJwtBearer( options =>
         {
            // Issuer and audience fall back to "unknown" when unset, so tokens must then carry
            // exactly that value. With one minute of skew, a token expired 30 seconds ago still
            // validates, but one expired 90 seconds ago does not.
            options.TokenValidationParameters = new TokenValidationParameters
            {
               ValidateIssuer = true,
               ValidateAudience = true,
               ValidateLifetime = true,
               ValidateIssuerSigningKey = true,
               ValidIssuer = builder.Configuration[ "Jwt:Issuer" ] ?? "unknown",
               ValidAudience = builder.Configuration[ "Jwt:Audience" ] ?? "unknown",
               IssuerSigningKey = new SymmetricSecurityKey( Encoding.UTF8.GetBytes( jwtSecret ) ),
               ClockSkew = TimeSpan.FromMinutes( 1 ),
               NameClaimType = "userid",
               RoleClaimType = "role"
            };
            // Keeps claim types as they appear in the token, so "userid" and "role" match
            // NameClaimType and RoleClaimType instead of being remapped.
            options.MapInboundClaims = false;
         } );

      builder.Services.AddAuthorization();
      builder.Services.AddConfigDrivenRateLimiting( builder.Configuration );

      ApplicationSetup.ConfigureServices( builder );

      WebApplication app = builder.Build();

      // Log startup diagnostics
      app.Logger.LogInformation( "DbUtil API v{Version}. DB: {ControlDb}/{AuditDb}. Content root: {LogDirectory}. Urls: {Urls}",
         typeof( Program ).Assembly.GetName().Version?.ToString( 3 ),
         ApplicationSetup.SqliteDbPath,
         ApplicationSetup.AuditDbPath,
         LoggingBootstrap.GetLogDirectory() ?? "<none>",
         builder.Configuration[ "urls" ] ?? Environment.GetEnvironmentVariable( "ASPNETCORE_URLS" ) ?? "http://0.0.0.0:5000" );

      // The database must exist before the two checks below, which resolve data services that use
      // it.
      ApplicationSetup.InitSqlLiteDatabase( app );

      // Seeding runs first, so the configured initial admin exists when it signs in.
      await CheckConnectionsAsync( app );
      await CheckAuthAsync( app );

      if ( InstanceKeys.GetFileCreated() )
      {
         app.Logger.LogWarning( "Running as a Windows service as '{Identity}'. To avoid privilege-escalation attack vectors, make sure the service account is a low-privilege account and not LocalSystem, NetworkService or LocalService.",
            InstanceKeys.KeysPath );
      }

      if ( app.Environment.IsDevelopment() )
      {
         // The OpenAPI document is served at the Swagger path only in the Development environment.
         _ = app.MapOpenApi( "/swagger/{documentName}/swagger.json" );
      }

      // The rate limiter runs before authentication, so limits apply before any token is
      // validated. Authentication must come before authorization so that the user is known.
      app.UseRateLimiter();
      app.UseAuthentication();
      app.UseAuthorization();
      app.MapControllers();

      app.Run();
   }

   /// <summary>
   /// Ensures the setup tables and the default admin user exist.
   /// </summary>
   internal static async Task CheckConnectionsAsync( WebApplication app )
   {
      using IServiceScope scope = app.Services.CreateScope();
      // Each check opens its own scope, so the scoped services it resolves are disposed when the
      // method returns.
      IConnectionsSetupData connectionsSetupData = scope.ServiceProvider.GetRequiredService<IConnectionsSetupData>();

      // The setup tables exist before the admin is seeded
      await connectionsSetupData.EnsureSetupTablesAsync();

      IAppStateData appStateData = scope.ServiceProvider.GetRequiredService<IAppStateData>();
      int createdCount = await appStateData.EnsureDefaultAdminUserAsync();

      // The warning is logged only when a positive count is returned; zero means nothing was
      // created on this start.
      if ( createdCount > 0 )
      {
         app.Logger.LogWarning( "Created default admin user.  *** Make sure to change the default admin password immediately! **" );
      }
   }

   /// <summary>
   /// Signs in with the configured initial admin credentials, when both are set.
   /// </summary>
   internal static async Task CheckAuthAsync( WebApplication app )
   {
      using IServiceScope scope = app.Services.CreateScope();
      IAuthService authService = scope.ServiceProvider.GetRequiredService<IAuthService>();
      IConfiguration config = app.Configuration;

      string? email = config[ "Admin:InitialEmail" ];
      string? password = config[ "Admin:InitialPassword" ];

      // Both values must be non-blank, otherwise the sign-in is skipped silently. Any exception
      // from LoginAsync propagates to Main before the server starts.
      if ( string.IsNullOrWhiteSpace( email ) || string.IsNullOrWhiteSpace( password ) )
      {
         return;
      }

      await authService.LoginAsync( email, password );
   }
}
