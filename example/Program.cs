// The library's one example host: a service built on the platform, with settings for this machine only.
using telmeRex.ServicePlatform.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddStatusMetadata();
builder.Services.AddControllers(options =>
{
    options.Filters.Add<ActionResultFormatFilter>();
    options.Filters.Add<ExceptionResultFilter>();
}).ConfigureApiOptions();
builder.Services.AddSwagger("Example", includeXmlComments: false);

var app = builder.Build();

app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();
app.MapStatusEndpoint();

app.Run();

public partial class Program;
