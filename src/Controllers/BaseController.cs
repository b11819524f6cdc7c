/*
 * Generic base for CRUD-style API controllers over entities of type T, where every endpoint is a
 * POST. It resolves an IBaseService<T> once and looks up optional FluentValidation validators per
 * call from the service provider. Each write endpoint follows the same path: an optional
 * CanUpdateAsync guard, validation that returns 400 through ToBadRequest, a filter or update
 * expression built from the request, a service call, a 404 when the service returns null, and then
 * the Post* hooks. Subclasses change behaviour by overriding the virtual endpoints and the
 * protected hooks for sorting, building updates and post-processing.
 */
using Melnoren.Entities;
using Melnoren.Models;
using Melnoren.Requests;
using Melnoren.Services.Abstractions;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using Swashbuckle.AspNetCore.Annotations;
using System.Linq.Expressions;

namespace Melnoren.Controllers
{
    /// <summary>
    /// T must derive from BaseEntity, which supplies the Id, Code, Name, Status and CreatedDate
    /// members used below; TFilter is the search body and TAction the create/update body.
    /// </summary>
    public abstract class BaseController<T, TFilter, TAction> : MelnorenController where T : BaseEntity where TFilter : EmptyFilterRequest<T> where TAction : EmptyActionRequest<T>
    {
        /// <summary>
        /// Kept so validators can be looked up per call; GetService yields null when none is
        /// registered, which makes validation optional per request type.
        /// </summary>
        private readonly IServiceProvider _provider;
        /// <summary>
        /// Resolved with GetRequiredService, so a missing IBaseService&lt;T&gt; registration fails
        /// when the controller is constructed rather than on a later call.
        /// </summary>
        private readonly IBaseService<T> _service;
        protected BaseController(IServiceProvider provider)
        {
            _provider = provider;
            _service = provider.GetRequiredService<IBaseService<T>>();
        }

		[HttpPost]
		[SwaggerResponse(200)]
		[SwaggerResponse(400, Type = typeof(MessageResponse))]
		[SwaggerResponse(500)]
		[SwaggerOperation(Summary = "Danh sách tất cả bản ghi")]
		public virtual async Task<ActionResult<IEnumerable<T>>> GetSelectizeAsync(CancellationToken token)
		{
			// Returns every record whose Status is ACTIVE, ordered by Name ascending and without
			// paging; ACTIVE is the value PrepareActionDefinition sets on insert.
			ISortExpression<T> sort = _service.CreateSortExpression()
				.Ascending(x => x.Name);
			Expression<Func<T, bool>> filter = x => x.Status == "ACTIVE";
			var result = await _service.GetByExpression(filter, sort, token);
			return Ok(result);
		}

        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Tìm kiếm bản ghi theo phân trang")]
        public virtual async Task<ActionResult<FetchResult<T>>> GetByPageAndQuantityAsync(
            int page,
            int quantity,
            [FromBody] TFilter filter,
            CancellationToken token)
        {
            // Validation runs before the filter becomes an expression, so an invalid body never
            // reaches ToExpression or the service.
            var validator = _provider.GetService<IValidator<TFilter>>();

            if (validator is not null)
            {
                ValidationResult result = await validator.ValidateAsync(filter, token);

                if (result.IsValid is false)
                {
                    return ToBadRequest(result);
                }
            }

            // The filter builds its own predicate and may resolve further services from the
            // provider, while the free text is passed separately, with a null Text sent as an
            // empty string.
            Expression<Func<T, bool>> definition = await filter.ToExpression(_provider);
            ISortExpression<T> sort = GetSort(Request.Query);
            FetchResult<T> records = await _service.SearchPagingByExpression(page, quantity, filter.Text ?? string.Empty, definition, sort, token);
            return Ok(records);
        }

