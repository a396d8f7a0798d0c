/*
 * Builds a RestResponse for a response code by reading the ResponseCodeAttribute on that code
 * through Utils.GetAttributeValue. Result takes its ResultCode, and ErrorMessage is its format
 * string filled with args, treated as empty when null.
 */
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    public class ResponseFactory
    {
        public static RestResponse<T> GetResult<T>(RenmeraRestResponseCodes code, params object[] args) where T : new()
        {
            return new RestResponse<T>
            {
                Result = Utils.GetAttributeValue<ResponseCodeAttribute>(code).ResultCode,
                ErrorMessage = string.Format(Utils.GetAttributeValue<ResponseCodeAttribute>(code).ErrorMessage, args ?? new object[] { })
            };

        }
    }
}
