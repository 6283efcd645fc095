using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using System;
using System.Collections.Generic;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    /// <summary>
    /// Client data returned by the service. Nullable fields are left null when the JSON omits them.
    /// </summary>
    public class ClientInfoObj: IClientInfo
    {
        [JsonProperty("points")]
        public int Points { get; set; }
        
        [JsonProperty("orderType")]
        public ApiOrderType OrderType { get; set; }
        
        [JsonProperty("products")]
        public List<Product> Products { get; set; }

        [JsonProperty("paidCart")]
        public decimal? PaidCart { get; set; } // сумма "оплаты" картой

        [JsonProperty("paidPoints")]
        public int? PaidPoints { get; set; } // сумма "оплаты" бонусными баллами

        [JsonProperty("id")]
        public string Id { get; set; } // идентификатор клиента

        [JsonProperty("name")]
        public string Name { get; set; } // зарегистрированное имя

        [JsonProperty("dateOfBirth")]
        public DateTime? DateOfBirth { get; set; } // зарегистрированный день рождения

        /// <summary>
        /// Held as a number, so a leading zero or a plus sign cannot survive.
        /// </summary>
        [JsonProperty("phone")]
        public long Phone { get; set; } // зарегистрированный номер телефона

        [JsonProperty("email")]
        public string Email { get; set; } // зарегистрированный email. Альтернативный способ идентификации
        //клиента

        [JsonProperty("orderFlag")]
        public int? OrderFlag { get; set; } // статус заказа (от 0 до 100)

        [JsonProperty("type")]
        public ApiClientType Type { get; set; } // тип карты клиента

        [JsonProperty("discount")]
        public decimal? Discount { get; set; } // скидка в процентах от 0 до 100

        [JsonProperty("limit")]
        public decimal? Limit { get; set; } // допустимый лимит в рублях на баллы

        /// <summary>
        /// When false, bonus points may not be spent on an order above the threshold.
        /// </summary>
        [JsonProperty("greenMode")]
        public bool GreenMode { get; set; } // разрешено ли списание бонусов при заказе выше greenOrder(см в разделе GetOrgInfo)
    }
}
