/*
 * Code and message returned in the response body when request model validation fails.
 */
namespace Melnoren
{
    static class BehaviorConstants
    {
        internal const string DEFAULT_VALIDATION_CODE = "V000";
        internal const string DEFAULT_VALIDATION_MESSAGE = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại";
    }
}
