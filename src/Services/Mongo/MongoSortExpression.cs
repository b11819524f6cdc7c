/*
 * Builds up a MongoDB sort definition through chained Ascending and Descending calls, so the first
 * call sets the primary key and each later call breaks ties.
 */
using Melnoren.Entities;
using Melnoren.Services.Abstractions;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Melnoren.Services.Mongo;

internal class MongoSortExpression<T> : ISortExpression<T> where T : BaseEntity
{
    private SortDefinition<T>? _definition;
    public ISortExpression<T> Ascending(Expression<Func<T, object?>> field)
    {
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Ascending(field);
            return this;
        }
        _definition = _definition.Ascending(field);
        return this;
    }

    public ISortExpression<T> Descending(Expression<Func<T, object?>> field)
    {
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Descending(field);
            return this;
        }
        _definition = _definition.Descending(field);
        return this;
    }

    public SortDefinition<T> GetSortDefinition()
    {
        // If neither Ascending nor Descending was called, this returns null despite the !
        // operator, and CreateEntityAggregate then adds no Sort stage.
        return _definition!;
    }
}