        [HttpPost("{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Tìm kiếm bản ghi theo mã")]
        public virtual async Task<ActionResult<T>> GetByCodeAsync(string idOrCode, CancellationToken token)
        {
            // How idOrCode is matched is left to the service; a null result is answered with 404
            // and a message naming the requested value.
            T result = await _service.GetByIdOrCode(idOrCode, token);

            if (result is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            return Ok(result);
        }

        [HttpPost("create")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Thêm mới bản ghi")]
        public virtual async Task<ActionResult<T>> CreateAsync([FromBody] TAction request, CancellationToken token)
        {
            var validator = _provider.GetService<IValidator<TAction>>();

            if (validator is not null)
            {
                // Only the rules in the create rule set run here, and the update endpoint uses the
                // update rule set, so one validator type can serve both endpoints.
                ValidationResult result = await validator.ValidateAsync(request, options =>
                {
                    options.IncludeRuleSets("create");
                }, token);

                if (result.IsValid is false)
                {
                    return ToBadRequest(result);
                }
            }

            // Compares Id with a freshly generated ObjectId string, which no stored record is
            // expected to carry, so the service's create call starts from a filter that matches
            // nothing.
            Expression<Func<T, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();
            IUpdateExpression<T> action = await PrepareActionDefinition(request, await GetAction(request));

            T entity = await _service.CreateAsync(filter, action, token);
            // Hooks run only after the service has returned the entity: PostCreateAsync with the
            // entity, then PostExecuteAsync with the command name, the entity's Code and the
            // original request.
            await PostCreateAsync(entity, token);
            await PostExecuteAsync("create", entity.Code, request);
            return Ok(entity);
        }

        [HttpPost("update/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Cập nhật bản ghi")]
        public virtual async Task<IActionResult> UpdateAsync(
            [FromRoute] string idOrCode,
            [FromBody] TAction request,
            CancellationToken token)
        {
            // The guard runs before validation, so a record refused by CanUpdateAsync gets this
            // 400 even when the body is also invalid.
            var canUpdate = await CanUpdateAsync(idOrCode, token);

            if (canUpdate is false)
            {
                return BadRequest(new MessageResponse()
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            var validator = _provider.GetService<IValidator<TAction>>();

            if (validator is not null)
            {
                ValidationResult result = await validator.ValidateAsync(request, options =>
                {
                    options.IncludeRuleSets("update");
                }, token);

                if (result.IsValid is false)
                {
                    return ToBadRequest(result);
                }
            }

            // Unlike create, the filter targets the existing record resolved from idOrCode; a null
            // from UpdateAsync is reported as 404, and success returns 200 with no body.
            var filter = _service.GetFilterExpression(idOrCode);
            IUpdateExpression<T> action = await PrepareActionDefinition(request, await GetAction(request));
            T entity = await _service.UpdateAsync(filter, action, token);

            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("update", entity.Code, request);
            return Ok();
        }
        [HttpPost("delete/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Xóa bản ghi")]
        public virtual async Task<ActionResult<T>> DeleteAsync(
            [FromRoute] string idOrCode,
            CancellationToken token)
        {
            // Deletion is gated by the same CanUpdateAsync hook and uses the same refusal message
            // as update.
            var canUpdate = await CanUpdateAsync(idOrCode, token);

            if (canUpdate is false)
            {
                return BadRequest(new MessageResponse()
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            var filter = _service.GetFilterExpression(idOrCode);
            // FindOneDelete returns the removed entity, which is then handed to PostDeleteAsync
            // and PostExecuteAsync; no request value goes to PostExecuteAsync here.
            T entity = await _service.FindOneDelete(filter, token);

            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostDeleteAsync(entity, token);
            await PostExecuteAsync("delete", entity.Code);
            return Ok(new MessageResponse
            {
                Message = "Xóa bản ghi thành công"
            });
        }

        [HttpPost("published/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Xuất bản bản ghi")]
        public virtual async Task<ActionResult<T>> PublishedAsync(string idOrCode, CancellationToken token)
        {
            var canUpdate = await CanUpdateAsync(idOrCode, token);

            if (canUpdate is false)
            {
                return BadRequest(new MessageResponse()
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            // Publishing is left to the service; on success PostUpdateAsync runs rather than a
            // separate publish hook, followed by PostExecuteAsync with the published command.
            T entity = await _service.Published(idOrCode, token);

            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("published", entity.Code);
            return Ok(entity);
        }

        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation(Summary = "Hủy xuất bản bản ghi")]
        public virtual async Task<ActionResult<T>> UnpublishedAsync(string idOrCode, CancellationToken token)
        {
            var canUpdate = await CanUpdateAsync(idOrCode, token);

            if (canUpdate is false)
            {
                return BadRequest(new MessageResponse()
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });
            }

            T entity = await _service.Unpublished(idOrCode, token);

            if (entity is null)
            {
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });
            }

            await PostUpdateAsync(entity, token);
            await PostExecuteAsync("unpublished", entity.Code);
            return Ok(entity);
        }

        /// <summary>
        /// The hooks do nothing by default and CanUpdateAsync allows every idOrCode; subclasses
        /// override them to add side effects or to refuse changes.
        /// </summary>
        protected virtual Task PostCreateAsync(T entity, CancellationToken token) 
            => Task.CompletedTask;

        protected virtual Task PostUpdateAsync(T entity, CancellationToken token) 
            => Task.CompletedTask;

        protected virtual Task PostDeleteAsync(T entity, CancellationToken token) 
            => Task.CompletedTask;

        /// <summary>
        /// Called after each successful create, update, delete, publish and unpublish with that
        /// command string; value is the request body only for create and update.
        /// </summary>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = null) 
            => Task.CompletedTask;

        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token)
            => Task.FromResult(true);


        /// <summary>
        /// Adds a SetOnInsert of Status to ACTIVE on top of the expression from GetAction; the
        /// awaited completed task only keeps the method async.
        /// </summary>
        protected virtual async Task<IUpdateExpression<T>> PrepareActionDefinition(
            TAction model, 
            IUpdateExpression<T> definition)
        {
            await Task.CompletedTask;
            return definition
                .SetOnInsert(x => x.Status, "ACTIVE");
        }

        protected virtual Task<IUpdateExpression<T>> GetAction(TAction value)
            => Task.FromResult(value.ToExpression(_service));

        /// <summary>
        /// The base sort ignores the query string and orders by Code ascending, with ties broken by
        /// CreatedDate descending.
        /// </summary>
        protected virtual ISortExpression<T> GetSort(IQueryCollection queries)
		{
			return _service.CreateSortExpression().Ascending(x => x.Code).Descending(x => x.CreatedDate);
		}

		/// <summary>
		/// Builds the 400 body from the fixed code 400.00, a shared default message, and all error
		/// messages joined by comma and space, so errors "Name is required" and "Code is too long"
		/// give Details "Name is required, Code is too long".
		/// </summary>
		protected BadRequestObjectResult ToBadRequest(ValidationResult result)
        {
            var details = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            var message = new
            {
                Code = "400.00",
                Message = BehaviorConstants.DEFAULT_VALIDATION_MESSAGE,
                Details = details
            };
            return new BadRequestObjectResult(message);
        }
    }
}
