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
using Melnoren.Http;
using Melnoren.Logging;
using Melnoren.Swagger;
using Melnoren.Mongo;
using Melnoren.Postgre;
using Melnoren.Storage;
using Melnoren.Redis;
using Melnoren.Kafka;
using Melnoren.Zeebe;
using Melnoren.Security;
using Melnoren.Keycloak;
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
    }

    static partial class MelnorenUtils
    {
        static MelnorenUtils()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                Console.OutputEncoding = Encoding.UTF8;
                Console.InputEncoding = Encoding.UTF8;
            }
            catch { }
        }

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

            foreach (var def in AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.DefinedTypes).Where(x => x.IsBasedOn(typeof(IInvocable)) && !x.IsAbstract))
            {
                services.AddTransient(def, (provider) => ActivatorUtilities.CreateInstance(provider, def)!);
            }
        }

        internal static void Configure(IApplicationBuilder app)
        {
            app.UseCors("*").UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            }).UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = (handler) =>
                {
                    handler.Context.Response.Headers.TryAdd("Access-Control-Allow-Origin", "*");
                }
            }).UseAuthentication().UseRouting().UseAuthorization().UseEndpoints((configure) =>
            {
                configure.MapControllers();
            }).UseHealthChecks("/health", new HealthCheckOptions
            {
                Predicate = _ => true,
                ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
            }).UseWebSockets().Use(async (context, next) =>
            {
                context.Request.EnableBuffering();

                await next.Invoke();
            });
        }
    }
}
