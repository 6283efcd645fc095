/*
 * Extends the host's operation service with plugin-tagged messages, PIN-based credentials and
 * product filtering, and pushes the product catalogue to a server. SyncNomenclature first records
 * the host terminal group's price category on Tseh85Plugin. It then takes one of two paths: it
 * refreshes Nomenclature's static lists and sends them over the plugin's web socket, or it builds
 * a list of visible products widened with modifiers and posts it through Tseh85WebApiClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor
{
    internal static class Extensions
    {
        /// <summary>
        /// Source name passed with every notification, error and warning raised by the three
        /// message helpers below, so the host shows them under one plugin label.
        /// </summary>
        private const string UserFriendlyPluginName = "Цех85";

        /// <summary>
        /// GetCredentials authenticates with this fixed PIN, so every caller gets credentials for
        /// the same user.
        /// </summary>
        private static readonly string UserPin = "<USER_PIN>";

        public static void AddNotificationMessage(this IOperationService service, string message)
        {
            service.AddNotificationMessage(message, UserFriendlyPluginName);
        }

        public static void AddErrorMessage(this IOperationService service, string message)
        {
            service.AddErrorMessage(message, UserFriendlyPluginName);
        }

        public static void AddWarningMessage(this IOperationService service, string message)
        {
            service.AddWarningMessage(message, UserFriendlyPluginName);
        }

        public static Api.Data.Security.ICredentials GetCredentials(this IOperationService service)
        {
            return service.AuthenticateByPin(UserPin);
        }

        public static void SyncNomenclature()
        {
            // Stored before a transport is chosen, so both branches run with the current host
            // group's price category.
            Tseh85Plugin.PriceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

            if (Tseh85Plugin.IsWorksViaWebSocket)
            {
                // Refreshes the static product, modifier and remaining-amount lists before
                // sending; it sits outside the try, so its exceptions reach the caller.
                Nomenclature.CollectLists();
                try
                {
                    Tseh85Plugin.WebSocket.UpdateNomenclature();
                }
                catch (Exception e)
                {
                    // Only the message is logged, and a failed send then leads to ConnectionCheck
                    // instead of an exception.
                    PluginContext.Log.Error(e.Message);
                    Tseh85Plugin.WebSocket.ConnectionCheck();
                }
            }
            else
            {
                // The loop runs over a ToList snapshot because modifier products are appended to
                // vproducts inside it, and changing a List while enumerating it throws; appended
                // products are not scanned for modifiers of their own. A modifier is added only
                // when no listed product has its Id, so a modifier shared by two dishes is added
                // once.
                List<IProduct> vproducts = PluginContext.Operations.GetVisibleProducts();
                // add modifiers
                foreach (var product in vproducts.ToList())
                {
                    // add simple modifiers
                    foreach (var mod in PluginContext.Operations.GetSimpleModifiers(product, null))
                    {
                        // don't add if product is modifier of another product has
                        if (!vproducts.Any(prod => prod.Id == mod.Product.Id))
                            vproducts.Add(mod.Product);
                    }

                    // add group modifiers
                    foreach (var mod in PluginContext.Operations.GetGroupModifiers(product, null)
                        .SelectMany(item => item.Items))
                    {
                        if (!vproducts.Any(prod => prod.Id == mod.Product.Id))
                            vproducts.Add(mod.Product);
                    }
                }

                // Only network failures and ApiException become operator error messages; any other
                // exception propagates.
                try
                {
                    Tseh85WebApiClient.AddProducts(vproducts);
                }
                catch (System.Net.WebException)
                {
                    PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером!");
                }
                catch (ApiException ex)
                {
                    PluginContext.Operations.AddErrorMessage(ex.Error);
                }
                
            }
        }

        /// <summary>
        /// Duplicates collapse under the default equality comparer; a null source makes the HashSet
        /// constructor throw ArgumentNullException.
        /// </summary>
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source)
        {
            return new HashSet<T>(source);
        }

        /// <summary>
        /// Get <see cref="List{T}"/> of <see cref="IProduct"/> suitable for <see cref="IOrder"/>. 
        /// </summary>
        /// <param name="order"><see cref="IOrder"/> instance.</param>
        /// <returns><see cref="IProduct"/>'s list.</returns>
        public static List<IProduct> GetSuitableProductsForOrder(this IOperationService operationService, IOrder order)
        {
            if (operationService == null)
                throw new ArgumentNullException("operationService");
            if (order == null)
                throw new ArgumentNullException("order");
            var suitableProducts = new List<IProduct>();

            var activeProducts = operationService.GetActiveProducts().ToList();
            // A product qualifies when any menu section that includes it serves at least one of
            // the order's tables; an order with no tables gets an empty list. Example: a product
            // in sections A and B, with table 2 in B, suits an order at table 2.
            var tables = order.Tables;
            foreach (var product in activeProducts.Where(p => operationService.GetIncludedInMenuSectionsByProduct(p)
                                                            .ToList()
                                                            .Exists(section => section.Tables.ToList().Exists(
                                                                table => tables.Contains(table)
                                                            )
                                                        )))
            {
                // Products that pass the section test are still dropped when the host restricts
                // their sale.
                if (!operationService.IsProductSellingRestricted(product))
                {
                    suitableProducts.Add(product);
                }
            }
            return suitableProducts;
        }

        public static List<IProduct> GetVisibleProducts(this IOperationService operationService)
        {
            // Modifier-type products are kept whatever their sections; every other product must be
            // in at least one restaurant section of the host terminal group.
            var activeProducts = operationService.GetActiveProducts();
            var host = operationService.GetHostTerminalsGroup();
            var sections = operationService.GetTerminalsGroupRestaurantSections(host);

            // build product list: active + assigned in section where host terminal group
            return activeProducts
                .Where(p =>
                    p.Type == ProductType.MODIFIER ||
                    operationService.GetIncludedInMenuSectionsByProduct(p).Any(s => sections.Contains(s)))
                .ToList();
        }
    }
}
