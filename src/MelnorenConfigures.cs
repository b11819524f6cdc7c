/*
 * Wires the library into an ASP.NET Core app. The public extension methods only forward to
 * MelnorenUtils. Its ConfigureMelnoren registers logging, JSON, MVC with filters, CORS, auth,
 * health checks, validators, MediatR, Coravel, SignalR and each storage, messaging and HTTP
 * module. Its Configure builds the middleware pipeline. Registration has to run before the app is
 * built, and the pipeline afterwards, because the pipeline uses the CORS policy, auth and
 * controllers registered here.
 */
using Melnoren.Models;
using Melnoren.Serializations;
using Coravel;
using Coravel.Invocable;
using FluentValidation.AspNetCore;
using MediatR;
using MediatR.NotificationPublishers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Melnoren.Https;
using Melnoren.Logs;
using Melnoren.Logs.Filters;
using Melnoren.Documents.Swagger;
using Melnoren.Services;
using Melnoren.Services.Mongo;
using Melnoren.Storages.S3;
using Melnoren.Persistences.Elasticsearch;
using Melnoren.Persistences.OpenSearch;
using Melnoren.Persistences.Redis;
using Melnoren.Persistences.Typesense;
using Melnoren.Messages;
using Melnoren.Serializations.Json;
using Microsoft.AspNetCore.Hosting;
using System.Reflection;
using HealthChecks.UI.Client;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Text;
using FluentValidation;
using System.Collections.Generic;

namespace Melnoren
{
    public static class MelnorenExtensions
    {
        public static void ConfigureMelnoren(this IServiceCollection services, IConfiguration configuration)
        {
            MelnorenUtils.ConfigureMelnoren(services, configuration);
        }

        public static void ConfigureMelnoren(this WebApplicationBuilder builder)
        {
            MelnorenUtils.ConfigureMelnoren(builder.Services, builder.Configuration);
        }

        /// <summary>
        /// The core pipeline is added first, so the Swagger middleware ends up after the health and
        /// WebSocket steps.
        /// </summary>
        public static void UseMelnoren(this WebApplication app)
        {
            MelnorenUtils.Configure(app);
            app.UseMelnorenSwagger();
        }
    }

