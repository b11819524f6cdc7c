/*
 * Wraps one MongoDB collection of entity type T behind typed read, write, bulk and index methods,
 * each accepting either a LINQ predicate or a driver FilterDefinition. The collection handle is
 * resolved once in the constructor from an IMongoDatabase taken out of the service provider, and
 * every method then works on that shared handle. Find-based reads all go through CreateFluent,
 * which sets disk use and an optional sort before paging, single-item or list projection is added
 * on top. Bulk methods split their input into chunks and send one awaited bulk write per chunk, in
 * order.
 */
using System.Linq.Expressions;
using Melnoren.Entities;
using Melnoren.Services.Mongo.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;

namespace Melnoren.Services.Mongo.Repositories
{
    /// <summary>
    /// Public members are virtual and the lookup helpers protected, so a subclass can override any
    /// operation or resolve other services through the same provider.
    /// </summary>
    internal class MongoRepository<T> : IMongoRepository<T> where T : BaseEntity
    {
        /// <summary>
        /// Kept after construction so GetService can still resolve services later, not only the
        /// database during setup.
        /// </summary>
        private readonly IServiceProvider _provider;
        /// <summary>
        /// Set exactly once by a constructor and never replaced, so all operations on an instance
        /// target the same collection.
        /// </summary>
        private readonly IMongoCollection<T> _collection;

        /// <summary>
        /// Uses the collection name derived from typeof(T).Name; construction throws if no
        /// IMongoDatabase is registered in the provider.
        /// </summary>
        public MongoRepository(IServiceProvider provider)
        {
            _provider = provider;
            _collection = GetMongoCollection();
        }

        /// <summary>
        /// The given name is trimmed and passed through Or together with the type-derived name
        /// before the collection is looked up.
        /// </summary>
        public MongoRepository(IServiceProvider provider, string name)
        {
            _provider = provider;
            _collection = GetMongoCollection(name);
        }

        /// <summary>
        /// AllowDiskUse lets pipeline stages that exceed the server's in-memory limit spill to
        /// temporary files instead of failing.
        /// </summary>
        public virtual IAggregateFluent<T> GetAggregate()
            => _collection
                .Aggregate(new AggregateOptions()
                {
                    AllowDiskUse = true
                });

        public virtual IMongoCollection<T> GetCollection() 
            => _collection;

        /// <summary>
        /// The inner await yields the server cursor and the outer await drains it into a list of
        /// the distinct field values matching the filter.
        /// </summary>
        public virtual async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter,
                CancellationToken token = default)
            => await (await _collection.DistinctAsync(field, filter, cancellationToken: token)).ToListAsync(token);

