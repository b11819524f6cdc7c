using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Annotations;
using Melnoren;
using Melnoren.Entities;
using Melnoren.Models;
using Melnoren.Requests;
using Melnoren.Services.Abstractions;
using Melnoren.Enums;
using Melnoren.Attributes;

namespace Melnoren.Controllers
{
	/**
		Controller tổng quát
	 */
	public abstract class BaseController<TEntity, TView, TFilter, TAction> : MelnorenController
        where TEntity : BaseEntity
        where TView : TEntity
        where TFilter : EmptyFilterRequest<TEntity>
        where TAction : EmptyActionRequest<TEntity> 
	{
		private readonly IServiceProvider _provider;
        private readonly IBaseService<TEntity, TView> _service;

        /// <summary>
        /// The service is resolved once, when the controller is built, and GetRequiredService
        /// throws if no IBaseService for this entity and view is registered. The provider is kept
        /// so that validators can be looked up per request.
        /// </summary>
        protected BaseController(IServiceProvider provider)
        {
            _provider = provider;
            _service = provider.GetRequiredService<IBaseService<TEntity, TView>>();
        }

        #region 1. Lấy danh sách tất cả bản ghi
        /**
            Lấy danh sách tất cả bản ghi để phục vụ cho việc chọn Dropdownlist / Selectize
         */
        [HttpPost]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Danh sách tất cả bản ghi")]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetSelectizeAsync(CancellationToken token)
        {
            // Định nghĩa biểu thức sắp xếp mặc định là Tên
            var sort = _service.CreateSortExpression().Ascending(x => x.Name);
            
            // Dữ liệu chỉ lấy là trạng thái ACTIVE
            System.Linq.Expressions.Expression<Func<TEntity, bool>> filter = x => x.Status == "ACTIVE";
           
            // Lấy về danh sách các bản ghi theo biểu thức filter, sắp xếp
            var results = await _service.GetByExpression(filter, sort, token);

            // Trả về danh sách bản ghi
            return Ok(results);
        }
        #endregion

        #region 2. Tìm kiếm bản ghi theo phân trang theo đúng biểu thức
        /**
            Lấy danh sách tất cả bản ghi theo biểu thức filter
         */
        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Tìm kiếm bản ghi theo phân trang")]
        public virtual async Task<ActionResult<FetchResult<TView>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] TFilter filter, CancellationToken token)
        {
            // Lấy về validation cho kiểm tra dữ liệu đầu vào trước khi thực sự tìm kiếm
            var validator = _provider.GetService<IValidator<TFilter>>();
            // A validator is optional. If none is registered for TFilter, the filter goes straight
            // to the search without checks.
            if (validator is not null)
            {
                var validation = await validator.ValidateAsync(filter, token);
                if (!validation.IsValid)
                {
                    // Validation failures answer with ToBadRequest's shape (Code, ShortMessage,
                    // Message), not a MessageResponse.
                    return ToBadRequest(validation);
                }
            }

            // Định nghĩa biểu thức sắp xếp
            var sort = GetSort(Request.Query);

            // Định nghĩa biểu thức tìm kiếm
            var expression = await filter.ToExpression(_provider);

            // Thực hiện tìm kiếm trả về biểu thức dữ liệu
            var result = await _service.SearchViewPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, sort, token);
            
            // Trả về kết quả tìm kiếm
            return Ok(result);
        }
        #endregion

        #region 3. Tìm kiếm bản ghi theo mã
        /**
            Tìm kiếm bản ghi theo mã
         */
        [HttpPost("{idOrCode}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Tìm kiếm bản ghi theo mã")]
        public virtual async Task<ActionResult<TView>> GetByCodeAsync(string idOrCode, CancellationToken token)
        {
            // Tìm kiếm xem bản ghi có tồn tại hay không
            var data = await _service.GetViewByIdOrCode(idOrCode, token);
            // A null result from the service means no record matched the id or code, and the
            // endpoint answers 404.
            if (data is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }

            // Trả về kết quả tồn tại
            return Ok(data);
        }
        #endregion

        #region 4. Tạo bản ghi
        /**
            Tạo bản ghi mới và trả về bản ghi vừa tạo
         */
        [HttpPost("create")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Thêm mới bản ghi")]
        public virtual async Task<ActionResult<TEntity>> CreateAsync([FromBody] TAction request, CancellationToken token)
        {
            // Lấy về validation cho kiểm tra dữ liệu đầu vào trước khi thực sự tạo mới
            var validator = _provider.GetService<IValidator<TAction>>();
            // A validator is optional here too. If none is registered, the request is created
            // unchecked.
            if (validator is not null)
            {
                // Only the rules in the "create" rule set run here. FluentValidation skips rules
                // outside any named set unless "default" is also included, so rules meant for both
                // paths must sit in both sets.
                var validation = await validator.ValidateAsync(request, options => options.IncludeRuleSets("create"), token);
                if (!validation.IsValid)
                {
                    return ToBadRequest(validation);
                }
            }

            // Định nghĩa biểu thức tìm kiếm là Id, vì trường hợp tạo bản ghi mới thì không bao giờ có id
            System.Linq.Expressions.Expression<Func<TEntity, bool>> filter = x => x.Id == MongoDB.Bson.ObjectId.GenerateNewId().ToString();

            // Ánh xạ dữ liệu tạo hoặc cập nhật giá trị
            var action = await PrepareActionDefinition(request, await GetAction(request));

            // Thực hiện gọi service
            var entity = await _service.CreateAsync(filter, action, token);

            // Thực hiện một số thứ sau khi cập nhật xong
            await PostCreateAsync(entity, token);

            // Gửi dữ liệu đi (đồng bộ hóa)
            await PostExecuteAsync("create", entity.Code, request);

            // Trả về dữ liệu
            return Ok(entity);
        }
        #endregion

        #region 5. Cập nhật bản ghi
        /**
            Cập nhật bản ghi, danh sách các trường cập nhật tùy thuộc quá trình ánh xạ tạo mới và cập nhật
         */
        [HttpPost("update/{idOrCode}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Cập nhật bản ghi")]
        public virtual async Task<IActionResult> UpdateAsync([FromRoute] string idOrCode, [FromBody] TAction request, CancellationToken token)
        {
            // Nếu không cho phép cập nhật này với các điều kiện riêng thì trả về lỗi
            if (!await CanUpdateAsync(idOrCode, token))
            {
                // The permission check runs before validation, so a refused record gets this
                // message even when the body is also invalid.
                return BadRequest(new MessageResponse() { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }

            // Lấy về validation cho kiểm tra dữ liệu đầu vào trước khi thực sự cập nhật
            var validator = _provider.GetService<IValidator<TAction>>();
            if (validator is not null)
            {
                // Same rule-set rule as create, but with "update". Rules placed only in "create"
                // are not checked on update.
                var validation = await validator.ValidateAsync(request, options => options.IncludeRuleSets("update"), token);
                if (!validation.IsValid)
                {
                    return ToBadRequest(validation);
                }
            }

            // Định nghĩa biểu thức tìm kiếm từ idOrCode
            var filter = _service.GetFilterExpression(idOrCode);
            
            // Ánh xạ dữ liệu tạo hoặc cập nhật giá trị
            var action = await PrepareActionDefinition(request, await GetAction(request));

            // Thực hiện gọi service
            var entity = await _service.UpdateAsync(filter, action, token);
            // When nothing matched, the hooks and PostExecuteAsync never run, so no sync message
            // goes out for a missing record.
            if (entity is null)
            {
                return NotFound(new MessageResponse() { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }

            // Thực hiện một số thứ sau khi cập nhật xong
            await PostUpdateAsync(entity, token);

            // Gửi dữ liệu đi (đồng bộ hóa)
            await PostExecuteAsync("update", entity.Code, request);

            // Trả về dữ liệu
            return Ok();
        }
        #endregion

        #region 6. Xóa bản ghi
        /**
            Xóa bản ghi theo mã
         */
        [HttpPost("delete/{idOrCode}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Xóa bản ghi")]
        public virtual async Task<ActionResult<TEntity>> DeleteAsync([FromRoute] string idOrCode, CancellationToken token)
        {
            // Nếu không cho phép cập nhật này với các điều kiện riêng thì trả về lỗi
            if (!await CanUpdateAsync(idOrCode, token))
            {
                // Delete, publish and unpublish all reuse CanUpdateAsync and its "cannot update"
                // message. One override gates all four changes.
                return BadRequest(new MessageResponse() { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }

            // Định nghĩa biểu thức tìm kiếm từ Id hoặc Code
            var filter = _service.GetFilterExpression(idOrCode);
            
            // Thực hiện gọi service
            var entity = await _service.FindOneDelete(filter, token);
            // The post-delete hook receives the record as returned by the delete, since it no
            // longer exists to be read again.
            if (entity is null)
            {
                return NotFound(new MessageResponse() { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }

            // Thực hiện một số thứ sau khi cập nhật xong
            await PostDeleteAsync(entity, token);

            // Gửi dữ liệu đi (đồng bộ hóa)
            await PostExecuteAsync("delete", entity.Code);

            // Trả về dữ liệu
            return Ok(new MessageResponse() { Message = $"Xóa bản ghi thành công" });
        }
        #endregion

        #region 7. Xuất bản bản ghi
        /**
            Xuất bản bản ghi
         */
        [HttpPost("published/{idOrCode}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> PublishedAsync(string idOrCode, CancellationToken token)
        {
            
            // Nếu không cho phép cập nhật này với các điều kiện riêng thì trả về lỗi
            if (!await CanUpdateAsync(idOrCode, token))
            {
                return BadRequest(new MessageResponse() { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }

            // Thực hiện gọi service
            var entity = await _service.Published(idOrCode, token);
            // A null result means no record matched the id or code.
            if (entity is null)
            {
                return NotFound(new MessageResponse() { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }

            // Thực hiện một số thứ sau khi cập nhật xong
            await PostUpdateAsync(entity, token);

            // Gửi dữ liệu đi (đồng bộ hóa)
            await PostExecuteAsync("published", entity.Code);

            // Trả về dữ liệu
            return Ok(entity);
        }
        #endregion

        #region 8. Hủy xuất bản bản ghi
        /**
            Hủy xuất bản bản ghi
         */
        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerResponse(statusCode: 200)]
        [SwaggerResponse(statusCode: 400, type: typeof(MessageResponse))]
        [SwaggerResponse(statusCode: 500)]
        [SwaggerOperation("Hủy xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> UnpublishedAsync(string idOrCode, CancellationToken token)
        {
            
            // Nếu không cho phép cập nhật này với các điều kiện riêng thì trả về lỗi
            if (!await CanUpdateAsync(idOrCode, token))
            {
                return BadRequest(new MessageResponse() { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }

            // Thực hiện gọi service
            var entity = await _service.Unpublished(idOrCode, token);
            // A null result means no record matched the id or code.
            if (entity is null)
            {
                return NotFound(new MessageResponse() { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }

            // Thực hiện một số thứ sau khi cập nhật xong
            await PostUpdateAsync(entity, token);

            // Gửi dữ liệu đi (đồng bộ hóa)
            await PostExecuteAsync("unpublished", entity.Code);

            // Trả về dữ liệu
            return Ok(entity);
        }
        #endregion

        // Các hàm virtual chuyển dữ liệu qua các service khác
        protected virtual Task PostCreateAsync(TEntity entity, CancellationToken token) => Task.CompletedTask;
        /// <summary>
        /// Runs after update, publish and unpublish alike. Overrides cannot tell those three apart
        /// from this hook.
        /// </summary>
        protected virtual Task PostUpdateAsync(TEntity entity, CancellationToken token) => Task.CompletedTask;
        protected virtual Task PostDeleteAsync(TEntity entity, CancellationToken token) => Task.CompletedTask;
        /// <summary>
        /// The command is one of "create", "update", "delete", "published" or "unpublished". The
        /// value is the request body for create and update, and null for the rest.
        /// </summary>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = default) => Task.CompletedTask;

        // Hàm kiểm tra có thể cập nhật không
        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken token) => Task.FromResult(true);

        // Hàm ánh xạ riêng biệt
        protected virtual async Task<IUpdateExpression<TEntity>> PrepareActionDefinition(TAction model, IUpdateExpression<TEntity> definition)
        {
            // Kept async so overrides can await lookups before adding to the definition.
            await Task.CompletedTask;
            // New records get Status "ACTIVE", which GetSelectizeAsync filters on. An override
            // that does not call base or set it itself leaves new records out of that list.
            return definition.SetOnInsert(x => x.Status, "ACTIVE");
        }

        // Hàm lấy dữ liệu cập nhật
        protected virtual Task<IUpdateExpression<TEntity>> GetAction(TAction value) { 
            // The request builds its own update definition, using the service to create it.
            return Task.FromResult(value.ToExpression(_service));
        }

        // Hàm lấy biểu thức sắp xếp
        protected virtual ISortExpression<TEntity> GetSort(IQueryCollection queries)
        {
            // The default ignores the query string. It sorts by Code, and records with equal codes
            // come newest first.
            return _service.CreateSortExpression()
                .Ascending(x => x.Code)
                .Descending(x => x.CreatedDate);
        }

        #region Hàm chuyển kết quả validation sang dạng trả về lỗi
        /// <summary>
        /// Used only after validation failed, so Errors is expected to be non-empty.
        /// </summary>
        protected BadRequestObjectResult ToBadRequest(ValidationResult result) 
        {
            // All messages are joined into one string. For example, errors "Name required" and
            // "Code too long" give "Name required, Code too long".
            var message = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            return new BadRequestObjectResult(new { Code = "400.00", ShortMessage = BehaviorConstants.DEFAULT_VALIDATION_MESSAGE, Message = message });
        }
        #endregion
    }
}
