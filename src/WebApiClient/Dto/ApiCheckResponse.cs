/*
 * Result of a server purchase check, defaulting to a failed state (Result 1 with the default error
 * message) until filled from a PurchaseObj. Each error product from the source is copied into an
 * ApiErrorProduct.
 */
using System.Collections.Generic;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class ApiCheckResponse
    {
        public List<ApiErrorProduct> ErrorProducts { get; set; }

        public int Result { get; set; } = 1;

        public string ErrorMessage { get; set; } = "Ошибка запроса к серверу(обратитесь в службу поддержки)";

        public int EmployeePrice { get; set; }

        public ApiCheckResponse() { }

        public ApiCheckResponse(PurchaseObj checkPurchase)
        {
            // A null purchase keeps the failure defaults and leaves ErrorProducts null.
            if (checkPurchase == null)
            {
                this.Result = 1;
                this.ErrorMessage = "Ошибка запроса к серверу(обратитесь в службу поддержки)";
                return;
            }

            this.Result = checkPurchase.Result;
            this.ErrorMessage = checkPurchase.ErrorMessage;
            this.EmployeePrice = checkPurchase.EmployeePrice;
            // With a non-null purchase ErrorProducts is always a list, empty when the source has
            // none, so only instances made by the parameterless constructor or from null carry a
            // null list.
            this.ErrorProducts = new List<ApiErrorProduct>();
            if (checkPurchase.ErrorProducts != null)
            {
                foreach (var errorProduct in checkPurchase.ErrorProducts)
                {
                    this.ErrorProducts.Add(new ApiErrorProduct(errorProduct));
                }
            }
        }
    }

    public class ApiErrorProduct
    {
        public string Code { get; set; }
        public string Message { get; set; }

        public ApiErrorProduct() { }

        public ApiErrorProduct(ErrorProductObj errorProduct)
        {
            // The source Id is stored as Code.
            this.Code = errorProduct.Id;
            this.Message = errorProduct.Message;
        }
    }
}
