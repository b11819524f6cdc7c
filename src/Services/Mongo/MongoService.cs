/*
 * Wraps a MongoDB repository for one entity type derived from BaseEntity and exposes it through
 * the generic IBaseService contract. Callers pass abstract sort and update expressions; every
 * method converts them to driver definitions and throws CaughtableException when they are not the
 * Mongo implementations. Insert and create paths fill an empty Code by drawing numbers from a
 * shared CodeGenerate counter collection. They retry until the count check on the new code does
 * not return one. Subclasses can change how codes and indexes are built through the virtual
 * members and can reach the repository directly through GetRepository.
 */
using System.Linq.Expressions;
using Melnoren.Entities;
using Melnoren.Enums;
using Melnoren.Models;
using Melnoren.Services.Abstractions;
using Melnoren.Services.Mongo.Repositories.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace Melnoren.Services.Mongo;

/// <summary>
/// Generic service for one entity type; every read and write for TEntity goes through the
/// repository chosen at construction.
/// </summary>
public class MongoService<TEntity> : BaseService, IBaseService<TEntity>
    where TEntity : BaseEntity
{
    #region define variable

    /// <summary>
    /// Message for the CaughtableException thrown when an update expression is not a
    /// MongoUpdateExpression.
    /// </summary>
    protected const string MSG_UPDATE = "";

    /// <summary>
    /// Message for the CaughtableException thrown when a sort expression is not a
    /// MongoSortExpression.
    /// </summary>
    protected const string MSG_SORT = "";


    private readonly IMongoRepository<TEntity> _repository;
    /// <summary>
    /// Kept for building update expressions and for resolving the CodeGenerate repository in
    /// GenerateCode.
    /// </summary>
    private readonly IServiceProvider _provider;

    #endregion

    #region define constructor

    protected MongoService(IServiceProvider provider) : base(provider)
    {
        _repository = MongoExtensions.GetRepository<TEntity>(provider);
        _provider = provider;
    }

    /// <summary>
    /// Same as the other constructor, but passes name through to MongoExtensions.GetRepository to
    /// choose the repository.
    /// </summary>
    protected MongoService(IServiceProvider provider,string name) : base(provider)
    {
        _repository = MongoExtensions.GetRepository<TEntity>(provider, name);
        _provider = provider;
    }

    #endregion

    #region define function

    protected IMongoRepository<TEntity> GetRepository()
    {
        return _repository;
    }

    #endregion

    #region define interface method

    #region get

    public ISortExpression<TEntity> CreateSortExpression()
    {
        return new MongoSortExpression<TEntity>();
    }

    public IUpdateExpression<TEntity> CreateUpdateExpression()
    {
        return new MongoUpdateExpression<TEntity>(_provider);
    }

    /// <summary>
    /// A null or empty value returns null without querying. Otherwise it matches by Code, or also
    /// by Id (see GetFilterExpression), with no sort and position 1.
    /// </summary>
    public async Task<TEntity> GetByIdOrCode(string value, CancellationToken token= default)
    {
        if (string.IsNullOrEmpty(value)) return default;

        var expression = GetFilterExpression(value);
        
        return await _repository.GetSingleByExpression(expression, null, 1, token);
    }

    public async Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }
        // A null sort was replaced above, so this throws only for a caller-supplied sort from
        // another implementation.
        if (sort is not MongoSortExpression<TEntity> sorting)
        {
            throw new CaughtableException(MSG_SORT);
        }

        return await _repository.GetByExpression(filter, sorting.GetSortDefinition(), token);
    }
    
    public Task<FetchResult<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken token = default)
    {
        // A null text becomes empty, then it is passed through ViToEn(true) and NormalizeString
        // and trimmed. If the result is empty, the caller's filter is used unchanged.
        text = text.Or(string.Empty).ViToEn(true).NormalizeString().Trim();
        if(!string.IsNullOrEmpty(text))
        {
            // The text clause is ANDed onto the caller's filter, so a document must match both
            // filters. It must also have a Code starting with the text or a Text containing it.
            filter = filter.And(x => x.Code.StartsWith(text) || x.Text.Contains(text));
        }

        return GetPagingByExpression(page, quantity, filter, sort, token);
    }

    public async Task<FetchResult<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken token = default)
    {
        if (sort == null)
        {
            sort = CreateSortExpression();
        }
        if (sort is not MongoSortExpression<TEntity> sorting)
        {
            throw new CaughtableException(MSG_SORT);
        }
                
        // Count uses the same filter without paging, so it is the total across all pages. A
        // quantity of zero or less becomes 10; for example, page 2 with quantity 0 is fetched as
        // page 2 of size 10.
        return new FetchResult<TEntity>
        {
            Count = await _repository.Count(filter, token),
            Models = await _repository.GetPagingByExpression(page, quantity > 0 ? quantity : 10, filter, sorting.GetSortDefinition(), token)
        };
    }

    public async Task<TEntity> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, int position = 1, CancellationToken token = default)
    {
        if(sort == null)
        {
            sort = CreateSortExpression();
        }
        if(sort is not MongoSortExpression<TEntity> sorting)
        {
            throw new CaughtableException(MSG_SORT);
        }

        // The position is forwarded to the repository, which picks that match under the sort
        // order.
        return await _repository.GetSingleByExpression(filter, sorting.GetSortDefinition(), position, token);
    }

    public async Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field, CancellationToken token = default)
    {
        return await _repository.Distinct(new ExpressionFieldDefinition<TEntity, TResponse>(field), filter, token);
    }

    public async Task<long> Count(string code, CancellationToken token = default)
    {
        // Counts documents whose Code equals the value, plus those whose Id equals it when
        // GetFilterExpression adds the Id clause.
        return await _repository.Count(GetFilterExpression(code), token);
    }

    public async Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        return await _repository.Count(filter, token);
    }

    #endregion


    #region -- Create commands --

    public async Task InsertOne(TEntity entity, CancellationToken token = default)
    {
        if (entity == null)
        {
            return;
        }

        // The entity is prepared first, so the Code check below sees the prepared entity.
        this.PrepareInsertModel(entity);
        if(string.IsNullOrEmpty(entity.Code))
        {
            string code;
            // Each pass increments the shared counter and builds a new code. If Count reports
            // exactly one existing document with that code, the code is cleared and the loop draws
            // again.
            do
            {
                code = await GenerateCode(entity, 1, token);
                if(await Count(code, token) == 1)
                {
                    code = string.Empty;
                }
            }
            while(string.IsNullOrEmpty(code));
            entity.Code = code;
        }
      
        await _repository.InsertOne(entity, token);
    }

    public async Task InsertMany(List<TEntity> entities, CancellationToken token = default)
    {
        if (entities == null)
        {
            return;
        }

        // Up to three entities get codes at once. Each GenerateCode call increments the counter
        // through its own find-and-modify upsert.
        var options = new ParallelOptions { MaxDegreeOfParallelism = 3 };
        // The lambda ignores the loop's token and uses the method's token for code generation and
        // counting.
        await Parallel.ForEachAsync(entities, options, async (entity, _) =>
        {
            this.PrepareInsertModel(entity);
            if (string.IsNullOrEmpty(entity.Code))
            {
                string code;
                do
                {
                    code = await GenerateCode(entity, 1, token);
                    if (await Count(code, token) == 1)
                    {
                        code = string.Empty;
                    }
                }
                while (string.IsNullOrEmpty(code));
                entity.Code = code;
            }
        });

        // The batch is inserted in one call only after every entity has been prepared and given a
        // code.
        await _repository.InsertMany(entities, token);
    }

    #endregion
    #region -- Update commands --

    public async Task<TEntity> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if(update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }
        // ReturnDocument.Before returns the document as it was before the update; a null update
        // fails the type check and throws.
        return await _repository.FindOneUpdate(filter, updating.GetUpdateDefinition(), ReturnDocument.Before, token);
    }

    public async Task<TEntity> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if (update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }
        return await _repository.FindOneUpdate(filter, updating.GetUpdateDefinition(), ReturnDocument.After, token);
    }

    public async Task<TEntity> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if (update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }
        // With Before, an upsert that inserts a new document returns null under MongoDB's
        // find-and-modify rules.
        return await _repository.FindOneUpsert(filter, updating.GetUpdateDefinition(), ReturnDocument.Before, token);
    }

    /// <summary>
    /// Unlike the Before variant, a null update is replaced by an empty update expression instead
    /// of throwing.
    /// </summary>
    public async Task<TEntity> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if (update == null)
        {
            update = CreateUpdateExpression();
        }
        if (update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }
        return await _repository.FindOneUpsert(filter, updating.GetUpdateDefinition(), ReturnDocument.After, token);
    }

    public async Task ReplaceOne(TEntity value, CancellationToken token = default)
    {
        // The whole stored document is replaced by value after PrepareReplaceModel adjusts it.
        this.PrepareReplaceModel(value);

        await _repository.ReplaceOne(value, token);
    }

    public async Task<TEntity> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        return await _repository.FindOneDelete(filter, token);
    }

    #endregion
    #region -- Bulk commands --
    /// <summary>
    /// The local mapping turns each request's update expression into a driver definition. A null
    /// expression becomes an empty one, and AutoID is applied before the definition is built.
    /// Filter, mapping and size are handed to the repository, which batches the writes.
    /// </summary>
    public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
    {
        UpdateDefinition<TEntity> mapping(TModel value) 
        {
            var expression = mapper(value);
            expression ??= CreateUpdateExpression();
            if (expression is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtableException(MSG_UPDATE);
            }

            return updating.AutoID().GetUpdateDefinition();
        }
        
        await _repository.BulkUpsert(requests, filter, mapping, size, token);
    }

    /// <summary>
    /// Same conversion as BulkUpsert, but without AutoID on the update.
    /// </summary>
    public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
    {
        UpdateDefinition<TEntity> mapping(TModel value)
        {
            var expression = mapper(value);
            expression ??= CreateUpdateExpression();

            if (expression is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtableException(MSG_UPDATE);
            }

            return updating.GetUpdateDefinition();
        }

        await _repository.BulkUpdateOne(requests, filter, mapping, size, token);
    }

    public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken token = default)
    {
        UpdateDefinition<TEntity> mapping(TModel value)
        {
            var expression = mapper(value);
            expression ??= CreateUpdateExpression();

            if (expression is not MongoUpdateExpression<TEntity> updating)
            {
                throw new CaughtableException(MSG_UPDATE);
            }

            return updating.GetUpdateDefinition();
        }

        await _repository.BulkUpdateMany(requests, filter, mapping, size, token);
    }
    #endregion
    #region -- Behavior commands --
    /// <summary>
    /// Removes the first match through the repository's FindOneDelete and discards the returned
    /// document.
    /// </summary>
    public async Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        await _repository.FindOneDelete(filter, token);
    }

    public async Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        await _repository.DeleteMany(filter, token);
    }
    
    public async Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if (update == null)
        {
            update = CreateUpdateExpression();
        }
        if (update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }

        // AutoID is applied to the expression before its definition is built, as in UpdateMany and
        // BulkUpsert.
        await _repository.UpdateOne(filter, updating.AutoID().GetUpdateDefinition(), token);
    }

    public async Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token = default)
    {
        if (update == null)
        {
            update = CreateUpdateExpression();
        }
        if (update is not MongoUpdateExpression<TEntity> updating)
        {
            throw new CaughtableException(MSG_UPDATE);
        }

        await _repository.UpdateMany(filter, updating.AutoID().GetUpdateDefinition(), token);
    }

    #endregion

    /// <summary>
    /// Sets Status to ACTIVE on the document matched by code or Id and returns it as it is after
    /// the change.
    /// </summary>
    public async Task<TEntity> Published(string code, CancellationToken token = default)
    {
        var filter = GetFilterExpression(code);
        var update = CreateUpdateExpression().Set(x => x.Status, "ACTIVE");
    
        return await _repository.FindOneUpdate(filter, (update as MongoUpdateExpression<TEntity>)!.GetUpdateDefinition(), ReturnDocument.After, token);
    }

    /// <summary>
    /// Sets Status to INACTIVE on the matched document and returns the updated document.
    /// </summary>
    public async Task<TEntity> Unpublished(string code, CancellationToken token = default)
    {
        var filter = GetFilterExpression(code);
        var update = CreateUpdateExpression().Set(x => x.Status, "INACTIVE");
    
        return await _repository.FindOneUpdate(filter, (update as MongoUpdateExpression<TEntity>)!.GetUpdateDefinition(), ReturnDocument.After, token);
    }

    #endregion

    /// <summary>
    /// Creates seven non-unique descending indexes over Name, Code and CreatedDate combinations.
    /// Each is named from ToRegular of the entity type name plus a suffix, lowercased. Subclasses
    /// can override this to add or replace indexes.
    /// </summary>
    public virtual async Task CreateIndexes(CancellationToken token = default)
    {
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_name".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_name_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Name).Descending(x => x.CreatedDate), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.CreatedDate), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_name".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_code_name_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name).Descending(x => x.CreatedDate), false, token);
        await _repository.CreateIndex($"{typeof(TEntity).Name.ToRegular()}_created".ToLower(), Builders<TEntity>.IndexKeys.Descending(x => x.CreatedDate), false, token);
    }

    /// <summary>
    /// Calls the repository's DeleteOne directly, unlike DeleteOne above, which goes through
    /// FindOneDelete.
    /// </summary>
    public async Task ForceDeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        await _repository.DeleteOne(filter, token);
    }
    public async Task ForceDeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken token = default)
    {
        await _repository.DeleteMany(filter, token);
    }
    
    #region private functions
    /// <summary>
    /// The default prefix is the local year and month as six digits, so all codes from one month
    /// share a counter.
    /// </summary>
    protected virtual Task<string> PrefixCode(TEntity value)
    {
        return Task.FromResult(DateTime.Now.ToString("yyyyMM"));
    }

    protected virtual Task<string> Coding(string prefix, CodeGenerate model, TEntity value)
    {
        // The code is the prefix, then the count padded to at least five digits, then three random
        // uppercase characters. For example, count 42 gives prefix + "00042" + three characters;
        // counts above 99999 simply print more digits.
        return Task.FromResult($"{prefix}{model.Count:D5}{RandomUtils.RandomString(3, StringGroup.NonSymbols).ToUpper()}");
    }

    protected virtual string Tag()
    {
        return StringHelpers.ToRegular(typeof(TEntity).Name).ToUpper();
    }

    /// <summary>
    /// The counter key is Tag, a hyphen and the prefix, giving one CodeGenerate document per entity
    /// type and month. SetOnInsert creates it on first use and Inc adds increment.
    /// ReturnDocument.After yields the post-increment count, so the first code for a new key gets
    /// count 1 when increment is 1. The returned code is built from the prefix only, not from the
    /// key.
    /// </summary>
    public virtual async Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken token = default)
    {
        var prefix = await PrefixCode(value);
        var code = Tag() + "-" + prefix;

        var filter = Builders<CodeGenerate>.Filter.Where(x => x.Code == code);
        var update = Builders<CodeGenerate>.Update.SetOnInsert(x => x.Code, code)
                                                    .SetOnInsert(x => x.CreatedDate, DateTime.Now)
                                                    .Set(x => x.LastModified, DateTime.Now)
                                                    .Inc(x => x.Count, (long)increment)
                                                    ;
       
        var response = await _provider.GetRepository<CodeGenerate>().FindOneUpsert(filter, update, ReturnDocument.After, token);

        return await Coding(prefix, response, value);
    }

    #endregion

    public virtual Expression<Func<TEntity, bool>> GetFilterExpression(string value)
    {
        Expression<Func<TEntity, bool>> filter = x => x.Code.Equals(value);
        // The Id clause is ORed in only when IsObjectIdEmpty reports false for the value;
        // otherwise only Code is compared.
        if (!value.IsObjectIdEmpty())
        {
            filter = filter.Or(x => x.Id == value);
        }
               
        return filter;
    }

    /// <summary>
    /// Upserts with the given filter and update, then gives the result a generated code when Code
    /// is empty or equals ObjectId.Empty's string form. The code uses the same retry loop as
    /// InsertOne. ReplaceOne then writes the code and the prepared model back to the database.
    /// </summary>
    public async Task<TEntity> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token)
    {
        var entity = await FindOneAfterUpsert(filter, update, token);
        
        if (string.IsNullOrEmpty(entity.Code) || ObjectId.Empty.ToString().Equals(entity.Code))
        {
            string code;
            do
            {
                code = await GenerateCode(entity, 1, token);
                if (await Count(code, token) == 1)
                {
                    code = string.Empty;
                }
            } while (string.IsNullOrEmpty(code));
            entity.Code = code;
        }

        await ReplaceOne(entity, token);
        
        return entity;
    }

    /// <summary>
    /// Applies the update and returns the updated document, or null when nothing matched. A match
    /// is then written back in full through ReplaceOne so PrepareReplaceModel runs on it.
    /// </summary>
    public async Task<TEntity> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken token)
    {
        var entity = await FindOneAfterUpdate(filter, update, token);
        if (entity == null)
        {
            return null;
        }

        await ReplaceOne(entity, token);

        return entity;
    }
}