        public virtual async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter,
                CancellationToken token = default)
            => await (await _collection.DistinctAsync(field, filter, cancellationToken: token)).ToListAsync(token);

        /// <summary>
        /// Returns every match in one list, sorted only when a sort is passed; large result sets
        /// are held in memory in full.
        /// </summary>
        public virtual async Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, CancellationToken token = default) =>
            await CreateFluent(filter, sort).ToListAsync(token);

        public virtual async Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T>? sort = null, CancellationToken token = default) =>
            await CreateFluent(filter, sort).ToListAsync(token);

        /// <summary>
        /// Pages are 1-based: page 3 with quantity 20 skips 40 and takes 20, and page 0 or a
        /// negative page is clamped to skip 0; a quantity of 0 gives Limit(0), which MongoDB treats
        /// as no limit.
        /// </summary>
        public virtual async Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, CancellationToken token = default) =>
            await CreateFluent(filter, sort)
                .Skip((Math.Max(0, (page - 1))) * quantity)
                .Limit(quantity)
                .ToListAsync(token);

        public virtual async Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter, SortDefinition<T>? sort = null, CancellationToken token = default) =>
            await CreateFluent(filter, sort)
                .Skip((Math.Max(0, (page - 1))) * quantity)
                .Limit(quantity)
                .ToListAsync(token);

        /// <summary>
        /// Position is 1-based: position 1 skips nothing, position 3 skips 2 and returns the third
        /// match in sort order; returns null when fewer matches exist.
        /// </summary>
        public virtual async Task<T?> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T>? sort = null, int position = 1, CancellationToken token = default) =>
            await CreateFluent(filter, sort)
                .Skip(position - 1)
                .Limit(1)
                .FirstOrDefaultAsync(token);

        public virtual async Task<T?> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T>? sort = null, int position = 1, CancellationToken token = default) =>
            await CreateFluent(filter, sort)
                .Skip(position - 1)
                .Limit(1)
                .FirstOrDefaultAsync(token);


        /// <summary>
        /// Reads the count from collection metadata rather than scanning documents, so it ignores
        /// filters and may be approximate.
        /// </summary>
        public virtual async Task<long> Count(CancellationToken token = default)
            => await _collection.EstimatedDocumentCountAsync(cancellationToken: token);

        /// <summary>
        /// Unlike the parameterless overload, this counts the documents that actually match the
        /// filter.
        /// </summary>
        public virtual async Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken token = default)
            => await _collection.CountAsync<T>(filter, cancellationToken: token);

        public virtual async Task<long> Count(FilterDefinition<T> filter, CancellationToken token = default)
            => await _collection.CountAsync(filter, cancellationToken: token);

        /// <summary>
        /// Changes at most the first matching document; no document is created when nothing
        /// matches.
        /// </summary>
        public virtual async Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
                await _collection.UpdateOneAsync(filter, update, cancellationToken: token);

        public virtual async Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
            await _collection.UpdateOneAsync(filter, update, cancellationToken: token);

        /// <summary>
        /// With IsUpsert, a miss inserts a new document built from the filter's equality fields
        /// plus the update.
        /// </summary>
        public virtual async Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
            await _collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, token);

        public virtual async Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
            await _collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, token);

        /// <summary>
        /// ReturnDocument.After yields the document as modified, Before the version prior to the
        /// update; without a match nothing is changed and null is returned.
        /// </summary>
        public virtual async Task<T> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default)
        {
            var op = new FindOneAndUpdateOptions<T, T>() { ReturnDocument = @return };
            return await _collection.FindOneAndUpdateAsync(filter, update, op, token);
        }

        public virtual async Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default)
        {
            var op = new FindOneAndUpdateOptions<T, T>() { ReturnDocument = @return };
            return await _collection.FindOneAndUpdateAsync(filter, update, op, token);
        }

        /// <summary>
        /// With IsUpsert and the default After, a miss returns the newly inserted document; with
        /// Before, a miss returns null.
        /// </summary>
        public virtual async Task<T> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default)
        {
            var op = new FindOneAndUpdateOptions<T, T>() { IsUpsert = true, ReturnDocument = @return };
            return await _collection.FindOneAndUpdateAsync(filter, update, op, token);
        }

        public virtual async Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken token = default)
        {
            var op = new FindOneAndUpdateOptions<T, T>() { IsUpsert = true, ReturnDocument = @return };
            return await _collection.FindOneAndUpdateAsync(filter, update, op, token);
        }

        /// <summary>
        /// Removes the first match and returns it, or returns null when nothing matches; null
        /// options mean driver defaults.
        /// </summary>
        public virtual async Task<T> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken token = default)
            => await _collection.FindOneAndDeleteAsync(filter, null, token);

        public virtual async Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken token = default)
            => await _collection.FindOneAndDeleteAsync(filter, null, token);

        /// <summary>
        /// Applies the same update to every matching document.
        /// </summary>
        public virtual async Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
            await _collection.UpdateManyAsync(filter, update, cancellationToken: token);

        public virtual async Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default) =>
            await _collection.UpdateManyAsync(filter, update, cancellationToken: token);


        /// <summary>
        /// Even with upsert, a miss inserts at most one document, not one per intended target.
        /// </summary>
        public virtual async Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken token = default)
        {
            var option = new UpdateOptions { IsUpsert = true };
            await _collection.UpdateManyAsync(filter, update, option, token);
        }

        public virtual async Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken token = default)
        {
            var option = new UpdateOptions { IsUpsert = true };
            await _collection.UpdateManyAsync(filter, update, option, token);
        }


        /// <summary>
        /// The entity is sent as given; duplicate key errors from the server surface as exceptions.
        /// </summary>
        public virtual async Task InsertOne(T entity, CancellationToken token = default) =>
            await _collection.InsertOneAsync(entity, cancellationToken: token);

        /// <summary>
        /// Null options mean the driver's default ordered insert, where the first failing document
        /// stops the rest.
        /// </summary>
        public virtual async Task InsertMany(List<T> entities, CancellationToken token = default) =>
            await _collection.InsertManyAsync(entities, null, token);

        /// <summary>
        /// Matches on Id and replaces the whole stored document; without upsert nothing is written
        /// when no document has that Id.
        /// </summary>
        public virtual async Task ReplaceOne(T entity, CancellationToken token = default)
        {
            var filter = Builders<T>.Filter.Eq(x => x.Id, entity.Id);
            await _collection.ReplaceOneAsync(filter, entity, cancellationToken: token);
        }

        /// <summary>
        /// Matches on Code instead of Id, so only the first document with that code is replaced.
        /// </summary>
        public virtual async Task ReplaceOne(string code, T entity, CancellationToken token = default)
        {
            var filter = Builders<T>.Filter.Eq(x => x.Code, code);
            await _collection.ReplaceOneAsync(filter, entity, cancellationToken: token);
        }

        public virtual async Task BulkWrite(List<WriteModel<T>> requests, CancellationToken token = default) =>
            await _collection.BulkWriteAsync(requests, cancellationToken: token);

        /// <summary>
        /// For each element, mapper builds the update and filter builds the match, and each pair
        /// becomes an upserting UpdateOneModel.
        /// </summary>
        public virtual async Task BulkUpsert<TModel>(List<TModel> requests,
            Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default)
        {
            // Chunk throws for a size below 1; for 250 requests and size 100 it yields chunks of
            // 100, 100 and 50, giving three bulk writes, and an empty list yields no writes.
            var chunks = requests.Chunk(size);
            foreach (var chunk in chunks)
            {
                // The anonymous pair keeps each element beside its mapped update so the filter is
                // built from the same element; mapper runs before filter for each element.
                var writeRequests = chunk
                    .Select(element => new
                    {
                        element,
                        update = mapper(element)
                    })
                    .Select(c => new UpdateOneModel<T>(filter(c.element), c.update) { IsUpsert = true })
                    .Cast<WriteModel<T>>()
                    .ToList();

                // Chunks are written one after another, so if a later chunk fails, earlier chunks
                // stay committed.
                await _collection.BulkWriteAsync(writeRequests, cancellationToken: token);
            }
        }

        /// <summary>
        /// Same chunking as BulkUpsert, but each element updates at most one existing document and
        /// never inserts.
        /// </summary>
        public virtual async Task BulkUpdateOne<TModel>(List<TModel> requests,
            Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default)
        {
            var chunks = requests.Chunk(size);
            foreach (var chunk in chunks)
            {
                var writeRequests = new List<WriteModel<T>>();

                foreach (var element in chunk)
                {
                    var update = mapper(element);
                    // IsUpsert false means an element whose filter matches nothing is skipped
                    // rather than inserted.
                    var model = new UpdateOneModel<T>(filter(element), update)
                    {
                        IsUpsert = false
                    };
                    writeRequests.Add(model);
                }

                await _collection.BulkWriteAsync(writeRequests, cancellationToken: token);
            }
        }

        /// <summary>
        /// Each element's filter may hit several documents, all of which receive that element's
        /// update.
        /// </summary>
        public virtual async Task BulkUpdateMany<TModel>(List<TModel> requests,
            Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken token = default)
        {
            var chunks = requests.Chunk(size);
            foreach (var chunk in chunks)
            {
                var writeRequests = new List<WriteModel<T>>();

                foreach (var element in chunk)
                {
                    var update = mapper(element);
                    // UpdateManyModel applies the update to every match of this element's filter,
                    // still without inserting on a miss.
                    var model = new UpdateManyModel<T>(filter(element), update)
                    {
                        IsUpsert = false
                    };
                    writeRequests.Add(model);
                }

                await _collection.BulkWriteAsync(writeRequests, cancellationToken: token);
            }
        }

        public virtual async Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken token = default) =>
            await _collection.DeleteOneAsync(filter, token);

        public virtual async Task DeleteOne(FilterDefinition<T> filter, CancellationToken token = default) =>
            await _collection.DeleteOneAsync(filter, token);

        public virtual async Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken token = default) =>
            await _collection.DeleteManyAsync(filter, token);

        public virtual async Task DeleteMany(FilterDefinition<T> filter, CancellationToken token = default) =>
            await _collection.DeleteManyAsync(filter, token);

        /// <summary>
        /// When sparse is true, the index is sparse and leaves out documents that lack the indexed
        /// fields.
        /// </summary>
        public async Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool sparse = false, CancellationToken token = default)
        {
            // The name makes the index addressable later; keys and sparseness come from the
            // caller.
            var option = new CreateIndexOptions { Name = name, Sparse = sparse };
            var model = new CreateIndexModel<T>(definition, option);
            await _collection.Indexes.CreateOneAsync(model, cancellationToken: token);
        }

        /// <summary>
        /// Every index built by this overload is non-sparse.
        /// </summary>
        public async Task CreateIndexes(List<(string, IndexKeysDefinition<T>)> definitions, CancellationToken token = default)
        {
            var models = new List<CreateIndexModel<T>>();

            foreach (var (name, definition) in definitions)
            {
                var option = new CreateIndexOptions { Name = name, Sparse = false };
                var model = new CreateIndexModel<T>(definition, option);
                models.Add(model);
            }

            // All models are sent in a single create-indexes call rather than one call per index.
            await _collection.Indexes.CreateManyAsync(models, token);
        }

        /// <summary>
        /// Like the two-field overload, but each tuple carries its own sparse flag.
        /// </summary>
        public async Task CreateIndexes(List<(string, IndexKeysDefinition<T>, bool)> definitions, CancellationToken token = default)
        {
            var models = new List<CreateIndexModel<T>>();

            foreach (var (name, definition, sparse) in definitions)
            {
                var option = new CreateIndexOptions { Name = name, Sparse = sparse };
                var model = new CreateIndexModel<T>(definition, option);
                models.Add(model);
            }

            await _collection.Indexes.CreateManyAsync(models, token);
        }

        // Helpers
        private IFindFluent<T, T> CreateFluent(Expression<Func<T, bool>> filter, SortDefinition<T>? sort)
        {
            // Every find allows disk use so large sorts can spill to temporary files on the
            // server.
            var result = _collection
                .Find(filter, new FindOptions { AllowDiskUse = true });

            // Without a sort the server returns documents in natural order, so paging and position
            // results have no guaranteed order.
            if (sort is not null)
            {
                result.Sort(sort);
            }

            return result;
        }

        private IFindFluent<T, T> CreateFluent(FilterDefinition<T> filter, SortDefinition<T>? sort)
        {
            var result = _collection
                .Find(filter, new FindOptions { AllowDiskUse = true });

            if (sort is not null)
            {
                result.Sort(sort);
            }

            return result;
        }


        /// <summary>
        /// Resolves from the stored provider and turns a missing registration into an
        /// UncaughtableException whose message is the entity type T.
        /// </summary>
        protected TService GetService<TService>()
        {
            var instance = _provider.GetService<TService>();
            if (instance is null)
            {
                throw new UncaughtableException($"{typeof(T)}");
            }
            return instance;
        }

        /// <summary>
        /// The collection name comes from the entity type's name passed through ToRegular.
        /// </summary>
        protected IMongoCollection<T> GetMongoCollection()
            => GetMongoCollection(typeof(T).Name.ToRegular());

        protected IMongoCollection<T> GetMongoCollection(string name)
        {
            // The name is trimmed first, so surrounding spaces in a configured name do not reach
            // the driver.
            name = name.Trim().Or(typeof(T).Name.ToRegular());
            var database = GetService<IMongoDatabase>();
            // Writes the resolved collection name to standard output each time a collection is
            // looked up.
            Console.WriteLine("MONGOCOLLECTION : " + name);
            return database.GetCollection<T>(name);
        }
            
    }
}
