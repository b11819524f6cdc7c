/*
 * Adds Include and Includes extension methods that join documents from another collection into
 * MongoDB aggregations, for both fluent aggregates and pipeline definitions. Each method reads the
 * ReferenceForAttribute on the selected property to get the foreign collection, the local and
 * foreign fields and the target field. If the property has no such attribute, the input comes back
 * unchanged. Each method lets the caller shape the joined documents through a sub-pipeline, then
 * builds a $lookup stage with CreateLookupPipeline. Include then unwinds the joined array into a
 * single value, while Includes leaves it as an array.
 */
using System.Linq.Expressions;
using System.Reflection;
using Melnoren.Attributes;
using Melnoren.Entities;
using Melnoren.Services.Mongo.Definitions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Core.Misc;
using MongoDB.Driver.Linq;

// ReSharper disable once CheckNamespace
namespace Melnoren.Services.Mongo;
public static class MongoAggregateExtensions
{
    /// <summary>
    /// Returns a stage that is rendered only when the outer pipeline is rendered, so the
    /// sub-pipeline is serialized with the serializers in use at that time. With single true and a
    /// caller sub-pipeline of [$match], the rendered pipeline is [$match, $limit 1].
    /// </summary>
    private static PipelineStageDefinition<TInput, TOutput> CreateLookupPipeline<TInput, TOutput, TProperty>(string collection,
        string localField,
        string foreignField,
        string @as,
        PipelineDefinition<TProperty, TProperty> definition = null,
        bool single = true)
    {
        var options = new AggregateLookupOptions<TProperty, TProperty>();

        return new MelnorenDelegatedPipelineStageDefinition<TInput, TOutput>("$lookup",
            (inputSerializer, sr, linqProvider) =>
            {
                // Uses the first serializer available for TProperty: the one on the options, then
                // the outer input serializer if it already serializes TProperty, then the
                // registry's.
                var joinSerializer = options.ForeignSerializer ?? inputSerializer as IBsonSerializer<TProperty> ??
                    sr.GetSerializer<TProperty>();

                // With single set, at most one joined document is kept, so the array holds zero or
                // one element. The $limit goes on a local copy, so every render gives the same
                // stages.
                var stages = definition;
                if (stages is not null && single)
                {
                    stages = stages.Limit<TProperty, TProperty>(1);
                }
                
                // A null definition renders as an empty pipeline array, so the $lookup keeps every
                // document matched on the fields.
                var pipeline = stages is null ? new BsonArray() : new BsonArray(stages.Render(joinSerializer, sr, linqProvider).Documents);

                // Combines equality on localField/foreignField with a pipeline: documents from the
                // collection must match on the two fields and then pass through the sub-pipeline
                // before landing in the as field.
                var document = new BsonDocument("from", collection);
                document.Add("localField", localField);
                document.Add("foreignField", foreignField);
                document.Add("as", @as);
                document.Add("pipeline", pipeline);

                // The output serializer comes from the registry for TOutput, not from the input
                // serializer, so the joined document type must be resolvable there.
                return new RenderedPipelineStageDefinition<TOutput>("$lookup", new BsonDocument("$lookup", document),
                    sr.GetSerializer<TOutput>());
            });
    }

    #region Aggregate
    /// <summary>
    /// Joins one referenced document into the property. For example, an attribute with As "owner"
    /// and preserve true turns [o] into owner = o, and turns [] into a document with no owner
    /// field. With preserve false, documents that found no match are dropped.
    /// </summary>
    public static IAggregateFluent<TView> Include<TView, TProperty>(this IAggregateFluent<TView> aggregate,
        Expression<Func<TView, TProperty>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null, bool single = true, bool preserve = true)
    {
        var info = property.GetPropertyInfo();
        // info is null when the expression does not resolve to a property; in that case, and when
        // the attribute is absent, the method does nothing.
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return aggregate;
        }

        PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            definition = action.Invoke(definition);
        }

        var options = new AggregateUnwindOptions<BsonDocument>()
            {PreserveNullAndEmptyArrays = preserve};

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, single);

        // Unwind yields BsonDocument output, so As<TView> restores the view type for later typed
        // stages.
        return aggregate.AppendStage(pipeline).Unwind(attribute.As, options).As<TView>();
    }

    /// <summary>
    /// Variant whose sub-pipeline may end in a stage that outputs BsonDocument, such as a
    /// projection that reshapes the joined document.
    /// </summary>
    public static IAggregateFluent<TView> Include<TView, TProperty>(this IAggregateFluent<TView> aggregate,
        Expression<Func<TView, TProperty>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return aggregate;
        }

        PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            // The reshaped output is relabelled as TProperty only so it fits the lookup signature;
            // the stored shape is whatever the caller's stages produce.
            definition = action.Invoke(definition).As<TProperty, BsonDocument, TProperty>();
        }

        var options = new AggregateUnwindOptions<BsonDocument>()
            {PreserveNullAndEmptyArrays = preserve};

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, single);

        return aggregate.AppendStage(pipeline).Unwind(attribute.As, options).As<TView>();
    }
    #endregion

    #region Pipeline Definition
    /// <summary>
    /// Same join as the aggregate Include, appended to a reusable pipeline definition instead of a
    /// running aggregation.
    /// </summary>
    public static PipelineDefinition<TView, TView> Include<TView, TProperty>(
        this PipelineDefinition<TView, TView> definition,
        Expression<Func<TView, TProperty>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null, bool single = true, bool preserve = true)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return definition;
        }

        PipelineDefinition<TProperty, TProperty> lookupDefinition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            lookupDefinition = action.Invoke(lookupDefinition);
        }

        var options = new AggregateUnwindOptions<BsonDocument>()
            {PreserveNullAndEmptyArrays = preserve};

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, lookupDefinition, single);

        // Relabels the BsonDocument output of the unwind as TView so the definition keeps its
        // TView to TView type.
        return definition.AppendStage(pipeline).Unwind(attribute.As, options).As<TView, BsonDocument, TView>();
    }

    public static PipelineDefinition<TView, TView> Include<TView, TProperty>(
        this PipelineDefinition<TView, TView> definition,
        Expression<Func<TView, TProperty>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return definition;
        }

        PipelineDefinition<TProperty, TProperty> lookupDefinition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            lookupDefinition = action.Invoke(lookupDefinition).As<TProperty, BsonDocument, TProperty>();
        }

        var options = new AggregateUnwindOptions<BsonDocument>()
            {PreserveNullAndEmptyArrays = preserve};

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, lookupDefinition, single);

        return definition.AppendStage(pipeline).Unwind(attribute.As, options).As<TView, BsonDocument, TView>();
    }
    #endregion

    #region Aggregate
    /// <summary>
    /// Joins every matching document into a collection property. single is fixed to false, so no
    /// $limit is added, and there is no unwind, so the as field holds the whole array, which is
    /// empty when nothing matches.
    /// </summary>
    public static IAggregateFluent<TView> Includes<TView, TProperty>(this IAggregateFluent<TView> aggregate,
        Expression<Func<TView, IEnumerable<TProperty>>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return aggregate;
        }

        PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            definition = action.Invoke(definition);
        }

        // Because no unwind follows, this one $lookup stage is the whole change, and its output
        // stays typed as TView.
        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, false);

        return aggregate.AppendStage(pipeline).As<TView>();
    }

    public static IAggregateFluent<TView> Includes<TView, TProperty>(this IAggregateFluent<TView> aggregate,
        Expression<Func<TView, IEnumerable<TProperty>>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return aggregate;
        }

        PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            definition = action.Invoke(definition).As<TProperty, BsonDocument, TProperty>();
        }

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, false);

        return aggregate.AppendStage(pipeline).As<TView>();
    }
    #endregion

    #region Pipeline Definition
    /// <summary>
    /// Pipeline-definition form of Includes; it appends only the $lookup stage, so the definition
    /// keeps TView as its output type without relabelling.
    /// </summary>
    public static PipelineDefinition<TView, TView> Includes<TView, TProperty>(
        this PipelineDefinition<TView, TView> definition,
        Expression<Func<TView, IEnumerable<TProperty>>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return definition;
        }

        PipelineDefinition<TProperty, TProperty> lookupDefinition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            lookupDefinition = action.Invoke(lookupDefinition);
        }

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, lookupDefinition, false);

        return definition.AppendStage(pipeline);
    }

    public static PipelineDefinition<TView, TView> Includes<TView, TProperty>(
        this PipelineDefinition<TView, TView> definition,
        Expression<Func<TView, IEnumerable<TProperty>>> property,
        Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
    {
        var info = property.GetPropertyInfo();
        var attribute = info?.GetCustomAttribute<ReferenceForAttribute>();

        if (attribute is null)
        {
            return definition;
        }

        PipelineDefinition<TProperty, TProperty> lookupDefinition = new EmptyPipelineDefinition<TProperty>();

        if (action is not null)
        {
            lookupDefinition = action.Invoke(lookupDefinition).As<TProperty, BsonDocument, TProperty>();
        }

        var pipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, lookupDefinition, false);

        return definition.AppendStage(pipeline);
    }
    #endregion
}
