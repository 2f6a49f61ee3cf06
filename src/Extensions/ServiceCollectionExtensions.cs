using System.Net.Mime;
using System.Reflection;
using System.Threading.RateLimiting;
using Amazon.S3;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using telmeRex.ServicePlatform.Auth;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Filters;
using telmeRex.ServicePlatform.Messaging;
using telmeRex.ServicePlatform.Metric;
using telmeRex.ServicePlatform.Metric.Middleware;
using telmeRex.ServicePlatform.Models;
using telmeRex.ServicePlatform.Models.Api;
using telmeRex.ServicePlatform.Models.Messaging;
using telmeRex.ServicePlatform.Notifications.Slack.Models;
using telmeRex.ServicePlatform.Notifications.Slack.Service;
using telmeRex.ServicePlatform.OpenTelemetry;
using telmeRex.ServicePlatform.RateLimiting.Models;
using telmeRex.ServicePlatform.RateLimiting.Service;
using telmeRex.ServicePlatform.S3.Models;
using telmeRex.ServicePlatform.S3.Service;
using telmeRex.ServicePlatform.Utils;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Serilog;

namespace telmeRex.ServicePlatform.Extensions;

/// <summary>
/// Extension methods for IServiceCollection to simplify service registration.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Добавляет только HttpClient из IHttpClientFactory для типизированного клиента.
    /// Базовая конфигурация:
    /// 1. BaseAddress
    /// 2. HttpTimeout
    /// по примеру
    /// "HttpClients": {
    ///  "DataService": {
    ///  "BaseAddress": "http://dataservice:8080/", \\ Базовый адрес API
    ///  "Timeout": "00:00:30" \\ Таймаут запроса
    ///  }
    /// }
    /// </summary>
    /// <typeparam name="TClient">Типизированный клиент</typeparam>
    /// <typeparam name="TImplementation">Реализация типизированного клиента.</typeparam>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="name">Имя типизированного клиента (например, DataServiceClient), для преобразования в HttpClient поиска по имени.</param>
    /// <returns>Builder для дополнительной настройки (например, AddHttpMessageHandler).</returns>
    /// <exception cref="InvalidOperationException">Выбрасывается, если секция конфигурации отсутствует или содержит неверные данные.</exception>

    public static IHttpClientBuilder AddServiceHttpClient<TClient, TImplementation>(this IServiceCollection services, string name) where TClient : class where TImplementation : class, TClient
    {
        // Определяем имя сервиса из name или типа TClient
        var serviceName = string.IsNullOrEmpty(name) ? typeof(TClient).Name.TrimStart('I') : name;

        // The configure delegate runs each time the factory creates a client, not at registration.
        // A missing or bad section therefore throws on the first resolve of TClient.
        return services.AddHttpClient<TClient, TImplementation>((provider, client) =>
        {
            var config = provider.GetRequiredService<IConfiguration>();
            var section = config.GetSection($"HttpClients:{serviceName}");

            if (!section.Exists())
            {
                throw new InvalidOperationException($"Configuration section 'HttpClients:{serviceName}' not found");
            }

            var httpConfig = section.Get<HttpClientConfig>() ?? throw new InvalidOperationException($"Invalid configuration for 'HttpClients:{serviceName}'");

            if (string.IsNullOrWhiteSpace(httpConfig.BaseAddress))
            {
                throw new InvalidOperationException($"BaseAddress is missing for '{serviceName}'");
            }

            // BaseAddress must be absolute. A relative value like "dataservice/" is rejected here
            // rather than failing on the first request.
            if (!Uri.TryCreate(httpConfig.BaseAddress, UriKind.Absolute, out var baseUri))
            {
                throw new InvalidOperationException($"Invalid BaseAddress format for '{serviceName}': {httpConfig.BaseAddress}");
            }

            // A zero or negative timeout is rejected. A Timeout missing from the section binds to
            // TimeSpan.Zero and also lands here.
            if (httpConfig.Timeout <= TimeSpan.Zero)
            {
                throw new InvalidOperationException($"Timeout must be positive for '{serviceName}'. Current: {httpConfig.Timeout}");
            }

            client.BaseAddress = baseUri;
            client.Timeout = httpConfig.Timeout;
        });
    }


    /// <summary>
    /// Добавляет только HttpClient из IHttpClientFactory для типизированного клиента и  ServiceHttpHandler - предпочтительный вариант для работы с HTTP-клиентом, обеспечивающий аутентификацию и маскировку данных.
    /// Базовая конфигурация:
    /// 1. BaseAddress
    /// 2. HttpTimeout
    /// по примеру
    /// "HttpClients": {
    ///  "DataService": {
    ///  "BaseAddress": "http://site:8080/", \\ Базовый адрес API
    ///  "Timeout": "00:00:30" \\ Таймаут запроса
    ///  }
    /// }
    /// </summary>
    /// <typeparam name="TClient">Типизированный клиент.</typeparam>
    /// <typeparam name="TImplementation">Реализация типизированного клиента.</typeparam>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="name">Имя типизированного клиента (например, DataServiceClient), для преобразования в HttpClient поиска по имени.</param>
    /// <returns>Builder для дополнительной настройки.</returns>

    public static IHttpClientBuilder AddServiceHttpClientWithS2S<TClient, TImplementation>(this IServiceCollection services, string name) where TClient : class where TImplementation : class, TClient
    {
        // ServiceHttpHandler must be registered in DI, which AddAuthProvider does. Otherwise the
        // handler fails to resolve when the client is built.
        return services.AddServiceHttpClient<TClient, TImplementation>(name).AddHttpMessageHandler<ServiceHttpHandler>();
    }

    /// <summary>
    /// Добавляет провайдер аутентификации для межсервисного (S2S) взаимодействия и HTTP-обработчик ServiceHttpHandler.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    public static IServiceCollection AddAuthProvider(this IServiceCollection services, IConfiguration configuration)
    {
        // Настраиваем конфигурацию S2S-аутентификации
        services.AddScoped<ServiceHttpHandler>();
        services.Configure<S2SAuthConfig>(configuration.GetSection("S2SAuth"));
        services.AddSingleton<IAuthDataProvider, AuthDataProvider>();
        return services;
    }
    /// <summary>
    /// Регистрирует обмен сообщениями через RabbitMQ (Wolverine, формат MassTransit), настраивая хост, ретраи и consumers.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <param name="configureConsumers">Делегат для настройки consumers (опционально).</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    public static IServiceCollection AddRabbitMq(
    this IServiceCollection services,
    IConfiguration configuration,
    Action<IRabbitMqBusConfigurator>? configureConsumers = null)
    {
        WolverineRabbitMqSetup.Configure(services, configuration, configureConsumers);

        // Предоставляем MessageBus для публикации
        services.AddScoped<IMessageBus, MessageBus>();
        return services;
    }
    /// <summary>
    /// Добавляет маппинг HTTP-метрик для платформы.
    /// </summary>
    /// <param name="app">Микросервисное приложение.</param>
    public static void UsePlatformHttpMetrics(this WebApplication app) => app.UseMiddleware<PlatformHttpMetricsMiddleware>();
    /// <summary>
    /// Конфигурирует Swagger OpenAPI с поддержкой Bearer и, опционально, Basic аутентификацией.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="title">Заголовок приложения для документации.</param>
    /// <param name="version">Версия API (по умолчанию "v1").</param>
    /// <param name="includeXmlComments">Включать XML-комментарии в документацию (по умолчанию true).</param>
    /// <param name="useBasicAuth">Включить поддержку Basic аутентификации (по умолчанию false).</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>

    public static IServiceCollection AddSwagger(this IServiceCollection services, string title, string version = "v1", bool includeXmlComments = true, bool useBasicAuth = false, IReadOnlyList<SwaggerDocDescriptor>? docs = null)
    {
        services.AddSwaggerGen(c =>
        {
            OpenApiSecurityRequirement securityRequirement;
            // When docs are given, title and version are ignored, and one Swagger document is
            // created per descriptor.
            if (docs is not null && docs.Count > 0)
            {
                foreach (var doc in docs)
                {
                    c.SwaggerDoc(doc.Name, doc.Info);
                }
            }
            else
            {
                c.SwaggerDoc(version, new OpenApiInfo
                {
                    Title = title,
                    Version = version,
                    TermsOfService = new Uri($"https://service.example/terms")
                });
            }

            // Конфигурация Bearer-аутентификации
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme()
            {
                Description = """
                    JWT Authorization header using the Bearer scheme.

                    Enter 'Bearer' [space] and then your token in the text input below.

                    Example: "Bearer 12345abcdef"
                    """,
                Name = "Authorization",
                In = ParameterLocation.Header,
                Type = SecuritySchemeType.ApiKey,
                Scheme = "Bearer"
            });
            // The Bearer requirement applies to every operation in the document.
            securityRequirement = new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        },
                        Scheme = "oauth2",
                        Name = "Bearer",
                        In = ParameterLocation.Header
                    },
                    new List<string>()
                }
            };

            // Конфигурация Basic-аутентификации (если включена)
            if (useBasicAuth)
            {
                c.AddSecurityDefinition("Basic", new OpenApiSecurityScheme()
                {
                    Name = "Authorization Basic",
                    Type = SecuritySchemeType.Http,
                    Scheme = "Basic",
                    In = ParameterLocation.Header,
                    Description = "Enter your username and password"
                });
                // Basic gets a requirement of its own, so either scheme satisfies the document.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement { { new OpenApiSecurityScheme()
                {
                    Reference = new OpenApiReference
                    {
                        Type = ReferenceType.SecurityScheme,
                        Id = "Basic"
                    }
                }, new List<string>() } });
            }

            c.AddSecurityRequirement(securityRequirement);


            // Добавление XML-комментариев
            if (includeXmlComments)
            {
                // The documentation file is looked up next to the binaries, named after the entry
                // assembly. For example, "Orders.Api" gives "Orders.Api.xml".
                var entryAssembly = Assembly.GetEntryAssembly()!.GetName().Name;
                var xmlFilePath = entryAssembly + ".xml";
                var xmlFullPath = Path.Combine(AppContext.BaseDirectory, xmlFilePath);
                c.IncludeXmlComments(xmlFullPath, includeControllerXmlComments: false);
            }

            // Пользовательский фильтр для атрибутов
            c.OperationFilter<CustomResponseTypeFilter>();
        });

        return services;
    }
    /// <summary>
    /// Конфигурирует JWT-аутентификацию с поддержкой Bearer и, опционально, Basic аутентификации.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <param name="useBasicAuth">Включить поддержку Basic аутентификации (по умолчанию false).</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    /// <exception cref="InvalidOperationException">Выбрасывается, если AuthPath в BasicAuth не указан.</exception>
    public static IServiceCollection AddJwtAuthentication(this IServiceCollection services, IConfiguration configuration, bool useBasicAuth = false)
    {
        // AddAuthOptions throws if Key or NewKey is missing, so a misconfigured service fails at
        // startup rather than on the first request.
        AuthSettings authSettings = services.AddAuthOptions(configuration);
        services.AddUserAccessor();
        // "Bearer" is the default scheme. The Basic scheme added below only runs where an endpoint
        // asks for it by name.
        var builder = services.AddAuthentication("Bearer");

        builder.AddJwtBearer(options =>
        {
            // Metadata is allowed over plain HTTP. Only symmetric keys from configuration are used
            // here, so no metadata document is fetched.
            options.RequireHttpsMetadata = false;
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = authSettings.Issuer,
                ValidateAudience = true,
                ValidAudience = authSettings.Audience,
                ValidateLifetime = true,
                IssuerSigningKey = authSettings.GetNewSymmetricSecurityKey(),
                ValidateIssuerSigningKey = true,
                ClockSkew = TimeSpan.Zero, // Ensures zero delay for token expiration
                IssuerSigningKeys = new SecurityKey[]
                {
                    authSettings.GetSymmetricSecurityKey(),
                    authSettings.GetNewSymmetricSecurityKey()
                }
            };

            // The platform's 401 body, and the token lifetime check when RefreshTokenAuthIsActive.
            JwtBearerEventsExtension.SetEvents(options, configuration);
        });

        if (useBasicAuth)
        {
            var basicAuthSection = configuration.GetSection("BasicAuth");
            if (!basicAuthSection.Exists())
            {
                throw new InvalidOperationException($"Configuration section 'BasicAuth' not found");
            }

            // Get returns null when the section has only empty values. Exists() above does not
            // guard against that.
            var basicAuthConfig = basicAuthSection.Get<BasicAuthConfig>();

            if (string.IsNullOrWhiteSpace(basicAuthConfig.AuthPath))
            {
                throw new InvalidOperationException($"AuthPath is missing for 'BasicAuth'");
            }

            if (string.IsNullOrWhiteSpace(basicAuthConfig.ApiCoreUrl))
            {
                throw new InvalidOperationException($"ApiCoreUrl is missing for 'BasicAuth'");
            }

            // The options are bound only after both required fields have been checked, so a bad
            // BasicAuth section stops startup.
            services.Configure<BasicAuthConfig>(basicAuthSection);
            services.AddScoped<ServiceHttpBasicAuthProvider>();
            services.AddTransient<IBasicAuthService, BasicAuthService>();
            services.AddHttpClient(nameof(BasicAuthService))
                .ConfigureHttpClient(client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                });
            // The scheme name "Basic" must match the Swagger security definition id in AddSwagger.
            builder.AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("Basic", null);
        }

        return services;
    }
    /// <summary>
    /// Добавляет сервис отправки уведомлений в Slack.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    /// <exception cref="ArgumentException">Выбрасывается, если секция SlackSetting отсутствует.</exception>
    public static IServiceCollection AddSlack(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("SlackSetting");
        if (!section.Exists())
        {
            throw new ArgumentException("Missing SlackSetting Section");
        }

        services.Configure<SlackSetting>(section);
        services.AddHttpClient<ISlackNotificartionSender, SlackNotificartionService>((provider, client) =>
        {
            var settings = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<SlackSetting>>().Value
                         ?? throw new ArgumentException("SlackSetting section is invalid");

            // An empty WebhookApi leaves BaseAddress unset, so the sender must then use absolute
            // URLs.
            if (!string.IsNullOrWhiteSpace(settings.WebhookApi))
            {
                client.BaseAddress = new Uri(settings.WebhookApi);
            }

            // This sets a process-wide static every time a Slack client is created. It affects
            // every connection that goes through ServicePointManager, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        });

        return services;
    }
    /// <summary>
    /// Добавляет сервис для работы с AWS S3.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    /// <exception cref="InvalidOperationException">Выбрасывается, если секция S3Settings отсутствует.</exception>
    public static IServiceCollection AddS3(this IServiceCollection services, IConfiguration configuration)
    {
        // GetRequiredSection throws at registration if S3Settings is absent.
        services.Configure<S3Settings>(configuration.GetRequiredSection(nameof(S3Settings)))
                .AddSingleton<IAmazonS3>(sp =>
                {
                    var settings = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<S3Settings>>().Value;

                    var config = new AmazonS3Config
                    {
                        ServiceURL = settings.ServiceUrl,
                        ForcePathStyle = true
                    };

                    return new AmazonS3Client(settings.AccessKey, settings.SecretKey, config);
                })
                .AddSingleton<IS3Service, S3Service>();

        return services;
    }
    /// <summary>
    /// Регистрирует Redis ConnectionMultiplexer.
    /// </summary>
    public static IServiceCollection AddRedis(this IServiceCollection services, IConfiguration configuration)
    {
        var redisSection = configuration.GetRequiredSection(nameof(RedisSettings));
        services.Configure<RedisSettings>(redisSection);

        // TryAdd lets AddRedis be called more than once, for example again from
        // AddRedisRateLimiter, without a second multiplexer.
        services.TryAddSingleton<StackExchange.Redis.IConnectionMultiplexer>(sp =>
        {
            var settings = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<RedisSettings>>().Value;

            if (string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                throw new ArgumentException($"{nameof(RedisSettings)}:{nameof(settings.ConnectionString)} is null or empty");
            }

            // The connection opens on first resolve and blocks that caller.
            return StackExchange.Redis.ConnectionMultiplexer.Connect(settings.ConnectionString);
        });

        return services;
    }

    /// <summary>
    /// Регистрация Redis rate limiter'а в PlatformServices.
    /// </summary>
    public static IServiceCollection AddRedisRateLimiter(this IServiceCollection services, IConfiguration configuration)
    {
        // Регистрируем Redis
        services.AddRedis(configuration);
        // Регистрируем фабрику rate limiter'ов
        services.TryAddSingleton<IRateLimiterFactory, RedisRateLimiterFactory>();

        return services;
    }
    /// <summary>
    /// Конфигурирует обработку невалидных запросов (ModelState) для API.
    /// </summary>
    /// <param name="services">Билдер MVC.</param>
    /// <returns>Билдер MVC для цепочки вызовов.</returns>
    public static IMvcBuilder ConfigureApiOptions(this IMvcBuilder services)
    {
        // Every model-binding failure returns 400, wrapping the context in BadRequestException.
        return services.ConfigureApiBehaviorOptions(o =>
            o.InvalidModelStateResponseFactory = (context) =>
                new BadRequestObjectResult(new BadRequestException(context)));
    }

    /// <summary>
    /// Настраивает rate limiting с использованием указанных политик.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения (не используется напрямую, но может быть полезна для расширения).</param>
    /// <param name="policies">Список политик rate limiting.</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    public static IServiceCollection AddRateLimiter(this IServiceCollection services, IConfiguration configuration, List<BasePolicy> policies)
    {
        return services.AddRateLimiter(opt =>
        {
            opt.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            foreach (var policy in policies)
            {
                // A policy is named by its runtime type, so two policies of the same class collide
                // on one name.
                opt.AddPolicy(policy.GetType().Name, httpContext =>
                {
                    // The path is lower-cased, so /Api/X and /api/x share one bucket.
                    var path = httpContext.Request.Path.ToString().ToLowerInvariant();
                    // Every request without a remote IP shares the single "unknown" bucket per
                    // path.
                    var clientKey =
                        httpContext.Connection.RemoteIpAddress?.ToString() ??
                        "unknown";
                    var key = $"{clientKey}:{path}";
                    // QueueLimit is 0, so requests over the limit get 429 right away instead of
                    // waiting. The queue order then has no effect.
                    return RateLimitPartition.Get(key, _ =>
                        new TokenBucketRateLimiter(new TokenBucketRateLimiterOptions
                        {
                            TokenLimit = policy.TokenLimit,
                            TokensPerPeriod = policy.TokensPerPeriod,
                            ReplenishmentPeriod = TimeSpan.FromMinutes(policy.ReplenishmentPeriodMinutes),
                            QueueLimit = 0,
                            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                        }));
                });

            }
        });
    }
    /// <summary>
    /// Регистрирует сервис для работы с аутентифицированным пользователем.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    public static void AddUserAccessor(this IServiceCollection services)
    {
        services.AddScoped<IUserAccessor, UserAccessor>();
    }

    /// <summary>
    /// Конфигурирует настройки аутентификации и регистрирует AuthSettings.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Настройки аутентификации (AuthSettings).</returns>
    /// <exception cref="ArgumentException">Выбрасывается, если ключи аутентификации не указаны.</exception>
    public static AuthSettings AddAuthOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // Get can return null if the section holds only empty values. Both keys must be non-empty,
        // or startup throws.
        AuthSettings authSettings = configuration.GetRequiredSection("ServicesSettings:" + nameof(AuthSettings)).Get<AuthSettings>();
        if (string.IsNullOrEmpty(authSettings.Key))
        {
            throw new ArgumentException("ServicesSettings:AuthSettings:Key is null");
        }
        if (string.IsNullOrEmpty(authSettings.NewKey))
        {
            throw new ArgumentException("ServicesSettings:AuthSettings:NewKey is null");
        }
        services.AddSingleton(authSettings);
        return authSettings;
    }
    /// <summary>
    /// Регистрирует HttpBasicAuth референц.
    /// </summary>
    public static IHttpClientBuilder AddHttpBasicHandler(this IHttpClientBuilder builder) => builder.AddHttpMessageHandler<ServiceHttpBasicAuthProvider>();

    /// <summary>
    /// Добавляет OpenTelemetry с метриками, трассировкой и инструментацией для приложения.
    /// </summary>
    /// <param name="services">Коллекция сервисов DI.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Обновлённая коллекция сервисов.</returns>
    /// <exception cref="ArgumentException">Выбрасывается, если конфигурация OpenTelemetry:Otlp:Endpoint отсутствует.</exception>
    public static IServiceCollection AddPlatformOpenTelemetry(this IServiceCollection services, IConfiguration configuration)
    {
        // The meter name comes from the entry assembly. AddRabbitMq takes its instrumentation name
        // from configuration, so the two names can differ.
        string appName = ApplicationServiceName.FromEntryAssembly().KebabCase;
        // TryAdd keeps any Meter registered earlier. The name must match the AddMeter(appName)
        // call below, or its instruments are not exported.
        services.TryAddSingleton(_ => new System.Diagnostics.Metrics.Meter(appName));
        services.RegisterPlatformMetrics<IPlatformHttpMetricsService, PlatformHttpMetricsService>();

        ApplicationServiceNames serviceNameInfo = ApplicationServiceName.FromEntryAssembly();
        Log.Logger.Information("ServiceNamesInfo: {ServiceNames}", serviceNameInfo);
        string endpoint = configuration["OpenTelemetry:Otlp:Endpoint"] ?? throw new ArgumentException("OpenTelemetry:Otlp:Endpoint config is missing");
        // The environment is read straight from the process environment, not from IConfiguration.
        // When the variable is unset, resources are tagged "Development".
        string environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development";

        services.AddOpenTelemetry().ConfigureResource(resource =>
            resource
                .AddService(serviceNameInfo.KebabCase, autoGenerateServiceInstanceId: true)
                .AddAttributes(new Dictionary<string, object>
                {
                    ["deployment.environment"] = environment,
                })).WithMetrics(metrics =>
                {
                    metrics
                        .AddAspNetCoreInstrumentation()
                        .AddRuntimeInstrumentation()
                        .AddMeter("MassTransit")
                        .AddMeter(appName)
                        .AddOtlpExporter(o =>
                        {
                            // The OTLP exporter is given a full URL, and the HTTP/protobuf
                            // protocol does not append a signal path. So "/v1/metrics" is added
                            // here by hand. An endpoint configured with a trailing slash ends up
                            // with a double slash.
                            o.Endpoint = new Uri($"{endpoint}/v1/metrics");
                            o.Protocol = OtlpExportProtocol.HttpProtobuf;
                        });
                })
                .WithTracing(tracing =>
                {
                    tracing
                        .AddSource(serviceNameInfo.KebabCase)
                        .AddSource("MassTransit")
                        .AddAspNetCoreInstrumentation(options =>
                        {
                            // OPTIONS preflight requests and anything under /healthcheck or
                            // /status are never traced. StartsWithSegments matches whole path
                            // segments, so "/statusx" is still traced.
                            options.Filter = httpContext => !HttpMethods.IsOptions(httpContext.Request.Method) && !httpContext.Request.Path.StartsWithSegments("/healthcheck") && !httpContext.Request.Path.StartsWithSegments("/status");
                        })
                        .AddHttpClientInstrumentation()
                        .AddEntityFrameworkCoreInstrumentation()
                        .AddOtlpExporter(options =>
                        {
                            // Traces go to the same base endpoint as metrics, with "/v1/traces"
                            // appended by hand for the same reason.
                            options.Endpoint = new Uri($"{endpoint}/v1/traces");
                            options.Protocol = OtlpExportProtocol.HttpProtobuf;
                        });
                });
        // The factory closes over the name computed at startup, so one PlatformTelemetry instance
        // is shared for the whole process.
        services.AddSingleton(d =>
        {
            return new PlatformTelemetry(serviceNameInfo.KebabCase);
        });
        return services;
    }
}
