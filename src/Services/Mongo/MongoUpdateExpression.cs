using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Claims;
using Melnoren.Entities;
using Melnoren.Services.Abstractions;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Services.Mongo
{
    /// <summary>
    /// Mongo implementation of IUpdateExpression.
    /// 
    /// UPDATES "LastModified", "LastModifiedBy", "CreatedDate" and "CreatedBy" AUTOMATICALLY.
    /// </summary>
    /// <typeparam name="T">BaseEntity type.</typeparam>
    internal class MongoUpdateExpression<T> : IUpdateExpression<T>
        where T : BaseEntity
    {
        private UpdateDefinition<T> _definition;
        private readonly IHttpContextAccessor _accessor;

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="provider">Used to resolve the HTTP context accessor.</param>
        public MongoUpdateExpression(IServiceProvider provider)
        {
            _accessor = provider.GetRequiredService<IHttpContextAccessor>();

            // Created fields use SetOnInsert, so they are written only when an upsert inserts, and
            // existing records keep their originals. The user is read here, once, so a record
            // touched outside a request is stamped with an empty string. DateTime.Now is read
            // separately per field, in local time.
            _definition = Builders<T>.Update.SetOnInsert(x => x.CreatedDate, DateTime.Now);
            _definition = _definition.SetOnInsert(x => x.CreatedBy, GetUser());
            _definition = _definition.Set(x => x.LastModified, DateTime.Now);
            _definition = _definition.Set(x => x.LastModifiedBy, GetUser());
        }

        /// <summary>
        /// Returns the update definition.
        /// </summary>
        /// <returns>The accumulated update definition.</returns>
        public UpdateDefinition<T> GetUpdateDefinition()
        {
            // Each builder call replaces the field with a new combined definition, so a value
            // returned here excludes operations added later.
            return _definition;
        }

        /// <summary>
        /// Automatically creates and sets the Id value of the entity on insert.
        /// </summary>
        /// <returns>This MongoUpdateExpression instance.</returns>
        public MongoUpdateExpression<T> AutoID()
        {
            // The id is generated now but stored only if the update inserts. Calling this twice
            // targets the same field twice, which the server rejects.
            _definition = _definition.SetOnInsert(x => x.Id, ObjectId.GenerateNewId().ToString());

            return this;
        }

        /// <summary>
        /// Sets the value of the given field.
        /// </summary>
        /// <param name="field">To be updated.</param>
        /// <param name="value">To set the field to.</param>
        /// <returns>This MongoUpdateExpression instance.</returns>
        public IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value)
        {
            _definition = _definition.Set(field, value);

            return this;
        }

        /// <summary>
        /// Sets the value of the given field ONLY when creating a new entity.
        /// </summary>
        /// <param name="field">To be set on insert.</param>
        /// <param name="value">To set the field to.</param>
        /// <returns>This MongoUpdateExpression instance.</returns>
        public IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value)
        {
            _definition = _definition.SetOnInsert(field, value);

            return this;
        }

        /// <summary>
        /// Increments the given field by the specified value.
        /// </summary>
        /// <param name="field">To be incremented.</param>
        /// <param name="value">To increment the field by.</param>
        /// <returns>This MongoUpdateExpression instance.</returns>
        public IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value)
        {
            // A missing field is created with value as its start.
            _definition = _definition.Inc(field, value);

            return this;
        }

        /// <summary>
        /// Adds the given value to the set field if it is not already present.
        /// </summary>
        /// <param name="field">The set field.</param>
        /// <param name="value">To add to the set.</param>
        /// <returns>This MongoUpdateExpression instance.</returns>
        public IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
        {
            _definition = _definition.AddToSet(field, value);

            return this;
        }

        public IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
        {
            // Pull removes every element equal to value, and does nothing if none match.
            _definition = _definition.Pull(field, value);

            return this;
        }

        /// <summary>
        /// Returns an empty string when there is no request, no user or no "preferred_username"
        /// claim.
        /// </summary>
        protected string GetUser()
        {
            return _accessor?.HttpContext?.User?.FindFirstValue("preferred_username") ?? string.Empty;
        }
    }
}
