// The library's one example host: a service built on the platform, with settings for this machine only.
using Example.Account;
using Example.Notes;
using JasperFx;
using JasperFx.CodeGeneration.Model;
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Data;
using telmeRex.ServicePlatform.Extensions;
using telmeRex.ServicePlatform.Header.Middleware;
using telmeRex.ServicePlatform.Header.Service;
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Messaging;
using telmeRex.ServicePlatform.Vault;
using telmeRex.ServicePlatform.Models.Infrastructure.Repositories;
using Serilog;

// The library writes some lines through Serilog's static logger; the host's own logging stays Microsoft's.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddVaultConfiguration(typeof(Program).Assembly);

builder.Services.AddStatusMetadata();
builder.Services.AddControllers(options =>
{
    options.Filters.Add<ActionResultFormatFilter>();
    options.Filters.Add<ExceptionResultFilter>();
}).ConfigureApiOptions();
builder.Services.AddSwagger("Example", includeXmlComments: false, useBasicAuth: true);
builder.Services.AddPlatformOpenTelemetry(builder.Configuration);
builder.Services.AddHttpContextAccessor();
builder.Services.AddJwtAuthentication(builder.Configuration, useBasicAuth: true);
builder.Services.AddScoped<ICustomHeaderAccessor, CustomHeaderAccessor>();
builder.Services.AddAuthProvider(builder.Configuration);
builder.Services.AddServiceHttpClientWithS2S<IServiceApiCore, ApiCoreClient>("ApiCore");
builder.Services.AddServiceHttpClient<ITerminalApiCore, ApiCoreClient>("ApiCoreTerminal").AddHttpBasicHandler();
builder.Services.AddRateLimiter(builder.Configuration, [new AccountPolicy()]);

builder.Services.AddDbContext<ExampleDbContext>(options =>
    options.UseNpgsql(builder.Configuration.GetConnectionString("Example")).UseSnakeCaseNamingConvention());
builder.Services.AddAtomicDbAccess<ExampleDbContext>();
builder.Services.AddScoped<NoteRepository>();
builder.Services.AddScoped<IWorkerSettingRepository, WorkerSettingRepository<ExampleDbContext>>();
builder.Services.AddHostedService<NotesReportWorker>();
builder.Services.AddHostedService<NotesCleanupService>();

// The consumer's DbContext comes from a factory, which Wolverine 6 resolves only when service location is allowed.
builder.Services.AddRabbitMq(builder.Configuration, bus => bus.AddConsumer<NoteAddedConsumer>(consumer =>
    consumer.ConfigureWolverine = wolverine => wolverine.ServiceLocationPolicy = ServiceLocationPolicy.AllowedButWarn));
builder.Services.AddOutbox<ExampleDbContext>(builder.Configuration);
builder.Services.AddScoped<IOutboxInterceptor<NoteAdded>, NoteAddedInterceptor>();
builder.Services.AddSlack(builder.Configuration);
builder.Services.AddS3(builder.Configuration);
builder.Services.AddRedisRateLimiter(builder.Configuration);

var app = builder.Build();

// The plainest schema: the tables are created from the model when the database is new.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();

app.UsePlatformHttpMetrics();
app.UseMiddleware<CheckHeadersMiddleware>();
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();
app.MapStatusEndpoint();
app.MapHealthChecks("/healthcheck");

// "dotnet run -- codegen write" writes the Wolverine handler code that the service loads at run time.
await app.RunJasperFxCommands(args);

public partial class Program;
