/*
 * Declares a MongoDB data-access contract for one entity type, exposing the raw collection and
 * aggregate pipeline as well as typed helpers. Almost every operation comes in two overloads, one
 * taking a LINQ predicate and one a driver FilterDefinition, so callers can use either form.
 * Sorts, updates and index keys use the driver's own definition types, where the service contract
 * uses its own builders. Plain update and upsert are separate methods, and the find-and-modify
 * methods choose the returned state through ReturnDocument, which defaults to After.
 */
using Melnoren.Entities.Abstractions;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
namespace Melnoren.Services.Mongo.Repositories.Abstractions;
public interface IMongoRepository<T> where T : IEntity
{
    /// <summary>
    /// The aggregate pipeline and the collection are the way out for queries and commands the typed
    /// helpers do not cover.
    /// </summary>
    IAggregateFluent<T> GetAggregate();
    IMongoCollection<T> GetCollection();
    /// <summary>
    /// The driver's FieldDefinition converts implicitly from a string, so a field can be named by
    /// text as well as by expression.
    /// </summary>
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter, CancellationToken token = default);
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<System.Func<T, bool>> filter, CancellationToken token = default);
    /// <summary>
    /// sort defaults to null, so the order is not set by the caller unless one is given.
    /// </summary>
    Task<List<T>> GetByExpression(Expression<System.Func<T, bool>> filter, SortDefinition<T> sort = default, CancellationToken token = default);
    Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = default, CancellationToken token = default);
    /// <summary>
    /// Returns only the items of the page as a list; Count is the separate member for totals.
    /// </summary>
    Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<System.Func<T, bool>> filter, SortDefinition<T> sort = default, CancellationToken token = default);
    Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter, SortDefinition<T> sort = default, CancellationToken token = default);
    /// <summary>
    /// position defaults to 1 and picks among the matches, so give a sort when several documents
    /// can match.
    /// </summary>
    Task<T> GetSingleByExpression(Expression<System.Func<T, bool>> filter, SortDefinition<T> sort = default, int position = 1, CancellationToken token = default);
    Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = default, int position = 1, CancellationToken token = default);
    /// <summary>
    /// With no filter argument, this overload has nothing to narrow the count by.
    /// </summary>
    Task<long> Count(CancellationToken token = default);
    Task<long> Count(Expression<System.Func<T, bool>> filter, CancellationToken token = default);
    Task<long> Count(FilterDefinition<T> filter, CancellationToken token = default);
    Task UpdateOne(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    /// <summary>
    /// Upsert variants sit beside UpdateOne and UpdateMany with identical parameters; only the
    /// method chosen marks whether an insert is wanted.
    /// </summary>
    Task UpsertOne(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    /// <summary>
    /// With the default ReturnDocument.After the modified document is returned; pass
    /// ReturnDocument.Before for the state before the change.
    /// </summary>
    Task<T> FindOneUpdate(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    /// <summary>
    /// In MongoDB, an upsert that inserts while ReturnDocument.Before is requested returns null, as
    /// no earlier document existed.
    /// </summary>
    Task<T> FindOneUpsert(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default);
    /// <summary>
    /// Returns the removed document, or null in MongoDB when nothing matched the filter.
    /// </summary>
    Task<T> FindOneDelete(Expression<System.Func<T, bool>> filter, CancellationToken token = default);
    Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken token = default);
    Task UpdateMany(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertMany(Expression<System.Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default);
    Task InsertOne(T entity, CancellationToken token = default);
    Task InsertMany(List<T> entities, CancellationToken token = default);
    Task ReplaceOne(T entity, CancellationToken token = default);
    /// <summary>
    /// This overload takes a code string next to the entity instead of relying on the entity alone.
    /// </summary>
    Task ReplaceOne(string code, T entity, CancellationToken token = default);
    /// <summary>
    /// Takes ready driver write models; the three bulk methods below instead build filters and
    /// updates from caller models through two functions.
    /// </summary>
    Task BulkWrite(List<WriteModel<T>> requests, CancellationToken token = default);
    /// <summary>
    /// size has no default and must be supplied on every call.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<T, bool>>> filter, System.Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<T, bool>>> filter, System.Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<T, bool>>> filter, System.Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default);
    Task DeleteOne(Expression<System.Func<T, bool>> filter, CancellationToken token = default);
    Task DeleteOne(FilterDefinition<T> filter, CancellationToken token = default);
    Task DeleteMany(Expression<System.Func<T, bool>> filter, CancellationToken token = default);
    Task DeleteMany(FilterDefinition<T> filter, CancellationToken token = default);
    /// <summary>
    /// The sparse flag defaults to false.
    /// </summary>
    Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool sparse = false, CancellationToken token = default);
    /// <summary>
    /// The first overload takes name and keys only; the second adds the sparse flag for each index.
    /// </summary>
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions, CancellationToken token = default);
    /// <summary>
    /// Tuple element names are not part of type identity, so a list of unnamed (string,
    /// IndexKeysDefinition&lt;T&gt;, bool) tuples also fits this overload.
    /// </summary>
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions, CancellationToken token = default);
}
