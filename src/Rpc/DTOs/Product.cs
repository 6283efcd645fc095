/*
 * Converts Resto.Front.Api order items and assortment products into JSON product records. Product
 * handles plain, compound and service order lines as well as assortment products. Modifier handles
 * modifiers, and Catalog carries a category name together with its id as text. The unit price is
 * the item's result sum divided by its amount, and the whole sum is used when the amount is zero.
 * Stock quantities for assortment products come from the shared
 * Nomenclature.ProductsRemainingAmounts table. How a modifier is identified depends on the
 * Tseh85Plugin.IsWorksViaWebSocket flag.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class Product : IProductInfo
    {
        /// <summary>
        /// Typed as object, so each constructor stores the source Id value as it is.
        /// </summary>
        [JsonProperty("id")]
        public object Id { get; set; }

        [JsonProperty("quantity")] 
        public decimal? Quantity { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// Null values are dropped from the JSON, so a product without a category has no catalog
        /// key at all.
        /// </summary>
        [JsonProperty("catalog", NullValueHandling = NullValueHandling.Ignore)]
        public Catalog Catalog { get; set; }

        [JsonProperty("modifiers", NullValueHandling = NullValueHandling.Ignore)]
        public List<Modifier> Modifiers { get; set; }

        /// <summary>
        /// No constructor in this class sets this property, so it stays null and is omitted unless
        /// a caller assigns it.
        /// </summary>
        [JsonProperty("Products", NullValueHandling = NullValueHandling.Ignore)]
        public List<Modifier> Products { get; set; }

        /// <summary>
        /// Leaves every property at its default; Catalog, Modifiers and Products stay null and are
        /// omitted from the JSON.
        /// </summary>
        public Product()
        {

        }
        /// <summary>
        /// Maps a plain order line, copying the product's id, number and name and adding one
        /// Modifier for each assigned modifier.
        /// </summary>
        public Product(IOrderProductItem item)
        {
            Id = item.Product.Id;
            Code = item.Product.Number;
            Name = item.Product.Name;
            // Unit price: a ResultSum of 300 with an Amount of 2 gives 150. A zero amount keeps
            // the whole sum and avoids dividing by zero.
            Price = item.Amount != 0 ? item.ResultSum / item.Amount : item.ResultSum;
            Quantity = item.Amount;
            if (item.Product.Category != null)
            {
                Catalog = new Catalog(item.Product.Category.Name, item.Product.Category.Id.ToString());
            }
            // The list is always created, so the modifiers key appears even when it is empty.
            Modifiers = new List<Modifier>();
            foreach (IOrderModifierItem modifier in item.AssignedModifiers)
            {
                Modifiers.Add(new Modifier(modifier));
            }
        }

        /// <summary>
        /// Maps a compound line of one or two components into a single product record identified by
        /// the primary component.
        /// </summary>
        public Product(IOrderCompoundItem item)
        {
            Id = item.PrimaryComponent.Product.Id;
            Code = (item.PrimaryComponent != null) ? item.PrimaryComponent.Product.Number : "";
            // For components named A and B the name becomes "A & B". Without a secondary
            // component, or without its product, only the primary name is used.
            Name = ((item.PrimaryComponent != null && item.PrimaryComponent.Product != null) ? item.PrimaryComponent.Product.Name : "") + ((item.SecondaryComponent != null && item.SecondaryComponent.Product != null) ? " & " + item.SecondaryComponent.Product.Name : "");
            // Example: a primary sum of 400, a secondary sum of 200 and an amount of 2 give a unit
            // price of 300. With an amount of zero, the combined 600 is kept.
            Price = item.Amount != 0 ? ((item.PrimaryComponent.ResultSum) + ((item.SecondaryComponent != null) ? item.SecondaryComponent.ResultSum : 0)) / item.Amount : (item.PrimaryComponent.ResultSum) + ((item.SecondaryComponent != null) ? item.SecondaryComponent.ResultSum : 0);
            Quantity = item.Amount;
            // The category comes only from the primary component, and the modifiers come from the
            // whole line's common modifiers.
            if (item.PrimaryComponent.Product.Category != null)
            {
                Catalog = new Catalog(item.PrimaryComponent.Product.Category.Name, item.PrimaryComponent.Product.Category.Id.ToString());
            }
            Modifiers = new List<Modifier>();
            foreach (IOrderModifierItem modifier in item.CommonModifiers)
            {
                Modifiers.Add(new Modifier(modifier));
            }
        }

        /// <summary>
        /// A service line is reported as exactly one unit priced at its full result sum, and it has
        /// no modifiers.
        /// </summary>
        public Product(IOrderServiceItem item)
        {
            const int count = 1;
            Id = item.Service.Id;
            Code = item.Service.Number;
            Name = item.Service.Name;
            Price = item.ResultSum;
            Quantity = count;
            if (item.Service.Category != null)
            {
                Catalog = new Catalog(item.Service.Category.Name, item.Service.Category.Id.ToString());
            }
        }

        /// <summary>
        /// Maps an assortment product for the nomenclature list. Quantity is the remaining amount
        /// from Nomenclature.ProductsRemainingAmounts, or 0 if the product has no entry. The price
        /// is the product's menu price.
        /// </summary>
        public Product(Front.Api.Data.Assortment.IProduct product)
        {
            Id = product.Id;
            Quantity = 0;
            if (Nomenclature.ProductsRemainingAmounts.TryGetValue(product, out var amount))
            {
                Quantity = amount;
            }
            Code = product.Number;
            Name = product.Name;
            Price = product.Price;
            if (product.Category != null)
            {
                Catalog = new Catalog(product.Category.Name, product.Category.Id.ToString());
            }
        }
    }

    /// <summary>
    /// Has the same JSON shape as Product but without nested lists; id and quantity are left out
    /// when null.
    /// </summary>
    public class Modifier
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public object Id { get; set; }

        [JsonProperty(PropertyName = "quantity", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Quantity { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("catalog", NullValueHandling = NullValueHandling.Ignore)]
        public Catalog Catalog { get; set; }
        
        public Modifier()
        {

        }

        public Modifier(IOrderModifierItem item)
        {
            // With the WebSocket flag set, the id and the number are sent separately. Otherwise Id
            // stays null, so it is omitted, and code carries the product id as text.
            if (Tseh85Plugin.IsWorksViaWebSocket)
            {
                Id = item.Product.Id;
                Code = item.Product.Number;
            }
            else
            {
                Code = item.Product.Id.ToString();
            }

            Name = item.Product.Name;
            // Uses the same unit-price rule as Product: ResultSum divided by Amount, or the whole
            // sum when the amount is zero.
            Price = item.Amount != 0 ? item.ResultSum / item.Amount : item.ResultSum;
            Quantity = item.Amount;
            if (item.Product.Category != null)
            {
                Catalog = new Catalog(item.Product.Category.Name, item.Product.Category.Id.ToString());
            }
        }

        /// <summary>
        /// Builds a modifier from an assortment product with the same id rules as above. The
        /// quantity is the remaining amount, or 0 if no entry exists.
        /// </summary>
        public Modifier(Front.Api.Data.Assortment.IProduct product)
        {
            if (Tseh85Plugin.IsWorksViaWebSocket)
            {
                Id = product.Id;
                Code = product.Number;
            }
            else
            {
                Code = product.Id.ToString();
            }
            Quantity = 0;
            if (Nomenclature.ProductsRemainingAmounts.TryGetValue(product, out var amount))
            {
                Quantity = amount;
            }
            Name = product.Name;
            Price = product.Price;
            if (product.Category != null)
            {
                Catalog = new Catalog(product.Category.Name, product.Category.Id.ToString());
            }
        }
    }

    /// <summary>
    /// Category reference: a name plus the category id, which the callers convert to text.
    /// </summary>
    public class Catalog
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        public Catalog(string name, string code)
        {
            Name = name;
            Code = code;
        }
    }
}
