/*
 * Wraps a caller-supplied rendering function as a MongoDB pipeline stage, so custom code produces
 * the stage's rendered form while the driver handles it like any other stage.
 */
using System;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace Melnoren.Services.Mongo.Definitions;

internal sealed class MelnorenDelegatedPipelineStageDefinition<TInput, TOutput>(string operatorName, Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, LinqProvider, RenderedPipelineStageDefinition<TOutput>> renderer) : PipelineStageDefinition<TInput, TOutput>
{
    private readonly Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, LinqProvider, RenderedPipelineStageDefinition<TOutput>> _renderer = renderer;

    public override string OperatorName { get; } = operatorName;

    public override RenderedPipelineStageDefinition<TOutput> Render(RenderArgs<TInput> args)
    {
        // Each render forwards the input document serializer, the serializer registry and the LINQ
        // provider from the render arguments.
        return _renderer(args.DocumentSerializer, args.SerializerRegistry, args.LinqProvider);
    }
}
