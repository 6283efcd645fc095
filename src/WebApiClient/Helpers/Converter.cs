/*
 * Maps menu products, order items and order modifiers into ApiProduct objects for API requests.
 * All three methods copy the id as Code, copy the name, and set Catalog only when the product has
 * a category. The two order mappers also work out a per-unit price and quantity; the menu mapper
 * leaves Quantity null, so it is omitted from the JSON.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using IikoProduct = Resto.Front.Api.Data.Assortment.IProduct;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Helpers
{
    class Converter
    {
        /// <summary>
        /// Uses the menu's list price and leaves Modifiers null.
        /// </summary>
        public static ApiProduct IikoProductToApiProduct(IikoProduct product)
        {
            Rpc.DTOs.Catalog catalog = null;
            if (product.Category != null)
            {
                catalog = new Rpc.DTOs.Catalog(product.Category.Name, product.Category.Id.ToString());
            }
            return new ApiProduct
            {
                Code = product.Id.ToString(),
                Name = product.Name,
                Price = product.Price,
                Catalog = catalog,
            };
        }

        public static ApiProduct ProcessedProductToApiProduct(IOrderProductItem product)
        {
            Rpc.DTOs.Catalog catalog = null;
            if (product.Product.Category != null)
            {
                catalog = new Rpc.DTOs.Catalog(product.Product.Category.Name, product.Product.Category.Id.ToString());
            }
            var apiProduct = new ApiProduct
            {
                Code = product.Product.Id.ToString(),
                Name = product.Product.Name,
                Price = product.Amount == 0 ? product.ResultSum : product.ResultSum / product.Amount,
                Quantity = product.Amount,
                Catalog = catalog,
            };

            // An item with no assigned modifiers still gets an empty list rather than null.
            var modifiersList = new List<Rpc.DTOs.Modifier>();

            foreach (var modifier in product.AssignedModifiers)
            {
                modifiersList.Add(new Rpc.DTOs.Modifier(modifier));
            }

            apiProduct.Modifiers = modifiersList;

            return apiProduct;
        }

        /// <summary>
        /// Treats a modifier as a standalone product using the same price rule as order items, with
        /// Modifiers left null.
        /// </summary>
        public static ApiProduct ModifierToApiProduct(IOrderModifierItem product)
        {
            Rpc.DTOs.Catalog catalog = null;
            if (product.Product.Category != null)
            {
                catalog = new Rpc.DTOs.Catalog(product.Product.Category.Name, product.Product.Category.Id.ToString());
            }
            return new ApiProduct
            {
                Code = product.Product.Id.ToString(),
                Name = product.Product.Name,
                Price = product.Amount == 0 ? product.ResultSum : product.ResultSum / product.Amount,
                Quantity = product.Amount,
                Catalog = catalog,
            };
        }
    }
}
