// Replacement of the loyalty service the plug-in talks to: its rules and its in-memory state,
// loaded from a seed file. One rule set serves both transports (web API and WebSocket JSON-RPC).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyServer
{
    public class Guest
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Card { get; set; }
        public long Phone { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
        public int Type { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Limit { get; set; }
        public string Email { get; set; }
        public bool GreenMode { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public AppOrder Order { get; set; }
        public List<Purchase> Purchases { get; } = new List<Purchase>();
    }

    /// <summary>The guest's cart in the app: products with line totals, and what was paid there.</summary>
    public class AppOrder
    {
        public int OrderType { get; set; }
        public JArray Products { get; set; } = new JArray();
        public decimal? PaidCart { get; set; }
        public int? PaidPoints { get; set; }
        public int? OrderFlag { get; set; }
    }

    public class Purchase
    {
        public decimal Price { get; set; }
        public int PointsSpent { get; set; }
        public int PointsAccrued { get; set; }
        public bool Cancelled { get; set; }
        public List<string> Products { get; set; } = new List<string>();
    }

    /// <summary>A purchase as both transports send it: guest, price, points and product keys with names.</summary>
    public class PurchaseRequest
    {
        public string ClientId { get; set; }
        public decimal Price { get; set; }
        public int Points { get; set; }
        public List<(string Key, string Name)> Products { get; set; } = new List<(string, string)>();
    }

    public class CheckResult
    {
        public int Result { get; set; }
        public string ErrorMessage { get; set; }
        public List<(string Key, string Message)> ErrorProducts { get; } = new List<(string, string)>();
        public int EmployeePrice { get; set; }
    }

    public class LoyaltyService
    {
        /// <summary>Share of the price credited as points on each purchase, rounded down.</summary>
        public const decimal AccrualRate = 0.05m;

        private readonly object _sync = new object();
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public LoyaltyService(string seedPath)
        {
            var seed = JObject.Parse(File.ReadAllText(seedPath));
            _clientId = (string)seed["clientId"];
            _clientSecret = (string)seed["clientSecret"];
            Guests = seed["guests"].ToObject<List<Guest>>();
        }

        public List<Guest> Guests { get; }
        /// <summary>The uploaded menu: product key (the product's id) to its name.</summary>
        public Dictionary<string, string> Menu { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> StopList { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Shops { get; } = new Dictionary<string, string>();

        /// <summary>A new token for the right credentials, else null.</summary>
        public string Authorize(string clientId, string clientSecret)
        {
            if (clientId != _clientId || clientSecret != _clientSecret) return null;
            var token = Guid.NewGuid().ToString("N");
            lock (_sync) _tokens.Add(token);
            return token;
        }

        public bool IsValidToken(string token)
        {
            lock (_sync) return token != null && _tokens.Contains(token);
        }

        public void SetShop(string id, string name)
        {
            lock (_sync) Shops[id ?? ""] = name;
        }

        public Guest FindByCard(string card)
        {
            lock (_sync) return Guests.FirstOrDefault(g => string.Equals(g.Card, card, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>By guest id, or by card.</summary>
        public Guest Find(string idOrCard)
        {
            lock (_sync) return Guests.FirstOrDefault(g => g.Id == idOrCard) ?? FindByCard(idOrCard);
        }

        /// <summary>Binds a card to a new guest with no points; null when it went through, else why not.</summary>
        public string RegisterCard(string phone, string card)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(card)) return "Не указана карта";
                if (FindByCard(card) != null) return "Карта уже привязана к гостю";
                long.TryParse(new string((phone ?? "").Where(char.IsDigit).ToArray()), out var number);
                Guests.Add(new Guest { Card = card, Phone = number, Name = "Гость " + phone });
                return null;
            }
        }

        /// <summary>Moves the guest (by id, or by the old card when no id is given) to a new card; null when done, else why not.</summary>
        public string ReplaceCard(string clientId, string oldCard, string newCard)
        {
            lock (_sync)
            {
                var guest = string.IsNullOrEmpty(clientId) ? FindByCard(oldCard) : Guests.FirstOrDefault(g => g.Id == clientId);
                if (guest == null) return "Гость со старой картой не найден";
                if (string.IsNullOrEmpty(newCard) || FindByCard(newCard) != null) return "Новая карта уже привязана к гостю";
                guest.Card = newCard;
                return null;
            }
        }

        public void AddToMenu(IEnumerable<(string Key, string Name)> products)
        {
            lock (_sync)
                foreach (var product in products.Where(p => !string.IsNullOrEmpty(p.Key)))
                    Menu[product.Key] = product.Name;
        }

        public void UpdateStopList(IEnumerable<(string Id, bool AllowedForSale)> products)
        {
            lock (_sync)
                foreach (var product in products)
                    StopList[product.Id] = product.AllowedForSale;
        }

        public CheckResult Check(PurchaseRequest request)
        {
            lock (_sync)
            {
                var result = Validate(request);
                if (result.Result != 0) return result;
                foreach (var product in request.Products.Where(p => !Menu.ContainsKey(p.Key ?? "")))
                    result.ErrorProducts.Add((product.Key, $"Товар «{product.Name}» не участвует в программе лояльности"));
                if (result.ErrorProducts.Count > 0)
                {
                    result.Result = 3;
                    result.ErrorMessage = "В заказе есть товары, не участвующие в программе лояльности";
                }
                return result;
            }
        }

        /// <summary>Debits the points spent and credits the accrual, recorded on the guest.</summary>
        public CheckResult Add(PurchaseRequest request)
        {
            lock (_sync)
            {
                var result = Validate(request);
                if (result.Result != 0) return result;
                var guest = Find(request.ClientId);
                var purchase = new Purchase
                {
                    Price = request.Price,
                    PointsSpent = request.Points,
                    PointsAccrued = (int)Math.Floor(request.Price * AccrualRate),
                    Products = request.Products.Select(p => p.Name).ToList()
                };
                guest.Points += purchase.PointsAccrued - purchase.PointsSpent;
                guest.Purchases.Add(purchase);
                return result;
            }
        }

        /// <summary>Reverts the guest's last purchase that is not cancelled yet.</summary>
        public CheckResult Cancel(string clientId)
        {
            lock (_sync)
            {
                var guest = Find(clientId);
                var purchase = guest?.Purchases.LastOrDefault(p => !p.Cancelled);
                if (purchase == null)
                    return new CheckResult { Result = 1, ErrorMessage = guest == null ? "Гость не найден" : "У гостя нет покупки для отмены" };
                purchase.Cancelled = true;
                guest.Points += purchase.PointsSpent - purchase.PointsAccrued;
                return new CheckResult { EmployeePrice = (int)purchase.Price };
            }
        }

        private CheckResult Validate(PurchaseRequest request)
        {
            var guest = Find(request.ClientId);
            if (guest == null)
                return new CheckResult { Result = 1, ErrorMessage = "Гость не найден" };
            if (request.Points < 0 || request.Points > guest.Points)
                return new CheckResult { Result = 2, ErrorMessage = $"Недостаточно баллов: на счету {guest.Points}" };
            return new CheckResult { EmployeePrice = (int)request.Price };
        }

        public string StateJson()
        {
            lock (_sync)
                return JsonConvert.SerializeObject(new { Guests, Menu, StopList, Shops }, Formatting.Indented);
        }
    }
}
