/*
 * Declares a store-neutral service contract over entities limited to IEntity. Callers write
 * filters as LINQ predicate expressions, and get sort and update builders from the service's
 * factory methods rather than naming concrete builder types. Each builder call returns the
 * builder's own interface, so steps chain before the result is passed to a query or write method.
 * A second interface adds reads that return TView, a type derived from TEntity, while filters and
 * sorts stay written against TEntity. The paged reads return FetchResult, while the other list
 * reads return plain lists.
 */
using Melnoren.Entities.Abstractions;
using Melnoren.Models;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
namespace Melnoren.Services.Abstractions;
public interface IBaseService<TEntity> where TEntity : IEntity
{
    /// <summary>
    /// Start a sort here, chain Ascending or Descending, and pass the builder as the sort argument
    /// of any read below.
    /// </summary>
    ISortExpression<TEntity> CreateSortExpression();
    /// <summary>
    /// Start an update here, chain Set, Inc and the other steps, and pass the builder to the
    /// create, update, find or bulk methods.
    /// </summary>
    IUpdateExpression<TEntity> CreateUpdateExpression();
    /// <summary>
    /// Builds a predicate from one string, which can then go to any method taking a filter.
    /// </summary>
    Expression<System.Func<TEntity, bool>> GetFilterExpression(string value);
    Task<TEntity> GetByIdOrCode(string value, CancellationToken token = default);
    /// <summary>
    /// When sort is left out it is null, the default of an interface type, so no order is requested
    /// by the caller.
    /// </summary>
    Task<List<TEntity>> GetByExpression(Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    /// <summary>
    /// Unlike GetPagingByExpression, this takes free text alongside the predicate; page and
    /// quantity have no defaults.
    /// </summary>
    Task<FetchResult<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    Task<FetchResult<TEntity>> GetPagingByExpression(int page, int quantity, Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    /// <summary>
    /// position defaults to 1 and picks among the matches, so give a sort whenever more than one
    /// entity can match.
    /// </summary>
    Task<TEntity> GetSingleByExpression(Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, int position = 1, CancellationToken token = default);
    Task<long> Count(string code, CancellationToken token = default);
    /// <summary>
    /// One Count overload takes a string code and this one takes a predicate.
    /// </summary>
    Task<long> Count(Expression<System.Func<TEntity, bool>> filter, CancellationToken token = default);
    Task<List<TResponse>> Distinct<TResponse>(Expression<System.Func<TEntity, bool>> filter, Expression<System.Func<TEntity, TResponse>> field, CancellationToken token = default);
    /// <summary>
    /// Unlike most methods here, the token has no default, so every caller of CreateAsync or
    /// UpdateAsync must pass one.
    /// </summary>
    Task<TEntity> CreateAsync(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token);
    Task<TEntity> UpdateAsync(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token);
    Task InsertOne(TEntity entity, CancellationToken token = default);
    Task InsertMany(List<TEntity> entities, CancellationToken token = default);
    /// <summary>
    /// These four share one signature and differ only by name; which entity state comes back is
    /// decided by each implementation, not by a parameter.
    /// </summary>
    Task<TEntity> FindOneBeforeUpdate(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity> FindOneAfterUpdate(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity> FindOneBeforeUpsert(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity> FindOneAfterUpsert(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity> FindOneDelete(Expression<System.Func<TEntity, bool>> filter, CancellationToken token = default);
    Task ReplaceOne(TEntity value, CancellationToken token = default);
    /// <summary>
    /// Each bulk method takes caller models plus two per-item functions, one building that item's
    /// predicate and one its update; size has no default.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<TEntity, bool>>> filter, System.Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<TEntity, bool>>> filter, System.Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, System.Func<TModel, Expression<System.Func<TEntity, bool>>> filter, System.Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default);
    Task DeleteOne(Expression<System.Func<TEntity, bool>> filter, CancellationToken token = default);
    Task DeleteMany(Expression<System.Func<TEntity, bool>> filter, CancellationToken token = default);
    Task UpdateOne(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task UpdateMany(Expression<System.Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default);
    Task<TEntity> Published(string code, CancellationToken token = default);
    Task<TEntity> Unpublished(string code, CancellationToken token = default);
    Task CreateIndexes(CancellationToken token = default);
    Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken token = default);
}
/// <summary>
/// Because TView must derive from TEntity, predicates and sorts are written against TEntity members
/// while results come back as TView.
/// </summary>
public interface IBaseService<TEntity, TView> : IBaseService<TEntity> where TEntity : IEntity where TView: TEntity
{
    Task<TView> GetViewByIdOrCode(string value, CancellationToken token = default);
    Task<List<TView>> GetViewByExpression(Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    /// <summary>
    /// The only streaming read: results can be taken one by one with await foreach instead of as a
    /// whole list.
    /// </summary>
    IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    Task<FetchResult<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    Task<FetchResult<TView>> GetViewPagingByExpression(int page, int quantity, Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken token = default);
    Task<TView> GetSingleViewByExpression(Expression<System.Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, int position = 1, CancellationToken token = default);
}
/// <summary>
/// field returns object, so a lambda on a value-type member compiles with a boxing conversion in
/// the expression tree.
/// </summary>
public interface ISortExpression<T> where T : IEntity
{
    ISortExpression<T> Ascending(Expression<System.Func<T, object>> field);
    ISortExpression<T> Descending(Expression<System.Func<T, object>> field);
}
/// <summary>
/// Every step returns the builder, so several changes can be chained into one update.
/// </summary>
public interface IUpdateExpression<T> where T : IEntity
{
    IUpdateExpression<T> Set<TField>(Expression<System.Func<T, TField>> field, TField value);
    /// <summary>
    /// Takes the same arguments as Set; the two differ only by name here.
    /// </summary>
    IUpdateExpression<T> SetOnInsert<TField>(Expression<System.Func<T, TField>> field, TField value);
    /// <summary>
    /// TField is only tied to the field's type, so the compiler does not require it to be numeric.
    /// </summary>
    IUpdateExpression<T> Inc<TField>(Expression<System.Func<T, TField>> field, TField value);
    /// <summary>
    /// These two target a collection member through IEnumerable&lt;TField&gt; and take a single
    /// element, not a collection.
    /// </summary>
    IUpdateExpression<T> AddToSet<TField>(Expression<System.Func<T, IEnumerable<TField>>> field, TField value);
    IUpdateExpression<T> RemoveFromSet<TField>(Expression<System.Func<T, IEnumerable<TField>>> field, TField value);
}
