/*
 * Wires the library's JSON behaviour into an application. A private routine adds the custom
 * converters, null and default handling, and a camel-case resolver to a settings object. The
 * public entry points apply that routine to MVC's Newtonsoft settings or to the global JsonConvert
 * defaults, and they register string type converters for DateOnly and TimeOnly with
 * TypeDescriptor.
 */
using System;
using System.ComponentModel;
using Melnoren.Attributes;
using Melnoren.Ciphers;
using Melnoren.Serializations.Json.Converters;
using Melnoren.Serializations.Json.Resolvers;
using Melnoren.Serializations.Json.Resolvers.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Melnoren.Serializations.Json;

public static class JsonExtensions
{
    /// <summary>
    /// These settings use MelnorenContractResolver, so JsonExclude and JsonMask take effect here.
    /// The settings built by the UseMelnorenJson overloads replace the resolver and ignore both
    /// attributes.
    /// </summary>
    public static JsonSerializerSettings GetMelnorenSerializerSettings() => new()
    {
        ContractResolver = new MelnorenContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        Converters = {
            new JsonXmlDocumentConverter(),
            new JsonFormFileConverter()
        }
    };

    public static void UseMelnorenJson(this MvcNewtonsoftJsonOptions options)
    {
        options.SerializerSettings.UseMelnorenJson();
        // TypeDescriptor attributes are process-wide, so after this call every TypeDescriptor
        // lookup for DateOnly or TimeOnly gets these converters, not only MVC's lookups.
        TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
        TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));
    }
    
    /// <summary>
    /// Registers only the type converters and leaves the JSON settings untouched; it returns the
    /// same options so calls can be chained.
    /// </summary>
    public static MvcOptions UseMelnorenJson(this MvcOptions options)
    {
        TypeDescriptor.AddAttributes(typeof(DateOnly), new TypeConverterAttribute(typeof(TypeDateOnlyConverter)));
        TypeDescriptor.AddAttributes(typeof(TimeOnly), new TypeConverterAttribute(typeof(TypeTimeOnlyConverter)));
        
        return options;
    }

    
    public static void UseMelnorenJson(this IServiceCollection services)
    {
        // The factory runs on each JsonConvert call made without explicit settings, so it builds
        // fresh settings and converter instances every time.
        JsonConvert.DefaultSettings = () => new JsonSerializerSettings().UseMelnorenJson();
    }

    private static JsonSerializerSettings UseMelnorenJson(this JsonSerializerSettings settings)
    {
        // Converters are appended, so any converter already in the list for the same type is found
        // first and wins.
        settings.Converters.Add(new JsonByteArrayConverter());
        settings.Converters.Add(new JsonDateTimeConverter());
        settings.Converters.Add(new JsonDateOnlyConverter());
        settings.Converters.Add(new JsonTimeOnlyConverter());
        settings.Converters.Add(new JsonBsonDocumentConverter());
        settings.Converters.Add(new JsonObjectIdConverter());
        settings.DefaultValueHandling = DefaultValueHandling.Include;
        // Zero and false values are still written, while null members are left out.
        settings.NullValueHandling = NullValueHandling.Ignore;
        // This replaces any resolver already present in the settings.
        settings.ContractResolver = GetContractResolver();
        
        return settings;
    }

    private static IContractResolver GetContractResolver()
    {
        return new DefaultContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy()
        };
    }
}
