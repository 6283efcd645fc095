/*
 * Static HTTP client that keeps one shop's state in step with a remote JSON service: it registers
 * the shop, looks up clients, binds or replaces cards, uploads products and checks, adds and
 * cancels purchases. Two static fields are shared by every call and filled lazily: the token comes
 * from Authenticate and the shop id from SyncShopId, and each public method fills whichever is
 * still null before it builds its request. Each method then puts its values into a dictionary and
 * hands it to GetRequest, PostRequest or PostRequestWithQuery. On HTTP 401 the method
 * authenticates again and calls itself with the same arguments. A timed-out purchase with zero
 * points is queued in Tseh85Plugin.FailedRequests, which SendPool passes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Resto.Front.Api;
using Resto.Front.Api.Data;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Resto.Front.Plugins.Brilenor.WebApiClient.Helpers;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Plugins.Brilenor.Properties;

namespace Resto.Front.Plugins.Brilenor.WebApiClient
{
    class Tseh85WebApiClient
    {
        /// <summary>
        /// Null until SyncShopId gets Result 0 back. It then holds the host terminal group's Id as
        /// text and is sent as ShopGUID. Every method that needs it calls SyncShopId while it is
        /// still null.
        /// </summary>
        private static string _shopId = null;
        /// <summary>
        /// Null means not yet authenticated; each public method checks it before building its Token
        /// header. Because the field is static, one refresh serves every later call in the process.
        /// </summary>
        private static string _token;

        /// <summary>
        /// Static readonly, so the value is read from settings once, when the class is first used;
        /// later changes to settings are not seen until the process restarts.
        /// </summary>
        private static readonly string ClientId = Brilenor.Properties.Settings.Default.ClientID;

        private static readonly string ClientSecret = Brilenor.Properties.Settings.Default.ClientSecret;

        private static readonly Uri Host = new Uri(Brilenor.Properties.Settings.Default.ApiEndpoint);
        
        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds, so a setting of 30 becomes 30000. The same
        /// limit is applied to every request, including authentication.
        /// </summary>
        private static readonly int RequestTimeoutMilliseconds = Brilenor.Properties.Settings.Default.TimeoutSeconds * 1000;


        /// <summary>
        /// Posts the client credentials with no Token header, so it can run while _token is null.
        /// Any WebException is logged and rethrown; nothing here retries, so the failure reaches
        /// the public method that asked for the token.
        /// </summary>
        private static void Authenticate()
        {
            var headers = new Dictionary<string, string>();
            var parameters = new Dictionary<string, object> {{"ClientID", ClientId}, {"ClientSecret", ClientSecret}};

            try
            {
                // The token comes from a response header, not the body, so the response stream is
                // never read here; the response is closed at once to free its connection.
                using (var response = PostRequest(headers, parameters, "AuthenticateIIKO"))
                    _token = response.Headers.Get("Token");
            }
            catch (WebException e)
            {
                PluginContext.Log.Error("Could not get token: ", e);
                throw;
            }
        }

        #region Api Methods
        /// <summary>
        /// Registers the host terminal group under its name and GUID. The group's own Id, not
        /// anything read from the response, becomes the shop id. A non-zero Result throws
        /// ApiException with the service's message, a 401 refreshes the token and repeats the call,
        /// and other web errors are rethrown.
        /// </summary>
        public static void SyncShopId()
        {
            if (_token == null)
                Authenticate();

            var headers = new Dictionary<string, string>
            {
                {"Token", _token}
            };
            var restaurantInfo = PluginContext.Operations.GetHostTerminalsGroup();
            var parameters = new Dictionary<string, object>
            {
                {"Name", restaurantInfo.Name},    
                {"GUID", restaurantInfo.Id.ToString()}
            };

            try
            {
                // Sent as a JSON body only; the Token header set above is the only credential.
                var response = PostRequest(headers, parameters, "cashdesk/shops/set");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                // Result 0 is treated as success. Only that case sets _shopId, so after a failure
                // it stays null and the next method call tries registration again.
                if (apiResponse.Result == 0)
                {
                    _shopId = restaurantInfo.Id.ToString();
                    PluginContext.Log.Info("Shop Id installed: " + _shopId);
                }
                else
                {
                    PluginContext.Log.Warn("Could not set shop id: " + apiResponse.ErrorMessage);
                    throw new ApiException(apiResponse.ErrorMessage);
                }
            }
            catch (WebException e)
            {
                // Timeouts and connection failures carry no response, so the null-conditional
                // yields null, the 401 test fails and the exception is rethrown below.
                if ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    // The recursive call builds its headers again from the _token that
                    // Authenticate just set; reusing the dictionary above would resend the
                    // rejected token.
                    SyncShopId();
                }
                else
                {
                    PluginContext.Log.Error("Could not set shop id: ", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up a client with a GET request and reshapes the nested product lists of the
        /// answer. A 400 gives null rather than an exception, so callers must handle null. A 401
        /// refreshes the token and repeats the lookup; every other web failure is rethrown.
        /// </summary>
        public static InfoResponse GetClientInfo(string clientId)
        {
            if (_token == null)
                Authenticate();

            var headers = new Dictionary<string, string>
            {
                {"Token", _token}
            };

            // The Token header was already built above. If SyncShopId has to refresh the token,
            // this request still carries the old one, and the 401 branch below then refreshes it
            // again.
            if (_shopId == null)
                SyncShopId();

            var parameters = new Dictionary<string, object>
            {
                {"ShopGUID", _shopId},
                {"ClientGUID", clientId}
            };

            try
            {
                var response = GetRequest(headers, parameters, "cashdesk/client/info");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                var apiResponse = JsonConvert.DeserializeObject<InfoResponse>(responsetext);

                // Moves each product's child list into Modifiers. With 2 children, Modifiers
                // becomes a new list holding those 2 and Products becomes null. With an empty
                // list, Modifiers is left as it was and Products is still set to null. Products
                // that already have null children are not touched.
                if (apiResponse.Products != null)
                {
                    foreach (var product in apiResponse.Products)
                    {
                        if (product.Products != null)
                        {
                            if (product.Products.Count > 0)
                            {
                                // A fresh list is created, so any Modifiers that came from the
                                // JSON are replaced, not merged.
                                product.Modifiers = new List<Modifier>();
                                product.Modifiers.AddRange(product.Products);
                            }

                            product.Products = null;
                        }
                    }
                }

                return apiResponse;
            }
            catch (WebException e)
            {
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;
                
                // A 400 is mapped to null here and is not logged.
                if (statusCode == HttpStatusCode.BadRequest)
                    return null;
                
                if (statusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return GetClientInfo(clientId);
                }

                // This covers statuses other than 400 and 401, and failures with no response such
                // as timeouts.
                throw;
            }
        }
        
        /// <summary>
        /// Binds a new card to a phone number. The parameters go in the query string and in the
        /// JSON body, through PostRequestWithQuery. The service result is returned as is; only a
        /// 401 is retried.
        /// </summary>
        public static ApiResponse RegisterNewClient(string phoneNumber, string newCard)
        {
            try
            {
                if (_token == null)
                    Authenticate();

                var headers = new Dictionary<string, string>();
                headers.Add("Token", _token);

                if (_shopId == null)
                    SyncShopId();

                var parameters = new Dictionary<string, object>
                {
                    {"ShopGUID", _shopId},
                    {"Phone", phoneNumber},
                    {"CardGUID", newCard}
                };

                var response = PostRequestWithQuery(headers, parameters, "cashdesk/client/card/new");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                return apiResponse;
            }
            catch (WebException e)
            {
                if ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return RegisterNewClient(phoneNumber, newCard);
                }

                throw;
            }
        }

        /// <summary>
        /// Finds the client by the old card number and attaches the new card GUID, sending the
        /// values as both query string and body. The ApiResponse is returned without checking
        /// Result. Only a 401 is retried; other web errors are rethrown, and an ApiException from
        /// SyncShopId is not caught here.
        /// </summary>
        public static ApiResponse ReplaceClientCard(string oldCard, string newCard)
        {
            try
            {
                if (_token == null)
                    Authenticate();

                var headers = new Dictionary<string, string>();
                headers.Add("Token", _token);

                if (_shopId == null)
                    SyncShopId();

                var parameters = new Dictionary<string, object>
                {
                    {"ShopGUID", _shopId },
                    {"OldCardNumber", oldCard },
                    {"NewCardGUID", newCard }
                };

                var response = PostRequestWithQuery(headers, parameters, "cashdesk/client/card/change");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                return apiResponse;
            }
            catch (WebException e)
            {
                if ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return ReplaceClientCard(oldCard, newCard);
                }

                throw;
            }
        }

        /// <summary>
        /// Uploads products after merging duplicates by Code and returns true only when the service
        /// answers Result 0. Merging keeps the first item's position and adds up quantities: A×1,
        /// B×2, A×3 becomes A×4, B×2.
        /// </summary>
        public static bool AddProducts(List<IProduct> products)
        {
            if (_token == null)
                Authenticate();

            var headers = new Dictionary<string, string>
            {
                { "Token", _token }
            };
            
            if (_shopId == null)
                SyncShopId();

            // ShopGUID and the merged list travel together in one JSON body; the list is added
            // just before sending.
            var parameters = new Dictionary<string, object>
            {
                { "ShopGUID", _shopId }
            };
            
            var apiProductList = new List<ApiProduct>();
            
            foreach (var iikoProduct in products)
            {
                var convertedProduct = Converter.IikoProductToApiProduct(iikoProduct);
                // Items are compared only by Code after conversion, so different products that
                // convert to the same Code are merged into one.
                if (apiProductList.Exists(p => p.Code == convertedProduct.Code))
                {
                    var existingProduct = apiProductList.First(p => p.Code == convertedProduct.Code);
                    existingProduct.Quantity = existingProduct.Quantity + convertedProduct.Quantity;
                    continue;
                }
                
                apiProductList.Add(convertedProduct);
            }
            
            PluginContext.Log.Info($"Products list count = {apiProductList.Count}");
            
            try
            {
                parameters.Add("Products", apiProductList);
                
                var response = PostRequest(headers, parameters, "cashdesk/products/add");
                
                var responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
                
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responseText);
                
                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responseText);
                PluginContext.Log.Info("---------------------");

                return apiResponse.Result == 0;
            }
            catch (WebException e)
            {
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;
                if (statusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    // The retry converts and merges the original list from scratch, because the
                    // merged list is local to this call.
                    return AddProducts(products);
                }

                throw;
            }
        }

        /// <summary>
        /// Builds a purchase from an order and posts it. Timeouts become Result -1 with a message,
        /// and with zero points the purchase is also queued for resending. A 401 refreshes the
        /// token and repeats the call. Any other web error is logged with the full request
        /// parameters, and a new, unfilled ApiResponse is returned instead of an exception.
        /// </summary>
        public static ApiResponse AddPurchase(
            string clientId, 
            int points, 
            IOrder order, 
            int? orderFlag, 
            ApiClientType clientType
        )
        {
            if (_token == null)
                Authenticate();

            var headers = new Dictionary<string, string>
            {
                { "Token", _token}
            };

            if (_shopId == null)
                SyncShopId();

            var parameters = new Dictionary<string, object>
            {
                { "ShopGUID", _shopId },
                { "ClientGUID", clientId }
            };
            
            var paymentsList = order.Payments.ToList();
            
            ApiPaymentType tseh85TypePayment;
            // A single overall payment type is chosen: Cash if any payment is of cash kind or has
            // the name set in settings, otherwise Card. For example, card 500 plus cash 100 gives
            // Cash.
            if (paymentsList.Exists(p => p.Type.Kind == PaymentTypeKind.Cash || p.Type.Name == Settings.Default.PaymentName))
            {
                tseh85TypePayment = ApiPaymentType.Cash;
            }
            else
            {
                tseh85TypePayment = ApiPaymentType.Card;
            }
            
            var tseh85PaymentsList = new List<ApiPayment>();
            foreach (var orderPayment in order.Payments)
            {
                tseh85PaymentsList.Add(
                    new ApiPayment
                    {
                        TypePayment = (int) orderPayment.Type.Kind,
                        Price = orderPayment.Sum,
                    }
                );
            }

            parameters.Add("TypePayment", (int) tseh85TypePayment);
            parameters.Add("TypePayments", tseh85PaymentsList);
            // ResultSum is the order's final sum and is sent alongside the per-payment sums.
            parameters.Add("Price", order.ResultSum);
            parameters.Add("Points", points);

            // Only product items are sent, and deleted ones are skipped; other item types in the
            // order never reach the service.
            var products = order.Items.OfType<IOrderProductItem>()
                .Where(p => !p.Deleted);

            var tseh85Products = new List<ApiProduct>();
            foreach (var product in products)
            {
                var tseh85Product = Converter.ProcessedProductToApiProduct(product);
                tseh85Products.Add(tseh85Product);
            }

            parameters.Add("Products", tseh85Products);

            // The key is left out when there is no flag, rather than sent as null.
            if (orderFlag.HasValue)
                parameters.Add("OrderFlag", orderFlag.Value);
            parameters.Add("ClientType", (int) clientType);

            try
            {
                var response = PostRequest(headers, parameters, "cashdesk/purchase/add");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                return apiResponse;
            }
            catch (WebException e)
            {
                var resultResponse = new ApiResponse();
                
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;

                if (e.Status == WebExceptionStatus.Timeout)
                {
                    // Only purchases that spend no points are queued for resending. A timed-out
                    // purchase that spends points is reported as failed and is not kept.
                    if (points == 0)
                    {
                        var purchase = new ApiPurchase
                        {
                            ShopGUID = _shopId,
                            ClientGUID = clientId,
                            Points = points,
                            Price = order.ResultSum,
                            Products = tseh85Products.ToArray(),
                            TypePayment = tseh85TypePayment,
                            OrderFlag = orderFlag
                        };
                        Tseh85Plugin.FailedRequests.Add(purchase);
                    }
                    
                    // Callers get -1 and a connection-lost message instead of an exception, and
                    // can tell a timeout from the empty response returned in the other branch.
                    resultResponse.Result = -1;
                    resultResponse.ErrorMessage = "Потеряно соединение с интернетом."; 
                }
                else if (statusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    // The retry rebuilds the payments and products from the order, so any change
                    // made to the order in between is included.
                    return AddPurchase(clientId, points, order, orderFlag, clientType);
                }
                else
                {
                    PluginContext.Log.Error("Failed to submit order");
                    PluginContext.Log.Error($"Status Code {statusCode}", e);
                    // The request parameters are written to the log as JSON so the failed request
                    // can be read back; they include ShopGUID and ClientGUID.
                    PluginContext.Log.Info(JsonConvert.SerializeObject(parameters));
                }
                return resultResponse;
            }
        }

        /// <summary>
        /// Asks the service to check a purchase before it is added. It sends the same payments,
        /// products and flag as AddPurchase, but the client id, client type and payment type come
        /// from checkin.ClientInfo and the points from PointsToSpend. A 401 repeats the call; every
        /// other web error, timeouts included, is logged and returns a new, unfilled
        /// ApiCheckResponse.
        /// </summary>
        public static ApiCheckResponse CheckPurchase(OrderCheckin checkin, IOrder order, int? orderFlag)
        {
            if (_token == null)
                Authenticate();

            var headers = new Dictionary<string, string>
            {
                { "Token", _token }
            };

            if (_shopId == null)
                SyncShopId();
            
            var parameters = new Dictionary<string, object>
            {
                { "ShopGUID", _shopId },
                { "ClientGUID", checkin.ClientInfo.Id },
                { "ClientType", (int) checkin.ClientInfo.Type },
                { "TypePayment", (int) checkin.ClientInfo.OrderType }
            };
            
            var tseh85PaymentsList = new List<ApiPayment>();
            foreach (var orderPayment in order.Payments)
            {
                tseh85PaymentsList.Add(
                    new ApiPayment
                    {
                        TypePayment = (int) orderPayment.Type.Kind,
                        Price = orderPayment.Sum,
                    }
                );
            }

            parameters.Add("Price", order.ResultSum);
            parameters.Add("TypePayments", tseh85PaymentsList);
            parameters.Add("Points", checkin.PointsToSpend);

            var products = order.Items.OfType<IOrderProductItem>()
                .Where(p => !p.Deleted);

            var tseh85Products = new List<ApiProduct>();
            foreach (var product in products)
            {
                var tseh85Product = Converter.ProcessedProductToApiProduct(product);
                tseh85Products.Add(tseh85Product);
            }

            parameters.Add("Products", tseh85Products);

            if (orderFlag.HasValue)
                parameters.Add("OrderFlag", orderFlag.Value);
            
            try
            {
                var response = PostRequest(headers, parameters, "cashdesk/purchase/check");
                
                var responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiCheckResponse>(responseText);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responseText);
                PluginContext.Log.Info("---------------------");

                return apiResponse;
            }
            catch (WebException e)
            {
                ApiCheckResponse apiResponse = new ApiCheckResponse();
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;
                if (statusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return CheckPurchase(checkin, order, orderFlag);
                }
                PluginContext.Log.Error("Failed to submit order.");
                PluginContext.Log.Error($"Status Code {statusCode}", e);
                PluginContext.Log.Info(JsonConvert.SerializeObject(parameters));
                
                return apiResponse;
            }
        }

        /// <summary>
        /// Cancels the client's purchase, identified only by shop and client GUID. Timeouts give
        /// Result -1 with a message and a 401 repeats the call. Other web errors are logged and
        /// return an unfilled response.
        /// </summary>
        public static ApiResponse CancelPurchase(string clientId)
        {
            try
            {
                if (_token == null)
                    Authenticate();

                var headers = new Dictionary<string, string>();
                headers.Add("Token", _token);

                if (_shopId == null)
                    SyncShopId();

                var parameters = new Dictionary<string, object>
                {
                    {"ShopGUID", _shopId},
                    {"ClientGUID", clientId}
                };

                var response = PostRequest(headers, parameters, "cashdesk/purchase/cancel");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);

                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");

                return apiResponse;
            }
            catch (WebException e)
            {
                var result = new ApiResponse();
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    result.Result = -1;
                    result.ErrorMessage = "Потеряно соединение с интернетом."; 
                }
                else if (statusCode == HttpStatusCode.Unauthorized )
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return CancelPurchase(clientId);

                }
                else
                {
                    PluginContext.Log.Error("Failed to submit order.");
                }
                return result;
            }
        }
        
        /// <summary>
        /// Resends a stored ApiPurchase, such as the one queued on timeout, using its fields as
        /// they are. It handles errors like the other purchase methods, and also turns an
        /// ApiException from SyncShopId into a response that carries only the error text.
        /// </summary>
        public static ApiResponse AddPurchase(ApiPurchase purchase)
        {
            try
            {
                if (_token == null)
                    Authenticate();

                var headers = new Dictionary<string, string>();
                headers.Add("Token", _token);

                if (_shopId == null)
                    SyncShopId();

                var parameters = new Dictionary<string, object>
                {
                    {"ShopGUID", _shopId},
                    {"ClientGUID", purchase.ClientGUID},
                    {"TypePayment", purchase.TypePayment},
                    {"TypePayments", purchase.TypePayments},
                    {"Price", purchase.Price},
                    {"Points", purchase.Points},
                    {"Products", purchase.Products}
                };
                
                // As in the other overload, the key is sent only when a flag exists.
                if (purchase.OrderFlag.HasValue)
                    parameters.Add("OrderFlag", purchase.OrderFlag.Value);

                var response = PostRequest(headers, parameters, "cashdesk/purchase/add");
                var responsetext = new StreamReader(response.GetResponseStream()).ReadToEnd();
                var apiResponse = JsonConvert.DeserializeObject<ApiResponse>(responsetext);
                PluginContext.Log.Info("-------RESPONSE------");
                PluginContext.Log.Info(responsetext);
                PluginContext.Log.Info("---------------------");
                return apiResponse;
            }
            catch (WebException e)
            {
                var result = new ApiResponse();
                var statusCode = (e.Response as HttpWebResponse)?.StatusCode;
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    result.Result = -1;
                    result.ErrorMessage = "Потеряно соединение с интернетом."; 
                }
                else if (statusCode == HttpStatusCode.Unauthorized )
                {
                    PluginContext.Log.Info("Refreshing the token");
                    Authenticate();
                    return AddPurchase(purchase);

                }
                else
                {
                    PluginContext.Log.Error("Failed to submit order.");
                }
                return result;
            }
            catch (ApiException e)
            {
                // Result is not set here, so callers must rely on ErrorMessage to see this
                // failure.
                return new ApiResponse
                {
                    ErrorMessage = e.Error
                };
            }
        }

        /// <summary>
        /// Passes the queued purchases to the pool's SendAll; what happens to each entry is decided
        /// there.
        /// </summary>
        public static void SendPool()
        {
            Tseh85Plugin.FailedRequests.SendAll();
        }
        #endregion
        
        #region HttpRequests

        /// <summary>
        /// Puts every parameter in the query string as key=escaped value, with null becoming empty:
        /// ShopGUID "a b" and ClientGUID null give "?ShopGUID=a%20b&amp;ClientGUID=". Keys are not
        /// escaped, and an empty dictionary adds no "?". GetResponse throws WebException for error
        /// statuses, which is what lets callers read StatusCode in their catch blocks.
        /// </summary>
        private static HttpWebResponse GetRequest(IDictionary<string, string> headers,
            IDictionary<string, object> parameters, string requestMethod)
        {
            string prms = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + Uri.EscapeDataString(prm.Value?.ToString() ?? ""))) : "";
            var uri = new Uri(Host, requestMethod + prms);

            var request = (HttpWebRequest) WebRequest.Create(uri);
            PluginContext.Log.Info("-----GET REQUEST-----");
            PluginContext.Log.Info($"Uri: {uri}");
            request.Method = "GET";
            request.Timeout = RequestTimeoutMilliseconds;

            PluginContext.Log.Info("-------HEADERS-------");
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
                // Header values are masked so the token never reaches the log.
                PluginContext.Log.Info(header.Key + ": ***");
            }
            PluginContext.Log.Info("---------------------");

            return (HttpWebResponse) request.GetResponse();
        }
        
        /// <summary>
        /// Sends the same dictionary twice: once as a query string built like GetRequest's, and
        /// once as a JSON body. Values in the query use ToString, so only scalar values are
        /// meaningful there. Unlike PostRequest, the body is logged without masking.
        /// </summary>
        private static HttpWebResponse PostRequestWithQuery(IDictionary<string, string> headers,
            IDictionary<string, object> parameters, string requestMethod)
        {
            string prms = parameters.Count > 0 ? "?" + string.Join("&", parameters.Select(prm => prm.Key + "=" + Uri.EscapeDataString(prm.Value?.ToString() ?? ""))) : "";
            var uri = new Uri(Host, requestMethod + prms);

            var request = (HttpWebRequest) WebRequest.Create(uri);
            PluginContext.Log.Info("-----POST REQUEST----");
            PluginContext.Log.Info($"Uri: {uri}");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = RequestTimeoutMilliseconds;

            PluginContext.Log.Info("-------HEADERS-------");
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
                PluginContext.Log.Info(header.Key + ": ***");
            }

            string data = JsonConvert.SerializeObject(parameters);
            var dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            
            PluginContext.Log.Info("---------BODY--------");
            PluginContext.Log.Info(data);
            PluginContext.Log.Info("---------------------");

            // The body has to be written and the stream closed before GetResponse; the request is
            // sent with this content length.
            using (Stream stm = request.GetRequestStream())
            {
                stm.Write(dataBytes, 0, dataBytes.Length);
            }
            
            return (HttpWebResponse) request.GetResponse();
        }

        /// <summary>
        /// Sends the parameters as a JSON body only, with the dictionary keys as property names and
        /// lists serialized as JSON arrays. The body is encoded as UTF-8 bytes and written before
        /// the response is requested.
        /// </summary>
        private static HttpWebResponse PostRequest(IDictionary<string, string> headers, IDictionary<string, object> parameters, string requestMethod)
        {
            var uri = new Uri(Host, requestMethod);

            var request = (HttpWebRequest) WebRequest.Create(uri);
            PluginContext.Log.Info("-----POST REQUEST----");
            PluginContext.Log.Info($"Uri: {uri}");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = RequestTimeoutMilliseconds;

            PluginContext.Log.Info("-------HEADERS-------");
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
                PluginContext.Log.Info(header.Key + ": ***");
            }

            string data = JsonConvert.SerializeObject(parameters);
            var dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            
            PluginContext.Log.Info("---------BODY--------");
            // Any body that contains ClientSecret, which in this class is only Authenticate's, is
            // logged as *** so the credentials stay out of the log.
            PluginContext.Log.Info(parameters.ContainsKey("ClientSecret") ? "***" : data);
            PluginContext.Log.Info("---------------------");

            using (Stream stm = request.GetRequestStream())
            {
                stm.Write(dataBytes, 0, dataBytes.Length);
            }
            
            return (HttpWebResponse) request.GetResponse();
        }
        #endregion
    }
}
