/*
 * Sets up Newtonsoft JSON. One private routine adds the custom converters, camelCase naming and
 * null-skipping to a settings object. The public overloads apply that routine to MVC Newtonsoft
 * options or to JsonConvert's global defaults, and also register DateOnly and TimeOnly type
 * converters.
 */
using System.ComponentModel;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Serialization;
using Melnoren.Serializations.Converters;
using TypeDateOnlyConverter = Melnoren.Serializations.Json.Converters.TypeDateOnlyConverter;
using TypeTimeOnlyConverter = Melnoren.Serializations.Json.Converters.TypeTimeOnlyConverter;

namespace Melnoren.Serializations
{
    public static class SerializationExtensions
    {
        public static void ApplyMelnorenJson(this MvcNewtonsoftJsonOptions options)
        {
            UseMelnorenJson(options.SerializerSettings);

            // Type converters let model binding turn route and query strings into DateOnly and
            // TimeOnly. The registration is process-wide, and each call adds it again.
            TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
            TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));
        }

        public static MvcOptions ApplyMelnorenJson(this MvcOptions options)
        {
            TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
            TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));

            return options;
        }

        public static void ApplyMelnorenJson(this IServiceCollection services)
        {
            // Every JsonConvert call without explicit settings builds fresh settings through this
            // delegate, so the change affects the whole process.
            JsonConvert.DefaultSettings = () => UseMelnorenJson(new JsonSerializerSettings());
        }

        static JsonSerializerSettings UseMelnorenJson(this JsonSerializerSettings settings)
        {
            settings.Converters.Add(new JsonByteArrayConverter());
            settings.Converters.Add(new JsonDateTimeConverter());
            settings.Converters.Add(new JsonDateOnlyConverter());
            settings.Converters.Add(new JsonTimeOnlyConverter());
            settings.Converters.Add(new JsonBsonDocumentConverter());
            settings.Converters.Add(new JsonObjectIdConverter());

            // Null properties are left out, while zeros, false and other default values are still
            // written.
            settings.DefaultValueHandling = DefaultValueHandling.Include;
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.ContractResolver = GetContractResolver();

            return settings;
        }

        /// <summary>
        /// Property names are written and matched in camelCase, for example UserName becomes
        /// userName.
        /// </summary>
        static IContractResolver GetContractResolver()
        {
            return new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };
        }
    }
}
