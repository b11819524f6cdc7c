/*
 * Generic client for one kind of entity: every operation is sent as a POST through the inherited
 * PostJsonAsync or PostAsync, with the route suffix built from the call's arguments. Filter and
 * action requests are tied to the entity type by the generic constraints and go out as the JSON
 * body, while calls that only need an id or code send no body. All methods are virtual, so a
 * derived client can change one route or result type without touching the others.
 */
using Melnoren.Entities;
using Melnoren.Models;
using Melnoren.Requests;

namespace Melnoren.Https
{
    public abstract class BaseHttpClient<T, TFilter, TAction> : MelnorenHttpClient where T : BaseEntity where TFilter : EmptyFilterRequest<T> where TAction : EmptyActionRequest<T>
    {
        protected BaseHttpClient(string name, IServiceProvider provider) : base(name, provider)
        {
        }

        protected BaseHttpClient(string name, string path, IServiceProvider provider) : base(name, path, provider)
        {
        }

        /// <summary>
        /// Paging travels in the path and the filter in the body, so page 2 with quantity 20 posts
        /// the filter to "/2/20".
        /// </summary>
        public virtual async Task<FetchResult<T>> GetByPageAndQuantityAsync(int page, int quantity, TFilter filter, CancellationToken token = default)
        {
            return await PostJsonAsync<FetchResult<T>>($"/{page}/{quantity}", GetJsonContent(filter), null, token);
        }

        public virtual async Task<T> GetByIdOrCodeAsync(string idOrCode, CancellationToken token = default)
        {
            return await PostJsonAsync<T>($"/{idOrCode}", null, null, token);
        }

        public virtual async Task<IEnumerable<T>> GetSelectizeAsync(CancellationToken token = default)
        {
            return await PostJsonAsync<IEnumerable<T>>($"/", null, null, token);
        }

        public virtual async Task<T> CreateAsync(TAction request, CancellationToken token = default)
        {
            return await PostJsonAsync<T>("/create", GetJsonContent(request), null, token);
        }

        /// <summary>
        /// Unlike the other calls this one uses PostAsync and returns nothing, so the updated
        /// entity is not read back.
        /// </summary>
        public virtual async Task UpdateAsync(string idOrCode, TAction request, CancellationToken token = default)
        {
            await PostAsync($"/update/{idOrCode}", GetJsonContent(request), null, token);
        }

        public virtual async Task<T> DeleteAsync(string idOrCode, CancellationToken token = default)
        {
            return await PostJsonAsync<T>($"/delete/{idOrCode}", null, null, token);
        }

        public virtual async Task<T> PublishedAsync(string idOrCode, CancellationToken token = default)
        {
            return await PostJsonAsync<T>($"/published/{idOrCode}", null, null, token);
        }

        public virtual async Task<T> UnpublishedAsync(string idOrCode, CancellationToken token = default)
        {
            return await PostJsonAsync<T>($"/unpublished/{idOrCode}", null, null, token);
        }
    }
}