    static partial class MelnorenUtils
    {
        /// <summary>
        /// Runs once, before MelnorenUtils is first used; any exception is swallowed, so these
        /// settings can never make the type fail to initialize.
        /// </summary>
        static MelnorenUtils()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Makes legacy code-page encodings available through Encoding.GetEncoding, which
                // .NET Core lacks by default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                Console.OutputEncoding = Encoding.UTF8;
                Console.InputEncoding = Encoding.UTF8;
            }
            catch { }
        }

        /// <summary>
        /// Registers everything the library offers, each part from its own configuration section.
        /// The hosting environment is the one the web host has already put into the services.
        /// </summary>
        internal static void ConfigureMelnoren(IServiceCollection services, IConfiguration configuration)
        {
            // The host must already have registered IWebHostEnvironment. Last throws if there is
            // none and picks the latest if there are several. A factory registration leaves
            // ImplementationInstance null, so the environment would be null.
            var context = new WebHostBuilderContext
            {
                Configuration = configuration,
                HostingEnvironment = (IWebHostEnvironment)services.Last(x => x.ServiceType == typeof(IWebHostEnvironment)).ImplementationInstance!
            };
            // Validators and MediatR handlers are discovered in the entry assembly only.
            var entry = Assembly.GetEntryAssembly()!;

            services.AddHttpContextAccessor();
            // Clears the logging providers added before this point, so console output comes from
            // the color console logger.
            services.AddLogging(builder => builder.ClearProviders().AddColorConsoleLogger());
            services.AddMelnorenLogs(context);

            services.UseMelnorenJson();
            // The three filters are added in order: request, response, exception.
            // AddApplicationPart makes this library's own controllers routable. An invalid model
            // state is answered with 400 and the fixed code and message, instead of the default
            // body that lists each field error.
            services.AddControllers(options =>
            {
                options.Filters.Add<MelnorenRequestFilterAttribute>();
                options.Filters.Add<MelnorenResponseFilterAttribute>();
                options.Filters.Add<MelnorenExceptionFilterAttribute>();
                options.UseMelnorenJson();
            }).AddApplicationPart(typeof(MelnorenUtils).Assembly)
            .AddNewtonsoftJson(options => options.UseMelnorenJson())
            .ConfigureApiBehaviorOptions(options => options.InvalidModelStateResponseFactory = _ => new BadRequestObjectResult(new MessageResponse
            {
                Code = BehaviorConstants.DEFAULT_VALIDATION_CODE,
                Message = BehaviorConstants.DEFAULT_VALIDATION_MESSAGE
            }));

            // The policy is named "*" and allows any origin, header and method; Configure applies
            // it by that name.
            services.AddCors(options => options.AddPolicy("*", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            services.AddAuthentication();
            services.AddAuthorization();
            services.AddHealthChecks();

            services.AddValidatorsFromAssembly(entry);
            services.AddMediatR(options =>
            {
                options.RegisterServicesFromAssembly(entry);
                // Notification handlers start together and are awaited with Task.WhenAll rather
                // than one after another.
                options.NotificationPublisher = new TaskWhenAllPublisher();
            });
            services.ConfigureCoravel();
            services.ConfigureSignalR(configuration);

            services.UseMelnorenMongo(context);
            services.AddMelnorenRedis(context);
            services.AddMelnorenElasticsearch(context);
            services.AddMelnorenOpenSearch(context);
            services.AddMelnorenTypesense(context);
            services.AddMelnorenS3(context);
            services.AddMelnorenMessageKafka(context);
            services.AddMelnorenMessageRabbit(context);
            services.AddMelnorenMessageRedis(context);
            services.AddMelnorenHttps(context);
            services.AddMelnorenSwagger(context);
            services.AddMelnorenServices();
            services.AddMelnorenProducers();
        }

        /// <summary>
        /// The Redis backplane is added only when redis:url holds non-blank text, trimmed. Without
        /// it SignalR stays in-process, so messages reach only the clients connected to this
        /// instance.
        /// </summary>
        static void ConfigureSignalR(this IServiceCollection services, IConfiguration configuration)
        {
            var signalR = services.AddSignalR();
            var redisUrl = configuration.GetValue<string>("redis:url");

            if (!string.IsNullOrEmpty(redisUrl?.Trim())) signalR.AddStackExchangeRedis(redisUrl!.Trim());
        }

        static void ConfigureCoravel(this IServiceCollection services)
        {
            services.AddQueue();
            services.AddScheduler();
            services.AddEvents();

            // Only assemblies already loaded into the AppDomain at this moment are scanned; an
            // assembly loaded later adds no invocables.
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.DefinedTypes).Where(x => x.IsBasedOn(typeof(IInvocable)) && !x.IsAbstract))
            {
                // ActivatorUtilities fills constructor parameters from the container, and every
                // resolve creates a new instance.
                services.AddTransient(type, (provider) => ActivatorUtilities.CreateInstance(provider, type)!);
            }
        }

        /// <summary>
        /// Authentication runs before routing and authorization after it, so authorization sees
        /// both the user and the matched endpoint. Forwarded headers take the client IP and scheme
        /// from X-Forwarded-For and X-Forwarded-Proto before later steps read them.
        /// </summary>
        internal static void Configure(IApplicationBuilder app)
        {
            // Buffering is enabled before routing, so a request body can be read again by whatever
            // handles the endpoint.
            app.UseCors("*").Use(async (context, next) =>
            {
                context.Request.EnableBuffering();

                await next.Invoke();
            }).UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            }).UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = (handler) =>
                {
                    // TryAdd keeps an Access-Control-Allow-Origin value that is already set, so
                    // static files get the wildcard only when nothing else set one.
                    handler.Context.Response.Headers.TryAdd("Access-Control-Allow-Origin", "*");
                }
            }).UseAuthentication().UseRouting().UseAuthorization().UseEndpoints((configure) =>
            {
                // The /health step that follows runs every registered check and writes its result
                // in the health-check UI JSON format.
                configure.MapControllers();
            }).UseHealthChecks("/health", new HealthCheckOptions
            {
                Predicate = _ => true,
                ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
            }).UseWebSockets();
        }
    }
}
