/*
 * Keeps process-wide snapshots of the catalogue: product and modifier DTO lists and the host's
 * remaining amounts. CollectLists replaces all three on each call, so they stay null until it
 * first runs, and readers see whichever snapshot was built last. RemainingsComparer lets pairs of
 * remaining amounts be matched by product alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;

namespace Resto.Front.Plugins.Brilenor
{
    public static class Nomenclature
    {
        public static List<Product> ProductsList;
        public static List<Modifier> ModifiersList;

        public static Dictionary<IProduct, decimal> ProductsRemainingAmounts;

        public static void CollectLists()
        {
            ProductsList = new List<Product>();
            ProductsRemainingAmounts = PluginContext.Operations.GetProductsRemainingAmounts();

            // collect modifiers list
            ModifiersList = new List<Modifier>();
            // ModifiersList takes every active product of modifier type, whether or not it appears
            // on a visible menu.
            foreach (
                var product in
                    PluginContext.Operations.GetActiveProducts()
                        .Where(p => p.IsActive && p.Type == ProductType.MODIFIER)
                        .ToList())
            {
                ModifiersList.Add(new Modifier(product));
            }

            // Same widening as in Extensions.SyncNomenclature: the visible products plus their
            // simple and group modifiers, each product Id once.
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

            // GetVisibleProducts keeps all modifier-type products, so modifiers can appear here as
            // well as in ModifiersList.
            foreach ( var product in vproducts)
            {
                ProductsList.Add(new Product(product));
            }

            PluginContext.Log.Info($"Products list count = {ProductsList.Count}");
        }


        /// <summary>
        /// Matches remaining-amount entries by product only and ignores amounts, so the pairs (P,
        /// 3) and (P, 5) count as equal.
        /// </summary>
        public static readonly IEqualityComparer<KeyValuePair<IProduct, decimal>> RemainingsComparer =
            new ProductsComparer();

        #region Nested type: ProductsComparer

        private sealed class ProductsComparer : IEqualityComparer<KeyValuePair<IProduct, decimal>>
        {
            public bool Equals(KeyValuePair<IProduct, decimal> x, KeyValuePair<IProduct, decimal> y)
            {
                // Resolves to the static object.Equals, so two null keys compare equal and a null
                // on only one side gives false.
                return Equals(x.Key, y.Key);
            }

            public int GetHashCode(KeyValuePair<IProduct, decimal> obj)
            {
                // Hashes only the key, consistent with Equals; a null key throws
                // NullReferenceException here.
                return obj.Key.GetHashCode();
            }
        }

        #endregion
    }
}
