/*
 * Adds view queries to the Mongo entity service: each public method builds an aggregation pipeline
 * from a filter and a sort, re-types it to the view type, and reads one document, a list, a
 * stream, or a page with a total count. CreateEntityAggregate starts from the repository's
 * aggregate and adds a Match stage and a Sort stage only when each is given. Every query needs a
 * MongoSortExpression, falling back to CreateSortExpression when none is passed, and throws
 * CaughtableException with MSG_SORT otherwise. ConvertToViewAggreagate is the one place where
 * entity pipelines become view pipelines, so overriding it changes every query.
 */
using Melnoren.Entities;
using Melnoren.Models;
using Melnoren.Services.Abstractions;

namespace Melnoren.Services.Mongo
{
    using System.Linq.Expressions;
    using MongoDB.Driver;

    public class MongoService<TEntity, TView> : MongoService<TEntity>, IBaseService<TEntity, TView>, IBaseService<TEntity> where TEntity : BaseEntity where TView : TEntity
    {
        protected MongoService(IServiceProvider provider) : base(provider)
        {
        }

        protected MongoService(IServiceProvider provider, string name) : base(provider, name)
        {
        }

        /// <summary>
        /// Match goes before Sort so only matched documents are sorted; a null argument leaves its
        /// stage out, so with neither the pipeline returns every document in no specified order.
        /// </summary>
        protected IAggregateFluent<TEntity> CreateEntityAggregate(FilterDefinition<TEntity>? filter = null, SortDefinition<TEntity>? sort = null)
        {
            var aggregate = this.GetRepository().GetAggregate();
            if (filter is not null)
            {
                aggregate = aggregate.Match(filter);
            }
            if (sort is not null)
            {
                aggregate = aggregate.Sort(sort);
            }
            return aggregate;
        }

        /// <summary>
        /// The base version only re-types the pipeline so documents deserialize as TView, which is
        /// allowed because TView derives from TEntity; overrides may add stages before the view is
        /// read.
        /// </summary>
        protected virtual IAggregateFluent<TView> ConvertToViewAggreagate(IAggregateFluent<TEntity> mappings)
            => mappings.As<TView>();

        /// <summary>
        /// Get view by id or code
        /// </summary>
        /// <param name="value">id or code</param>
        /// <param name="token">Cancellation Token</param>
        /// <returns>Not found return null</returns>

        public async Task<TView?> GetViewByIdOrCode(string value, CancellationToken token = default)
        {
            // A null or empty value returns null without running any query.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            // The sort still matters here: if several documents match the id or code, the first
            // one under the default sort is returned.
            if (this.CreateSortExpression() is not MongoSortExpression<TEntity> sort)
            {
                throw new CaughtableException(MSG_SORT);
            }
            var mappingAggregate = this.CreateEntityAggregate(this.GetFilterExpression(value), sort.GetSortDefinition());
            return await this.ConvertToViewAggreagate(mappingAggregate).FirstOrDefaultAsync(token);
        }
        /// <summary>
        /// Get records
        /// </summary>
        /// <param name="filter">Filter expression</param>
        /// <param name="sort">Sort expression.Default is created by CreateSortExpression</param>
        public async Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
        {
            sort = sort ?? CreateSortExpression();
            // Only MongoSortExpression can supply a SortDefinition, so a sort built by any other
            // ISortExpression implementation is rejected with MSG_SORT.
            if (sort is not MongoSortExpression<TEntity> mongoSort)
            {
                throw new CaughtableException(MSG_SORT);
            }
            var mappingAggregate = this.CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
            return await this.ConvertToViewAggreagate(mappingAggregate).ToListAsync(token);
        }
        /// <summary>
        /// Stream records
        /// </summary>
        /// <param name="filter">Filter expression</param>
        /// <param name="sort">Sort expression.Default is created by CreateSortExpression</param>


        public async IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null,
                         [System.Runtime.CompilerServices.EnumeratorCancellation]
                                                                 CancellationToken token = default)
        {
            sort = sort ?? CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> mongoSort)
            {
                throw new CaughtableException(MSG_SORT);
            }
            var mappingAggregate = this.CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
            // The cursor delivers documents in batches that are yielded one by one; the using
            // block disposes it when the caller finishes or stops enumerating, and
            // EnumeratorCancellation lets a token given through WithCancellation reach
            // MoveNextAsync.
            using (var cursor = await this.ConvertToViewAggreagate(mappingAggregate).ToCursorAsync(token))
            {
                while (await cursor.MoveNextAsync(token))
                {
                    foreach (var mapping in cursor.Current)
                    {
                        yield return mapping;
                    }
                }
            }
        }

        public async Task<FetchResult<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
        {
            sort = sort ?? CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> sortExpression)
            {
                throw new CaughtableException(MSG_SORT);
            }
            // The search text passes through the Or, ViToEn and NormalizeString extensions and is
            // trimmed; if anything remains, the filter also requires Code to start with it or Text
            // to contain it.
            text = text.Or(string.Empty).ViToEn(true).NormalizeString().Trim();
            if (!string.IsNullOrEmpty(text))
            {
                filter = filter.And(x => x.Code.StartsWith(text) || x.Text.Contains(text));
            }
            var mappingAggregate = this.CreateEntityAggregate(filter, sortExpression.GetSortDefinition());
            // The count runs on the filtered pipeline before Skip and Limit, so it is the total
            // number of matches rather than the page size; when nothing matches, the count stage
            // yields no document and Count becomes 0.
            var result = new FetchResult<TView>()
            {
                Count = (await mappingAggregate.Count().FirstOrDefaultAsync(token))?.Count ?? 0
            };

            // Pages are 1-based: page 3 with quantity 20 skips 40 and takes 20. Page 0 or 1 skips
            // nothing. A quantity of zero or less means pages of 10, for skipping and taking alike.
            quantity = quantity <= 0 ? 10 : quantity;
            result.Models = await this.ConvertToViewAggreagate(mappingAggregate.Skip((Math.Max(0, page - 1) * quantity)).Limit(quantity)).ToListAsync(token);
            return result;
        }

        public async Task<FetchResult<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken token = default)
        {
            if (sort is null)
            {
                sort = CreateSortExpression();
            }
            if (sort is not MongoSortExpression<TEntity> sortExpression)
            {
                throw new CaughtableException(MSG_SORT);
            }
            var mappingAggregate = this.CreateEntityAggregate(filter, sortExpression.GetSortDefinition());
            var result = new FetchResult<TView>()
            {
                Count = (await mappingAggregate.Count().FirstOrDefaultAsync(token))?.Count ?? 0
            };
            // Uses the same 1-based paging rule and default of 10 as the search method, just
            // without the text condition.
            quantity = quantity <= 0 ? 10 : quantity;
            result.Models = await this.ConvertToViewAggreagate(mappingAggregate.Skip((Math.Max(0, page - 1) * quantity)).Limit(quantity)).ToListAsync(token);
            return result;
        }


        public async Task<TView?> GetSingleViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, int position = 1, CancellationToken token = default)
        {
            sort = sort ?? CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> mongoSort)
            {
                throw new CaughtableException(MSG_SORT);
            }
            // position is 1-based: 1 skips nothing and returns the first match, 3 skips two and
            // returns the third, and a position past the last match gives null.
            var mappingAggregate = CreateEntityAggregate(filter, mongoSort.GetSortDefinition()).Skip(position - 1);
            return await ConvertToViewAggreagate(mappingAggregate).FirstOrDefaultAsync(token);
        }
    }
}
