/*
 * Starts the Torridor web API: it registers the data layer, business objects, edit commands,
 * background analysis and imagery workers, HTTP clients, authentication, CORS and SignalR, then
 * builds the host. Before serving requests, Main migrates the database, seeds reference data, the
 * default customer and any configured system-admin logins, logs the licence state, and loads the
 * criteria dictionary from the analysis engine. Each of those startup steps logs its failure
 * instead of stopping the process, so the API still comes up without a reachable database or
 * engine. The request pipeline runs error handling first, then optional SPA static files and
 * compression, then routing, CORS, authentication and authorization, then controllers and the
 * "/hubs/edits" hub.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Api.Services.Licensing;
using Torridor.Api.Services.Notification;
using Torridor.Business.Analysis;
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.Commands.Feature;
using Torridor.Business.Commands.Layer;
using Torridor.Business.Commands.OperatingLines;
using Torridor.Business.Commands.ProjectCommands;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.Services;
using Torridor.Business.Services.Analysis;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.Licensing;
using Torridor.Business.Services.licensing;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Services.PlacementAnalysis;
using Torridor.DataEf;
using System.Collections.Immutable;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO.Compression;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Velopack;
using AnalysisResultProfile = Torridor.Business.DTO.Automapper.AnalysisResultProfile;


public class Program
{
    async static Task Main(string[] args)
    {

        // The environment name is read from the process environment first, only to choose which
        // appsettings.{environment}.json to load; it falls back to "Production".
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";

        var configBuilder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", false, true)
            .AddJsonFile($"appsettings.{environment}.json", true, true)
            .AddEnvironmentVariables()
            .AddUserSecrets<Program>(true)
            .AddCommandLine(args);


        // This configuration is used only to settle the environment name; the
        // WebApplicationBuilder below builds its own configuration for everything else.
        var config = configBuilder.Build();

        // Read again from the built configuration so that a command-line or user-secrets value for
        // ASPNETCORE_ENVIRONMENT can change the host's environment, for example
        // `--ASPNETCORE_ENVIRONMENT Development`.
        var appEnvironment = config["ASPNETCORE_ENVIRONMENT"] ??
                             "Production";

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            EnvironmentName = appEnvironment,
            Args = args
        });


        #region Compression Settings

        builder.Services.AddResponseCompression(options =>
        {
            // Compression is applied to HTTPS responses too, not only plain HTTP.
            options.EnableForHttps = true;
            // Brotli is added before Gzip; the middleware picks a provider by matching the
            // client's Accept-Encoding.
            options.Providers.Add<BrotliCompressionProvider>();
            options.Providers.Add<GzipCompressionProvider>();

            // JSON is added to the framework's default compressible MIME types, because API
            // responses are JSON.
            options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(
                new[] { "application/json" });
        });

        builder.Services.Configure<BrotliCompressionProviderOptions>(options =>
        {
            options.Level = CompressionLevel.Optimal;
        });

        builder.Services.Configure<GzipCompressionProviderOptions>(options =>
        {
            options.Level = CompressionLevel.Optimal;
        });

        // Velopack's startup hooks run here, before the web host is built.
        VelopackApp.Build().Run();

        #endregion


        #region Configure services

        builder.Services.AddScoped<EfRepository>();
        // Both interfaces resolve to the same scoped EfRepository, so work queued through
        // IPostCommitQueue belongs to the same unit of work that ITorridorRepository commits.
        builder.Services.AddScoped<ITorridorRepository>(sp => sp.GetRequiredService<EfRepository>());
        builder.Services.AddScoped<IPostCommitQueue>(sp => sp.GetRequiredService<EfRepository>());
        // Bulk inserts use a PostgreSQL-specific implementation, which matches the Npgsql provider
        // configured for TorridorDbContext below.
        builder.Services.AddScoped<IBulkInsert, EfBulkInsertPostgreSQL>();
        builder.Services.AddScoped<IEntityEvaluator, EfEntityEvaluator>();
        builder.Services.AddScoped<Torridor.Business.Services.Auth.IUserResolver, Torridor.Api.Services.UserResolver>();
        builder.Services.AddScoped<IAdminProjectBusinessObject, AdminProjectBusinessObject>();
        builder.Services.AddScoped<IAdminUserBusinessObject, AdminUserBusinessObject>();
        builder.Services.AddScoped<IMyProjectsBusinessObject, MyProjectsBusinessObject>();
        builder.Services.AddScoped<IProjectSharingBo, ProjectSharingBo>();
        builder.Services.AddScoped<IAnalysisBusinessObject, AnalysisBusinessObject>();
        builder.Services.AddScoped<IAdminUserRequestBo, AdminUserRequestBo>();
        builder.Services.AddScoped<IDecorationBo, DecorationBo>();
        builder.Services.AddScoped<IBasemapBo, BasemapBo>();

        builder.Services.AddScoped<IAccountBo, AccountBo>();
        builder.Services.AddScoped<ILayerBo, LayerBo>();
        builder.Services.AddScoped<IUserBo, UserBo>();
        builder.Services.AddScoped<IUserPreferencesBo, UserPreferencesBo>();
        builder.Services.AddScoped<IPackageBusinessObject, PackageBusinessObject>();
        builder.Services.AddScoped<IDrawingBo, DrawingBo>();
        builder.Services.AddScoped<ITodoBo, TodoBo>();
        builder.Services.AddScoped<IFeatureBusinessObject, FeatureBusinessObject>();
        builder.Services.AddScoped<IOperatingLineBo, OperatingLineBo>();
        builder.Services.AddScoped<ICommandBusinessObject, CommandBo>();
        builder.Services.AddScoped<IImageryBo, ImageryBo>();

        // The FileStorage, Imagery, Import and Export sections bind to options classes that
        // consumers read through the options system. The bound values are therefore not fixed at
        // this point.
        builder.Services.Configure<Torridor.Api.Services.FileStorageOptions>(
            builder.Configuration.GetSection("FileStorage"));
        builder.Services.Configure<Torridor.Business.Services.ImageryOptions>(
            builder.Configuration.GetSection("Imagery"));
        builder.Services.Configure<Torridor.Business.Services.ImportOptions>(
            builder.Configuration.GetSection("Import"));
        builder.Services.Configure<ExportOptions>(
            builder.Configuration.GetSection("Export"));
        // The guards are singletons, so one instance is shared across every request scope.
        builder.Services.AddSingleton<ExportConcurrencyGuard>();
        builder.Services.AddSingleton<ImportConcurrencyGuard>();
        builder.Services.AddSingleton<IFileStorage, LocalDiskFileStorage>();
        builder.Services.AddSingleton<Torridor.Business.Services.Imagery.IGdalProcessFactory, GdalProcessFactory>();
        builder.Services.AddSingleton<Torridor.Business.Services.Imagery.IGdalCapability, Torridor.Business.Services.Imagery.GdalCapability>();
        builder.Services.AddSingleton<Torridor.Business.Services.Imagery.ICogValidator, Torridor.Business.Services.Imagery.CogValidator>();
        // The conversion queue is a singleton so that request-scoped code and the hosted
        // ImageryConversionWorker share the same instance.
        builder.Services.AddSingleton<Torridor.Business.Services.Imagery.IImageryConversionQueue, Torridor.Business.Services.Imagery.ImageryConversionQueue>();
        builder.Services.AddHostedService<ImageryConversionWorker>();

        // AuthService is built by a factory because it needs a plain string key as well as
        // injected services. The factory runs once per scope and reads the key each time.
        builder.Services.AddScoped<IAuthService>(sp =>
        {
            var repo = sp.GetRequiredService<ITorridorRepository>();
            var users = sp.GetRequiredService<Torridor.Business.Services.Auth.IUserResolver>();
            var licenses = sp.GetRequiredService<ILicenseCreationService>();
            // The configuration key takes precedence over the TORRIDOR_LICENSE_PUBLIC_KEY variable.
            // When neither is set, AuthService receives an empty key.
            var publicKey = builder.Configuration["Licensing:PublicKey"]
                            ?? Environment.GetEnvironmentVariable("TORRIDOR_LICENSE_PUBLIC_KEY")
                            ?? "";
            return new AuthService(repo, users, licenses, publicKey);
        });

        // AuthManager is registered under its own concrete type, so consumers inject the class
        // directly.
        builder.Services.AddScoped<AuthManager, AuthManager>();

        builder.Services.AddScoped<IEntityNameGenerator, EntityNameGenerator>();
        builder.Services.AddScoped<IReferenceDataSource, DefaultReferenceDataSource>();
        builder.Services.AddScoped<IFeatureEditService, FeatureEditService>();
        builder.Services.AddScoped<IFeatureWriteGate, FeatureWriteGate>();
        builder.Services.AddScoped<IUserDetailsService, UserDetailsService>();
        builder.Services.AddScoped<IUserPreferencesService, UserPreferencesService>();
        builder.Services.AddScoped<IAnalysisResultsService, AnalysisResultsService>();

        builder.Services.AddScoped<ICommandService, CommandService>();
        builder.Services.AddScoped<ICommandSerializer, DefaultCommandSerializer>();
        builder.Services.AddScoped<IUpdateProjectDetailsCommand, UpdateProjectDetailsCommand>();
        builder.Services.AddScoped<IAddFeaturesCommand, AddFeaturesCommand>();
        builder.Services.AddScoped<IDeleteFeaturesCommand, DeleteFeaturesCommand>();
        builder.Services.AddScoped<IUpdateFeaturesCommand, UpdateFeaturesCommand>();
        builder.Services.AddScoped<IEditLayoutCommand, EditLayoutCommand>();
        builder.Services.AddScoped<IDeleteLayoutCommand, DeleteLayoutCommand>();
        builder.Services.AddScoped<IUpdateLayerCommand, UpdateLayerCommand>();
        builder.Services.AddScoped<ISortLayersCommand, SortLayersCommand>();
        builder.Services.AddScoped<IAddLayerCommand, AddLayerCommand>();
        builder.Services.AddScoped<IRemoveLayerCommand, RemoveLayerCommand>();
        builder.Services.AddScoped<IUpsertOperatingLinesCommand, UpsertOperatingLinesCommand>();
        builder.Services.AddScoped<IUpsertOperatingLineMatrixCommand, UpsertOperatingLineMatrixCommand>();
        builder.Services.AddScoped<IAssignFeatureOperatingLinesCommand, AssignFeatureOperatingLinesCommand>();
        builder.Services.AddScoped<IBulkAssignFeatureOperatingLinesCommand, BulkAssignFeatureOperatingLinesCommand>();
        builder.Services.AddScoped<IClearRelationshipOverridesCommand, ClearRelationshipOverridesCommand>();
        builder.Services.AddScoped<IResetAllRelationshipsCommand, ResetAllRelationshipsCommand>();
        builder.Services.AddScoped<IBuildRelationshipsCommand, BuildRelationshipsCommand>();
        builder.Services.AddScoped<IProjectExportImportService, ProjectExportImportService>();

        builder.Services.AddScoped<IProjectEditService, ProjectEditService>();
        builder.Services.AddScoped<INotificationService, DefaultNotificationService>();
        builder.Services.AddScoped<ILicensingService, StandardLicensingService>();

        builder.Services.AddScoped<IAdminCustomerBusinessObject, AdminCustomerBusinessObject>();

        builder.Services.AddScoped<IUserLicenseService, UserLicenseService>();

        // Transient: each resolution gets a new analyzer instead of sharing one per scope.
        builder.Services.AddTransient<IFeatureAnalyzer, FeatureAnalyzer>();

        // LicenseCreationService is a singleton, yet the scoped AuthService factory above consumes
        // it. It therefore must not depend on scoped services itself.
        builder.Services.AddSingleton<ILicenseCreationService, LicenseCreationService>();

        builder.Services.AddSingleton<ISystemStateService, SystemStateService>();

        // Telemetry defaults to on; only an explicit EnableTelemetry=false disables the
        // ProcessStats instance.
        bool telemetryEnabled = builder.Configuration.GetValue("EnableTelemetry", true);
        builder.Services.AddSingleton<Torridor.Business.Process.Statistics.IProcessStats>(
            services => new Torridor.Business.Process.Statistics.ProcessStats { Enabled = telemetryEnabled });

        // When LoginTypes is missing, the enum's default value is used. The same value is stored
        // in AuthenticationSettings and logged when the pipeline starts.
        UserLoginType authMethods = builder.Configuration.GetValue("LoginTypes", default(UserLoginType));
        builder.Services.AddSingleton(services => new AuthenticationSettings { AuthMethods = authMethods });

        // Parsed once here and captured in a local, because the same instance decides later
        // whether the Swagger middleware is added and whether an invalid setting is warned about.
        var swagger = SwaggerSettings.FromConfiguration(builder.Configuration);
        builder.Services.AddSingleton(swagger);

        // Each analysis queue is a singleton paired with a hosted manager, so request code can
        // enqueue work that runs in the background for the life of the host.
        builder.Services.AddSingleton<Torridor.Business.Services.Analysis.AnalysisQueue>();
        builder.Services.AddHostedService<AnalysisManager>();

        builder.Services.AddSingleton<Torridor.Business.Services.PlacementAnalysis.PlacementAnalysisQueue>();
        builder.Services.AddHostedService<PlacementAnalysisManager>();
        builder.Services.AddTransient<Torridor.Business.Analysis.IPlacementFeatureAnalyzer, Torridor.Business.Analysis.PlacementFeatureAnalyzer>();
        builder.Services.AddScoped<IPlacementRelationshipResolver, PlacementRelationshipResolver>();
        builder.Services.AddScoped<IPlacementAnalysisBusinessObject, PlacementAnalysisBo>();

        // Relationship build worker: one singleton serves as the hosted service
        // and as the build tracker.
        builder.Services.AddSingleton<Torridor.Api.Services.RelationshipBuildManager>();
        // Registering the hosted service through a factory returns the existing singleton, instead
        // of letting the host construct a second manager with its own state.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Torridor.Api.Services.RelationshipBuildManager>());
        builder.Services.AddSingleton<Torridor.Business.Services.IRelationshipBuildTracker>(
            sp => sp.GetRequiredService<Torridor.Api.Services.RelationshipBuildManager>());
        builder.Services.AddScoped<Torridor.Business.Services.IRelationshipBuilderService, Torridor.Business.Services.RelationshipBuilderService>();

        // AnalysisOptions is bound from configuration, and the typed client below reads it through
        // IOptionsMonitor.
        builder.Services.Configure<AnalysisOptions>(builder.Configuration.GetSection("AnalysisOptions"));

        // Named client for the criteria engine's dictionary.
        builder.Services.AddHttpClient("PfApi", client =>
        {
            // This lambda runs each time a "PfApi" client is created, not at startup. A missing or
            // malformed DictionaryUrl therefore throws at that moment.
            var url = builder.Configuration["AnalysisOptions:DictionaryUrl"]!;
            client.BaseAddress = new Uri(url);
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        // Typed client for the analysis engine.
        builder.Services.AddHttpClient<Torridor.Business.Services.PufferfishClient>((sp, client) =>
        {
            // CurrentValue is read on each client creation, so a reloaded AnalysisUrl applies to
            // clients created afterwards.
            var analysis = sp.GetRequiredService<IOptionsMonitor<AnalysisOptions>>().CurrentValue;
            client.BaseAddress = new Uri(analysis.AnalysisUrl);
            client.Timeout = TimeSpan.FromSeconds(60);
        });

        // Use lookups from the criteria dictionary engine.
        builder.Services.AddSingleton<ICriteriaDictionary, CriteriaDictionary>();

        builder.Services.AddScoped<ISsoConfigurationService, SsoConfigurationService>();


        // Built lazily on first resolution. int.Parse throws at that point if jwt:AuthMinutes is
        // missing or not an integer. AuthDomain and AuthKey must match the values used for token
        // validation further down.
        builder.Services.AddSingleton(services =>
        {
            return new JwtOptions
            {
                AuthDomain = builder.Configuration["jwt:AuthDomain"],
                AuthKey = builder.Configuration["jwt:AuthKey"],
                AuthMinutes = int.Parse(builder.Configuration["jwt:AuthMinutes"])
            };
        });

        // Bound once at startup and registered as a fixed instance, so later configuration changes
        // to AzureAd are not seen.
        var msftOptions = new MsftProviderOptions();
        builder.Configuration.GetSection("AzureAd").Bind(msftOptions);
        builder.Services.AddSingleton(msftOptions);

        // Active Directory provider options.
        var adOptions = new ActiveDirectoryOptions();
        // Bound once at startup, like the AzureAd options, so later changes to ActiveDirectory are
        // not seen.
        builder.Configuration.GetSection("ActiveDirectory").Bind(adOptions);
        builder.Services.AddSingleton(adOptions);

        // Generic HttpClientFactory.
        builder.Services.AddHttpClient();

        builder.Services.AddScoped<MsftProvider>();
        builder.Services.AddScoped<LdapProvider>();

        builder.Services.AddHttpContextAccessor();

        // The context and its options are both scoped, so this lambda runs for every new scope and
        // reads the logging flag and connection string each time.
        builder.Services.AddDbContext<TorridorDbContext>(options =>
        {
            // When enabled, parameter values appear in EF logs, and SQL commands, updates and
            // change-tracking events at Information level go to the console.
            bool EnableDbContextSensitiveLogging = builder.Configuration.GetValue("TorridorEnableDbContextSensitiveLogging", false);
            options.EnableSensitiveDataLogging(EnableDbContextSensitiveLogging);
            if (EnableDbContextSensitiveLogging)
                options.LogTo(Console.WriteLine,
                    [
                        DbLoggerCategory.Database.Command.Name,  // EF generated sql commands
                        DbLoggerCategory.Update.Name,            // property updates
                        DbLoggerCategory.ChangeTracking.Name     // records "New"/"Modified"
                    ],
                    LogLevel.Information);


            var connectionString = builder.Configuration.GetConnectionString("TORRIDOR_DB");
            // NetTopologySuite support maps geometry columns to NTS types.
            options.UseNpgsql(connectionString, s =>
            {
                s.UseNetTopologySuite();
                // Split queries load each included collection with a separate SQL statement, which
                // avoids a single large joined result.
                s.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            });
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Read once here and passed into the constructors of the two profiles that take it. A
        // change after startup does not affect the mappings.
        var UseWkt = builder.Configuration.GetValue<bool>("AnalysisOptions:UseWkt");

        builder.Services.AddAutoMapper(config =>
        {
            config.AddProfile<Torridor.Business.DTO.Automapper.ProjectProfile>();
            config.AddProfile<Torridor.Business.DTO.Automapper.FacilityProfile>();
            config.AddProfile(new AnalysisResultProfile(UseWkt));
            config.AddProfile(new Torridor.Business.DTO.Automapper.PlacementAnalysisProfile(UseWkt));
            config.AddProfile<Torridor.Business.DTO.Automapper.OperatingLineProfile>();
        });


        // Detailed hub error messages reach clients only in Development.
        builder.Services.AddSignalR(options => options.EnableDetailedErrors = builder.Environment.IsDevelopment());

        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();

        builder.Services.AddSwaggerGen(options =>
        {

            // Type ApiKey in the Authorization header means the Swagger UI sends the text exactly
            // as typed, so the user must include the "Bearer " prefix.
            options.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
            {
                Name = "Authorization",
                Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                Scheme = "Bearer",
                BearerFormat = "JWT",
                In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                Description = "JWT Authorization header using the Bearer scheme. \r\n\r\n Enter 'Bearer' [space] and then your token in the text input below.\r\n\r\nExample: \"Bearer 1safsfsdfdfd\"",
            });
            // The requirement points at the definition by the Id "Bearer", which must match the
            // name given in AddSecurityDefinition. The empty scope array suits JWT, which has no
            // OAuth scopes.
            options.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
    {
        {
            new Microsoft.OpenApi.Models.OpenApiSecurityScheme
            {
                Reference = new Microsoft.OpenApi.Models.OpenApiReference
                {
                    Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                    Id = "Bearer"
                }
            },
            new string[] {}
        }
    });
        });

        // Registers the CORS services even when no origins are configured. The "dev" policy itself
        // exists only when corsUrls is present.
        builder.Services.AddCors();
        // corsUrls is captured by the policy lambdas and read again when the pipeline is built, to
        // log which origins are accepted.
        var corsUrls = builder.Configuration.GetSection("corsUrls").Get<string[]>();
        if (corsUrls is not null)
        {
            builder.Services.AddCors(corsBuilder =>
            {
                corsBuilder.AddPolicy("dev", (policy) =>
                {
                    // AllowCredentials requires explicit origins or an origin predicate; ASP.NET
                    // Core rejects it in combination with AllowAnyOrigin.
                    policy.AllowCredentials()
                            .AllowAnyHeader()
                            .AllowAnyMethod();

                    if (builder.Environment.IsDevelopment())
                    {
                        // Any loopback origin is allowed in Development.
                        policy.SetIsOriginAllowed(origin =>
                            (Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
                             (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))) ||
                            corsUrls.Contains(origin, StringComparer.OrdinalIgnoreCase));
                    }
                    else
                    {
                        policy.WithOrigins(corsUrls);
                    }
                });
            });
        }

        // Negotiate (Windows authentication) is the default scheme. JWT bearer is added as a
        // second scheme under the handler's default name.
        builder.Services.AddAuthentication("Negotiate")
            .AddNegotiate()
            .AddJwtBearer(options =>
            {
                // Issuer and audience are both checked against jwt:AuthDomain. The signing key is
                // the UTF-8 bytes of jwt:AuthKey, and the null-forgiving operator means a missing
                // key throws when these options are built.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = builder.Configuration["jwt:AuthDomain"],
                    ValidAudience = builder.Configuration["jwt:AuthDomain"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["jwt:AuthKey"]!)),
                };
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // Browser WebSocket and SSE connections cannot set an Authorization
                        // header, so SignalR clients send the token as an access_token query
                        // parameter. It is accepted only for paths under /hubs/edits.
                        var accessToken = context.Request.Query["access_token"];
                        var path = context.HttpContext.Request.Path;
                        if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/hubs/edits"))
                        {
                            context.Token = accessToken;
                        }
                        return Task.CompletedTask;
                    }
                };
            });

        // Use the next-generation overlay for NetTopologySuite
        NtsGeometryServices instance = NtsGeometryServices.Instance;
        // NtsGeometryServices.Instance is process-wide. Only the overlay is switched to NG; the
        // existing coordinate factory, precision model, SRID and comparer are copied over.
        NtsGeometryServices.Instance =
            new NtsGeometryServices(instance.DefaultCoordinateSequenceFactory,
                instance.DefaultPrecisionModel, instance.DefaultSRID,
                GeometryOverlay.NG,
                instance.CoordinateEqualityComparer);

        // Called before the host is built, so if this check throws, Main ends and no request is
        // ever served.
        Torridor.Business.Services.FeatureWriteGate.AssertClassified();

        #endregion

        // Service registration is complete from here on; everything below configures the pipeline
        // and startup work.
        var app = builder.Build();

        // Added first so that it wraps every middleware and endpoint registered after it.
        app.UseMiddleware<ErrorHandlingMiddleware>();

        // An unparseable EnableSwagger value only produces this warning; Swagger stays off.
        if (swagger.InvalidValue is not null)
        {
            app.Logger.LogWarning(
                $"Ignoring invalid EnableSwagger value '{swagger.InvalidValue}' (expected true or false); Swagger UI disabled.");
        }
        if (swagger.Enabled)
        {
            app.UseSwagger();
            app.UseSwaggerUI();
            app.Logger.LogInformation("Swagger UI enabled (EnableSwagger=true).");
        }
        else
        {
            app.Logger.LogInformation("Swagger UI disabled.");
        }

        // Migrations
        try
        {
            // A scope is created so that scoped services, such as the DbContext and the licensing
            // service, can be resolved outside a request. It is disposed once seeding ends.
            using (var scope = app.Services.CreateScope())
            {
                var dbContext = scope.ServiceProvider.GetService<TorridorDbContext>()!;
                var licensing = scope.ServiceProvider.GetService<ILicensingService>()!;

                // Logs only the database name from the connection, without the rest of the
                // connection string.
                app.Logger.LogInformation("DB: {0}", dbContext.Database.GetDbConnection().Database);
                // The order matters. Migrations create the schema the seeds write to, and
                // SeedSuperAdminAsync needs the default customer created by
                // CreateStandardDataIfRequired, or CreateSuperAdmin throws.
                MigrateDb(dbContext, builder.Configuration, app.Logger);
                dbContext.SeedRefData(); dbContext.SaveChanges();   // sync the reference base maps
                await CreateStandardDataIfRequired(dbContext, licensing, app.Logger);   // seed the default customer
                await SeedSuperAdminAsync(dbContext, builder.Configuration, licensing, app.Logger);  // bootstrap SA login/user
                app.Logger.LogDebug("test of a debug statement");
            }


        }
        catch (Exception err)
        {
            // Any failure in the steps above is logged and startup continues. For example, if
            // migration throws, no seeding runs, but the API still starts.
            app.Logger.LogError(err, "Error initializing database.");
        }

        // This scope runs outside the try block, so an exception while reading the licence here
        // stops startup.
        using (var scope = app.Services.CreateScope())   // create a separate scope for this operation
        {
            var licensingService = scope.ServiceProvider.GetService<ILicensingService>()!;

            var dbContext = scope.ServiceProvider.GetService<TorridorDbContext>()!;

            // Without a system licence, licences are not read here at all; they are evaluated per
            // customer.
            if (!licensingService.hasSystemLicense)
            {
                app.Logger.LogInformation("This is a multi-tenant installation of torridor. Licenses are evaluated per customer.");
            }
            else
            {
                // A system licence is stored on the default customer, so that customer's licence
                // is the one reported.
                var defaultCustomer = dbContext.Set<Customer>().FirstOrDefault(c => c.IsDefault);

                TorridorLicense? license = defaultCustomer is not null
                    ? await licensingService.GetCustomerLicenseDetailsAsync(defaultCustomer.Id)
                    : null;

                if (license is not null && license.IsValid)
                {
                    string message =
                        $"This installation of Torridor is licensed for up to {license.MaxEditors} user(s) to edit facility data. This license expires at {license.ExpiresAtUtc} UTC.";

                    // A licence with no expiry gives a remaining time of about zero and so takes
                    // the warning path. For example, an expiry 10 days away logs a warning, and
                    // one 90 days away logs information.
                    TimeSpan remaining = (license.ExpiresAtUtc ?? DateTime.UtcNow) - DateTime.UtcNow;
                    if (remaining.TotalDays < 30)
                    {
                        app.Logger.LogWarning(message);
                    }
                    else
                    {
                        app.Logger.LogInformation(message);
                    }
                }
                else
                {
                    app.Logger.LogWarning("This installation of Torridor has a system license configured but it is not valid.");
                }
            }
        }

        // Serve the SPA when bundled
        ConfigureStaticWebFiles(app, builder.Configuration);

        // Compression is on by default; useResponseCompression=false leaves the registered
        // providers unused.
        if (builder.Configuration.GetValue("useResponseCompression", true))
            app.UseResponseCompression();

        if (corsUrls is null)
        {
            app.Logger.LogInformation($"CORS not configured.");
        }
        else if (app.Environment.IsDevelopment())
        {
            app.Logger.LogInformation($"Accepting CORS from any loopback origin (Development), plus: {string.Join(", ", corsUrls)}");
        }
        else
        {
            app.Logger.LogInformation($"Accepting CORS from: {string.Join(", ", corsUrls)}");
        }




        // Resolved from the root provider, since the dictionary is a singleton.
        var criteria = app.Services.GetService<ICriteriaDictionary>()!;
        try
        {

            // If the engine is unreachable, the error is logged and the API runs without criteria.
            // Because this is not retried here, a restart is needed once the engine is available.
            await criteria.InitializeEngine();
            app.Logger.LogInformation("Analysis Engine at {0} supports the following criteria: {1}", criteria.CriteriaUrl,
                string.Join(", ", criteria.CriteriaTypes.Select(c => c.id)));
        }
        catch (Exception err)
        {
            app.Logger.LogError(err, "Unable to load criteria engine at {0}. This engine must be available for analysis.  Restart Torridor when ready.", criteria.CriteriaUrl);
        }


        // Configure the HTTP request pipeline.
        app.UseRouting();

        // Off by default. When on, every request except CORS preflight (OPTIONS) is logged. The
        // middleware sits after UseRouting, so the endpoint is already matched when it runs.
        bool echoRequests = builder.Configuration.GetValue("echoRequests", false);
        if (echoRequests)
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Method != "OPTIONS")
                {
                    app.Logger.LogInformation("{Method} {Route}",
                        context.Request.Method,
                        RequestLogRoute.Describe(context));
                }
                await next(context);
            });
        }


        // CORS sits between routing and authentication, so preflight requests are answered before
        // any credentials are checked.
        app.UseCors("dev");

        app.UseAuthentication();
        app.Logger.LogInformation("Authentication Methods: {0}", authMethods);

        // Authorization comes after authentication so that it sees the user set by the
        // authentication schemes.
        app.UseAuthorization();

        app.MapControllers();
        // This path must stay in step with the /hubs/edits check in OnMessageReceived, or hub
        // clients lose query-string tokens.
        app.MapHub<Torridor.Api.Services.Notification.EditsHub>("/hubs/edits");

        // Blocks until the host shuts down.
        app.Run();
    }

    /// <summary>
    /// When site is bundled should send static files
    /// </summary>
    /// <param name="app"></param>
    /// <param name="config"></param>
    internal static void ConfigureStaticWebFiles(WebApplication app, ConfigurationManager config)
    {
        // Paths that bypass the SPA fallback
        var passThru = new string[]
        {
            "/api", "/account", "/health", "/hub"
        };

        // useDefaultFiles gates the whole SPA setup. When it is false, neither static files nor
        // the index.html fallback are added.
        var useSpa = config.GetValue("useDefaultFiles", false);

        if (!useSpa)
        {
            app.Logger.LogInformation("Static wwwroot files not configured for this environment.");
            return;
        }

        // UseDefaultFiles only rewrites a directory request such as "/" to "/index.html", so it
        // must come before UseStaticFiles, which serves the file.
        app.UseDefaultFiles();

        // A relative wwwRoot that does not exist as given is retried under ContentRootPath. For
        // example, "client/dist" becomes "<content root>/client/dist".
        var wwwRoot = config.GetValue<string>("wwwRoot");
        if (!string.IsNullOrEmpty(wwwRoot))
        {
            if (!Directory.Exists(wwwRoot))
                wwwRoot = Path.Combine(app.Environment.ContentRootPath, wwwRoot);

            if (Directory.Exists(wwwRoot))
            {
                // Path.Combine returns wwwRoot unchanged when it is already absolute, so this
                // works for paths resolved either way above.
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                        Path.Combine(app.Environment.ContentRootPath, wwwRoot)),
                    RequestPath = new PathString("")
                });


                app.Logger.LogInformation("Static wwwRoot redirected to folder '" + wwwRoot + "'");
            }
            else
            {
                // When the custom folder is not found, files are served from the default web root
                // instead.
                app.UseStaticFiles();
                app.Logger.LogInformation("Custom wwwRoot folder dos not exist: '" + wwwRoot + "'");
            }
        }
        else
        {
            app.UseStaticFiles();
            app.Logger.LogInformation("Static content served from the default wwwroot folder.");
        }



        // Runs the rest of the pipeline first. Afterwards, a path without a file extension that
        // contains none of the pass-through strings is rewritten to /index.html and run through
        // the pipeline again. For example, "/projects/42" gets the SPA shell, while
        // "/api/projects" and "/app.js" are left alone.
        app.Use(async (context, next) =>
        {
            await next();

            // The path is lower-cased, so the checks below ignore case.
            var path = context.Request.Path.Value.ToLower();

            // The check is a substring test anywhere in the path, so "/hubs/edits" passes through
            // because it contains "/hub", as does any path containing "swagger".
            if (!passThru.Any(p => path.Contains(p) || path.Contains("swagger")))
            {
                if (!Path.HasExtension(path))
                {
                    context.Request.Path = "/index.html";
                    await next();
                }

            }

        });
    }

    /// <summary>
    /// Creates database and applies Migrations
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="config"></param>
    /// <param name="logger"></param>
    internal static void MigrateDb(TorridorDbContext dbContext, ConfigurationManager config, ILogger logger)
    {
        // add a configuration value to prevent new database migrations when running 
        // in a production environment.
        var noMigrations = config["TORRIDOR_NO_MIGRATIONS"]; //setting to "true" will disable auto migrations
        // Migrations run when the setting is empty or "false". "true" disables them, and any other
        // text, such as "yes", makes bool.Parse throw. In Main that lands in the startup catch, so
        // no seeding runs.
        if (string.IsNullOrEmpty(noMigrations) || !bool.Parse(noMigrations))
        {
            // Migrate is called only when at least one migration is pending; an up-to-date
            // database is left untouched.
            var pending = dbContext.Database.GetPendingMigrations().ToList();
            if (pending.Any())
            {
                logger.LogInformation($"Applying {pending.Count} migrations.", pending); //makes sure the database is up to date
                dbContext.Database.Migrate();
            }
        }
        else
        {
            logger.LogInformation("Automatic database migrations disabled in this environment.");
        }

    }

    /// <summary>
    /// Determines if there is a standard (default) customer, will create
    /// standard/default customer record if not. If a system license is configured
    /// and differs from the stored one, the default customer's license is updated.
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="licensingService"></param>
    /// <param name="logger"></param>
    internal static async Task CreateStandardDataIfRequired(TorridorDbContext dbContext, ILicensingService licensingService, ILogger logger)
    {

        //
        // Create a standard/default customer if required.  This customer
        // will be used for the general populace.
        //
        var defaultCustomer = dbContext.Set<Customer>().FirstOrDefault(c => c.IsDefault);
        // The default customer is looked up by the IsDefault flag, not by name. It is created only
        // when none is flagged, so restarts do not add duplicates.
        if (defaultCustomer is null)
        {
            defaultCustomer = new Customer
            {
                Id = Guid.NewGuid(),
                Name = "System",
                Active = true,
                IsDefault = true

            };

            dbContext.Set<Customer>().Add(defaultCustomer);
            // Saved at once so that the customer exists before the licence update below and before
            // SA seeding looks it up.
            await dbContext.SaveChangesAsync();

            logger.LogInformation("Created default customer.");
        }




        //
        // If system is licensed, update license
        //
        if (licensingService.hasSystemLicense)
        {
            // Reading and normalizing the licence text needs the concrete
            // StandardLicensingService. With any other implementation, the stored licence is left
            // unchanged.
            if (licensingService is Torridor.Api.Services.Licensing.StandardLicensingService hostChecker)
            {
                string newLicenseString = hostChecker.LoadSystemLicenseString();


                // An empty licence string from configuration leaves the stored licence in place,
                // so removing the setting never clears it.
                if (!string.IsNullOrEmpty(newLicenseString))
                {
                    string normalizedNewLicense = hostChecker.NormalizeLicenseInput(newLicenseString);


                    string? normalizedExisting = defaultCustomer.LicenseData?.Trim();


                    // The normalized new licence is compared with the trimmed stored value. The
                    // database is written, and LicenseLastChecked refreshed, only when they
                    // differ.
                    if (normalizedNewLicense!= normalizedExisting)
                    {
                        defaultCustomer.LicenseData = normalizedNewLicense;
                        defaultCustomer.LicenseLastChecked = DateTime.UtcNow;


                        await dbContext.SaveChangesAsync();

                        logger.LogInformation("Updated system license from configuration.");
                    }
                    else
                    {
                        logger.LogInformation("Current system license up-to-date.");
                    }
                }

            }

        }


    }

    /// <summary>
    /// Seeds SystemAdmin (SA) logins at startup: one from TORRIDOR_SA
    /// (format credential::LoginType::username) and, when TORRIDOR_SA_WINDOWS_USER is true,
    /// one for the Windows account the process runs under.
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="config"></param>
    /// <param name="licensingService"></param>
    /// <param name="logger"></param>
    internal static async Task SeedSuperAdminAsync(TorridorDbContext dbContext, ConfigurationManager config, ILicensingService licensingService, ILogger logger)
    {
        // VALUE::LoginType::USERNAME
        string superAdminString = config["TORRIDOR_SA"];
        // For example, "DOMAIN\\svc::Windows::svc" gives the credential "DOMAIN\svc", the Windows
        // login type and the user name "svc".
        if (!string.IsNullOrEmpty(superAdminString))
        {
            // Values that split into anything other than exactly three parts are rejected with a
            // warning. Enum.Parse throws on an unknown login type name, and Main's startup catch
            // handles that.
            var values = superAdminString.Split("::");
            if (values.Length == 3)
            {
                string user = values[2];
                string credential = values[0];
                UserLoginType loginType = Enum.Parse<UserLoginType>(values[1]);
                await CreateSuperAdmin(dbContext, user, credential, loginType, licensingService, logger);
            }
            else
            {
                logger.LogWarning("This SA definition is invalid.");
            }
        }

        // Optional SA for the Windows account the process runs under.
        var useWindowsSa = config.GetValue("TORRIDOR_SA_WINDOWS_USER", false);
        if (useWindowsSa)
        {
            await CreateSuperAdmin(dbContext, Environment.UserName, Environment.UserDomainName + "\\" + Environment.UserName, UserLoginType.Windows, licensingService, logger);
        }
    }

    /// <summary>
    /// Creates a SystemAdmin user + login if one doesn't already exist for this credential.
    /// Idempotent on (LoginData, AccountType).
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="UserName"></param>
    /// <param name="loginData"></param>
    /// <param name="LoginType"></param>
    /// <param name="licensingService"></param>
    /// <param name="logger"></param>
    internal static async Task<bool> CreateSuperAdmin(TorridorDbContext dbContext, string UserName, string loginData, UserLoginType LoginType, ILicensingService licensingService, ILogger logger)
    {

        // Existence is checked on the login data and type together, so the same credential with a
        // different login type still creates a new SA.
        var exists = dbContext.Logins
            .Any(u => u.LoginData == loginData && u.AccountType == LoginType);

        if (exists)
        {
            logger.LogInformation("An account with these login credentials already exists: {0}:{1}", LoginType, UserName);
            return false;
        }


        var defaultCustomer = dbContext.Set<Customer>().FirstOrDefault(c => c.IsDefault);
        if (defaultCustomer is null)
        {
            // CreateStandardDataIfRequired must have run first. Main's call order guarantees this,
            // so this exception only appears if that step failed.
            throw new InvalidOperationException("No default customer exists. Cannot create SA user.");
        }



        // Start with every system role.
        SystemRole defaultRole = SystemRole.All;
        // The default customer's licence decides whether the editor seat can be granted.
        TorridorLicense? license = await licensingService.GetCustomerLicenseDetailsAsync(defaultCustomer.Id);  // get the license for the current customer
        // The ProjectWriter (editor) role is removed when there is no license or the editor seats are full. For
        // example, with MaxEditors 5 and 5 current editors, the new SA is created without editing
        // rights.
        if (license is null || license.CurrentEditors.Count() >= license.MaxEditors) //if not licensed or too many editors already.
        {
            // A missing licence also removes the editor role, so an unlicensed installation gets
            // an SA who can administer but not edit facility data.
            defaultRole -= SystemRole.ProjectWriter; //make sure this user isn't an editor
        }


        // The user belongs to the default customer and defaults to SI units.
        var user = new User
        {
            Name = UserName,
            Status = UserState.Active,
            SystemRole = defaultRole,
            DefaultUnits = Torridor.Common.Units.UnitSystem.SI,
            CustomerId = defaultCustomer.Id
        };

        var login = new Login
        {
            LoginData = loginData,
            AccountType = LoginType,
            UserAccount = user
        };

        // The user and its login are added together and saved in one SaveChanges call, so either
        // both rows are written or neither is.
        dbContext.Users.Add(user);
        dbContext.Logins.Add(login);
        dbContext.SaveChanges();

        logger.LogInformation("Created SA account on startup: {0}:{1}", LoginType, UserName);
        return true;
    }


}
