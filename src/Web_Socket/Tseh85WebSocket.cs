/*
 * Holds one WebSocket connection to the service at the configured URL. Over it the plugin sends
 * JSON-RPC requests and answers the service's own JSON-RPC calls. Outgoing calls go through Send,
 * which returns the request Guid. The OnMessage handler stores each reply in
 * Tseh85Plugin.CallBackDataList under its "id", and GetCallBackData polls that list once a second
 * until the reply appears or the configured timeout passes. A timer calls ConnectionCheck to
 * reconnect and re-authorize, and Authorize obtains the Token used in later request objects.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AustinHarris.JsonRpc;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using State = WebSocketSharp.WebSocketState;
using WebSocket = WebSocketSharp.WebSocket;

namespace Resto.Front.Plugins.Brilenor.Web_Socket
{
    /// <summary>
    /// A process-wide instance is reached through GetInstance or replaced through GetNewInstance.
    /// The constructor is public, and each call starts its own connection, timer and authorization.
    /// </summary>
    public class Tseh85WebSocket
    {
        /// <summary>
        /// Static, so it holds whatever any instance wrote last. Send refuses to send while it is
        /// false; StartWs, ConnectionCheck, GetClientInfo and Authorize set it.
        /// </summary>
        public static bool IsConnected;
        /// <summary>
        /// Taken only by GetInstance when it creates the first instance.
        /// </summary>
        private static object _lock = new object();
        private static Tseh85WebSocket _instance;
        private readonly string _url = Properties.Settings.Default.WebSocketUrl;
        /// <summary>
        /// The setting is in seconds and is kept here in milliseconds for the timer, so 30 becomes
        /// 30000. GetCallBackData reads the setting in seconds directly.
        /// </summary>
        private readonly int _timerCallBackTimeOut = Properties.Settings.Default.WebSocketCallBackTimeOut * 1000;
        /// <summary>
        /// Zero means UpdateNomenclature sends all products in one request; any other value is the
        /// chunk size.
        /// </summary>
        private readonly int _productsCountInRequest = Properties.Settings.Default.ProductsCountInRequest;
        private WebSocket _ws;
        /// <summary>
        /// Static, so a new instance's constructor overwrites the previous instance's timer.
        /// GetNewInstance disposes the old one first.
        /// </summary>
        private static Timer _checkConnection;
        /// <summary>
        /// Filled by Authorize and passed into each later request object. It stays null on a
        /// connected instance that received no token.
        /// </summary>
        public string Token;

        public Tseh85WebSocket()
        {
            PluginContext.Log.Info("Configuring WebSocket...");
            // Created before StartWs because StartWs calls Change on it when the first connect
            // fails. The first tick comes after 120000 ms unless that call shortens it, then every
            // _timerCallBackTimeOut ms.
            _checkConnection = new Timer(ConnectionCheck, null, 120000, _timerCallBackTimeOut);
            _ws = new WebSocket(_url);
            StartWs();
            // Authorize blocks until its reply arrives or the callback timeout passes, so
            // construction can take that long.
            if (IsConnected) Authorize();
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once an instance exists. The inner
        /// test stops two threads that both saw null from each building a connection.
        /// </summary>
        public static Tseh85WebSocket GetInstance()
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new Tseh85WebSocket();
                }
            }

            return _instance;
        }

        /// <summary>
        /// Closes the current socket and stops the shared timer, then builds a fresh instance that
        /// reconnects and re-authorizes. ConnectionCheck uses it after a reconnect throws.
        /// </summary>
        public static Tseh85WebSocket GetNewInstance()
        {
            if (_instance != null)
            {
                _instance._ws.Close();
                _checkConnection.Dispose();
            }

            _instance = new Tseh85WebSocket();
            return _instance;
        }

        public void StopWs()
        {
            // Closes only when the static flag says connected, and changes neither IsConnected nor
            // the timer.
            if (IsConnected) _ws.Close();
        }

        public void StartWs()
        {
            try
            {
                // Each call attaches another copy of both handlers; in the shown code it runs only
                // from the constructor.
                _ws.Connect();
                _ws.OnMessage += (sender, e) =>
                {
                    // Messages with a "method" member are calls from the service and are answered
                    // through the JSON-RPC processor; everything else is treated as a reply to one
                    // of our own requests.
                    if (JObject.Parse(e.Data)["method"] != null)
                    {
                        var id = Guid.NewGuid();
                        PluginContext.Log.Info("\n ************************************** \n " +
                                               Properties.Settings.Default.WebSocketServiceName +
                                               "=>IIKO : \n ************************************** \n " + e.Data +
                                               "\n ************************************** \n ");
                        // Blocks the message handler until the registered RPC method finishes,
                        // with the Guid passed as the call's context argument. The answer goes
                        // back as UTF-8 bytes only if the socket is still open; otherwise it is
                        // dropped.
                        var results = JsonRpcProcessor.Process(e.Data, id).Result;
                        var res = System.Text.Encoding.UTF8.GetBytes(results);
                        PluginContext.Log.Info("\n ************************************** \n " +
                                               "IIKO=>" + Properties.Settings.Default.WebSocketServiceName +
                                               " : \n ************************************** \n " + results +
                                               "\n ************************************** \n ");
                        if (_ws.ReadyState == State.Open) _ws.Send(res);
                    }
                    else
                    {
                        PluginContext.Log.Info("\n ************************************** \n " +
                                               Properties.Settings.Default.WebSocketServiceName +
                                               "=>IIKO : \n ************************************** \n " + e.Data +
                                               "\n ************************************** \n ");
                        var jObject = JObject.Parse(e.Data);
                        // A reply without an "id" field throws here, and the exception is caught by
                        // the handler's caller rather than by the try block below. An error reply
                        // without a result is stored as a null result, so its caller stops waiting.
                        var callBackData = jObject["result"]?.Value<object>();
                        var guid = jObject["id"].Value<string>();
                        ErrorResponseObj errMessage = null;
                        try
                        {
                            // A reply with no usable "error" member makes this expression throw,
                            // so it lands in the catch as a warning even on success. An error
                            // object with a message is also shown through AddWarningMessage.
                            errMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseObj>(jObject["error"].Value<object>()
                                .ToString());
                            if (errMessage != null)
                            {
                                PluginContext.Operations.AddWarningMessage(errMessage.Message);
                            }
                        }
                        catch (Exception exception)
                        {
                            PluginContext.Log.Warn($"{exception}");
                        }


                        PluginContext.Log.Info($"Try adding callback to list - {guid}");
                        // Stores the reply, then checks it is present. It retries up to 10 times
                        // with a 100 ms pause between attempts and none before the first, so at
                        // most about 900 ms is spent sleeping.
                        var tryingCounter = 0;
                        bool isAdded;
                        do
                        {
                            if (tryingCounter > 0)
                                Thread.Sleep(100);
                            tryingCounter++;
                            // The id must parse as a Guid, or this throws. The result is stored in
                            // string form, or as null when absent.
                            Tseh85Plugin.CallBackDataList.AddOrUpdate(Guid.Parse(guid), callBackData?.ToString());
                            isAdded = Tseh85Plugin.CallBackDataList.Contains(Guid.Parse(guid));
                        } while (isAdded == false && tryingCounter < 10);

                        if (isAdded)
                            PluginContext.Log.Info($"Added callback to list[{tryingCounter}] - {guid}");
                        else
                            PluginContext.Log.Info($"Cannot added callback to list[{tryingCounter}]");
                    }
                };
                // Errors are only logged; reconnection is left to ConnectionCheck and to the
                // on-demand path in GetClientInfo.
                _ws.OnError += (sender, e) => { PluginContext.Log.Error("Error WebSocket " + e.Message); };

                if (_ws.IsAlive)
                {
                    PluginContext.Log.Info("Connection established");
                    IsConnected = true;
                }
                else
                {
                    PluginContext.Log.Warn("Can't connect to websocket " + _url);
                    // After a failed first connect, both the due time and the period become half
                    // the timeout, so a 30 s setting gives a check every 15000 ms.
                    _checkConnection.Change(_timerCallBackTimeOut / 2, _timerCallBackTimeOut / 2);
                    IsConnected = false;
                }
            }
            catch (Exception e)
            {
                // Failures from Connect or IsAlive are only logged, and IsConnected keeps its
                // earlier value.
                PluginContext.Log.Error($"Error WebSocket {e}");
            }
        }

        /// <summary>
        /// Timer callback that inspects the current singleton's socket, not necessarily this
        /// instance's. It reconnects that socket in place when it is dead and re-authorizes on
        /// success. A failed reconnect leaves IsConnected false for the next tick.
        /// </summary>
        public void ConnectionCheck(object obj = null)
        {
            try
            {
                var socket = _instance._ws;
                if (socket.IsAlive == false)
                {
                    IsConnected = false;
                    PluginContext.Log.Info("Connection status to websocket: \'" + _url + "\'  = LOST");
                    PluginContext.Log.Info("Trying to reconnect...");
                    socket.Connect();
                    if (socket.IsAlive)
                    {
                        PluginContext.Log.Info("Connection restored!");
                        IsConnected = true;
                        Authorize();
                    }
                }
                else
                {
                    PluginContext.Log.Info("Connection status to websocket: \'" + _url + "\' = OK");
                    // Also restores the flag when the socket is alive but the flag was cleared
                    // elsewhere.
                    IsConnected = true;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error in connection recovery {e}");
                IsConnected = false;
                // Any exception abandons the socket. A new instance is built, connected,
                // authorized and published to Tseh85Plugin.WebSocket; this disposes the timer
                // running this callback and starts a new one.
                Tseh85Plugin.WebSocket = GetNewInstance();
            }
        }

        /// <summary>
        /// Logs the host restaurant, group, terminal and terminal settings, then requests a token
        /// for a terminal group.
        /// </summary>
        private void Authorize()
        {
            var host = PluginContext.Operations.GetHostRestaurant();
            PluginContext.Log.Info("Host Restourant: name - " + host.Name + ", legal name - " + host.LegalName +
                                   ", company(license) name - " + host.CompanyName);

            var hostTerminalGroup = PluginContext.Operations.GetHostTerminalsGroup();
            PluginContext.Log.Info(
                $"Host Group:{hostTerminalGroup.Name} ([ID FROM CONFIG] {Properties.Settings.Default.HostGroupId} | [ID FROM IIKO] {hostTerminalGroup.Id})");

            var hostTerminal = PluginContext.Operations.GetHostTerminal();
            PluginContext.Log.Info($"Host Terminal: {hostTerminal.Name}({hostTerminal.Id})");

            var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            PluginContext.Log.Info("Host Terminal settings:\n" +
                                   Newtonsoft.Json.JsonConvert.SerializeObject(hostTerminalSettings));
            PluginContext.Log.Info("Try authorizing in webSoket...");

            Guid groupId;
            // A non-empty HostGroupId setting overrides the group id the front reports.
            if (Properties.Settings.Default.HostGroupId != Guid.Empty)
                groupId = Properties.Settings.Default.HostGroupId;
            else
                groupId = hostTerminalGroup.Id;

            // Sent with full logging. The call blocks on the reply for up to the callback timeout.
            var messageId = Send(
                "Authorize",
                new AuthorizeObjToSend(groupId),
                true);
            var callBackData = GetCallBackData(messageId).Result;

            // A reply sets Token and marks the connection usable. A reply without a token field
            // leaves Token null.
            if (!string.IsNullOrEmpty(callBackData))
            {
                Token = Newtonsoft.Json.JsonConvert.DeserializeObject<StatusResponseObj>(callBackData).Token;
                IsConnected = true;
                PluginContext.Log.Info("Authorized");
            }

            // With no token, a connected instance returns and Token keeps its earlier value, which
            // is null on a fresh instance. Otherwise the error is logged and Token becomes the
            // empty string.
            if (string.IsNullOrEmpty(Token))
            {
                if (IsConnected) return;
                PluginContext.Log.Error("Cannot get token.");
                Token = string.Empty;
            }
        }

        /// <summary>
        /// Sends, and returns null on Guid.Empty, meaning not connected or the send failed. It then
        /// blocks on GetCallBackData and deserializes the reply; an empty reply or a timeout also
        /// yields null.
        /// </summary>
        public StatusResponseObj RegisterNewClient(string phone, string cardNumber)
        {
            var objToSend = new RegisterNewClientObjToSend(Token, phone, cardNumber);
            var messageId = Send("RegisterNewClient", objToSend);

            if (messageId == Guid.Empty) return null;

            var callBackData = GetCallBackData(messageId).Result;

            if (!string.IsNullOrEmpty(callBackData))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<StatusResponseObj>(callBackData);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as RegisterNewClient, carrying the client id and the old and new card
        /// numbers.
        /// </summary>
        public StatusResponseObj ReplaceClientCard(string clientId, string oldCardNumber, string newCardNumber)
        {
            var objToSend = new ReplaceClientCardObjToSend(Token, clientId, oldCardNumber, newCardNumber);
            var messageId = Send("ReplaceClientCard", objToSend);

            if (messageId == Guid.Empty) return null;

            var callBackData = GetCallBackData(messageId).Result;

            if (!string.IsNullOrEmpty(callBackData))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<StatusResponseObj>(callBackData);
            }

            return null;
        }

        /// <summary>
        /// Sends the product list, whole or in chunks, then the stop list through
        /// RemainingAmountsChanged. GetCallBackData is started but not awaited, so requests go out
        /// back to back. The polling tasks collect and remove each reply later.
        /// </summary>
        public void UpdateNomenclature()
        {
            var messageId = Guid.Empty;
            if (_productsCountInRequest == 0)
            {
                // Send all products in one request                
                PluginContext.Log.Info("Sending all products.");
                var objToSend = new NomenclatureObjToSend(Token);
                messageId = Send("UpdateNomenclature", objToSend,
                    Properties.Settings.Default.WebSocketFullLogging);
                // A failed send shows an error message and returns before the stop list is sent.
                if (messageId == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось отправить номенклатуру, ошибка связи с веб-сокетом(обратитесь в службу поддержки)!");
                    return;
                }

                GetCallBackData(messageId);
            }
            else
            {
                // Send products parts
                var count = Nomenclature.ProductsList.Count / _productsCountInRequest;
                // Rounds the chunk count up: 25 products in chunks of 10 give 2, and 25 > 20 makes
                // it 3. An empty list gives 0 chunks, so only the stop list is sent.
                if (Nomenclature.ProductsList.Count > count * _productsCountInRequest)
                    count++;
                var skipProds = 0;
                for (var i = 1; i <= count; i++)
                {
                    var takeProds = _productsCountInRequest;
                    // The last chunk takes the remainder, 25 - (3 - 1) * 10 = 5. When the count
                    // divides evenly, the last chunk is full.
                    if (i == count)
                        takeProds = Nomenclature.ProductsList.Count - (count - 1) * _productsCountInRequest;

                    PluginContext.Log.Info($"Sending {takeProds} products.");
                    var objToSend = new NomenclatureObjToSend(Token,
                        Nomenclature.ProductsList.Skip(skipProds).Take(takeProds).ToList());
                    messageId = Send("UpdateNomenclature", objToSend,
                        Properties.Settings.Default.WebSocketFullLogging);
                    // Stops at the first failed chunk. Chunks already sent stay sent, and the stop
                    // list is skipped.
                    if (messageId == Guid.Empty)
                    {
                        PluginContext.Operations.AddErrorMessage("Не удалось отправить номенклатуру, ошибка связи с веб-сокетом(обратитесь в службу поддержки)!");
                        return;
                    }

                    skipProds += takeProds;
                    GetCallBackData(messageId);
                }
            }

            RemainingAmountsChanged();
        }

        /// <summary>
        /// Sends stop-list entries and does not wait for their reply. Without an argument, it adds
        /// every product in Nomenclature.ProductsList whose selling the front restricts, each with
        /// the flag false.
        /// </summary>
        public void RemainingAmountsChanged(System.Collections.Generic.List<StopListProduct> products = null)
        {
            if (products == null)
            {
                products = new System.Collections.Generic.List<StopListProduct>();
                var cafeProducts = Nomenclature.ProductsList;
                foreach (var product in cafeProducts)
                    if (PluginContext.Operations.IsProductSellingRestricted(
                        PluginContext.Operations.GetProductById((Guid)product.Id)))
                        products.Add(new StopListProduct((Guid)product.Id, false));
            }

            // An empty list is only logged, never sent.
            if (products.Count > 0)
            {
                var objToSend = new StopListObjToSend(Token, products);
                var messageId = Send("RemainingAmountsChanged", objToSend);

                if (messageId == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось отправить стоп-лист, ошибка связи с веб-сокетом(обратитесь в службу поддержки)!");
                    return;
                }
                
            }
            else
                PluginContext.Log.Warn("RemainingAmountsChanged not sent products count is 0");
        }
  
        /// <summary>
        /// Unlike the other calls, reconnects and re-authorizes on demand when the singleton's
        /// socket is dead. It shows an error message and returns null when that fails.
        /// </summary>
        public ClientInfoObj GetClientInfo(string clientId)
        {
            var socket = _instance._ws;
            if (socket.IsAlive == false)
            {
                PluginContext.Log.Info("Trying to reconnect from GetClientInfo...");
                socket.Connect();
                if (socket.IsAlive)
                {
                    PluginContext.Log.Info("Connection restored!");
                    IsConnected = true;
                    Authorize();
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage("Нет связи с веб-сокетом(обратитесь в службу поддержки)!");
                    return null;
                }
            }

            var objToSend = new ClientIdObjToSend(Token, clientId);
            var messageId = Send("GetClientInfo", objToSend);

            // Guid.Empty also covers IsConnected being false, since Send checks the flag rather
            // than the socket.
            if (messageId == Guid.Empty)
            {
                PluginContext.Operations.AddErrorMessage("Ошибка связи с веб-сокетом(обратитесь в службу поддержки)!");
                return null;
            }

            var callBackData = GetCallBackData(messageId).Result;

            if (!string.IsNullOrEmpty(callBackData))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ClientInfoObj>(callBackData);
            }

            return null;
        }

        /// <summary>
        /// Builds the request from the checkin's client id, points to spend and order flag, then
        /// delegates to the overload below.
        /// </summary>
        public PurchaseObj AddPurchase(OrderCheckin checkin, Resto.Front.Api.Data.Orders.IOrder order)
        {
            var purchaseObjToSend = new PurchaseObjToSend(Token, checkin.ClientInfo.Id, order, checkin.PointsToSpend,
                checkin.ClientInfo.OrderFlag);

            return AddPurchase(purchaseObjToSend);
        }

        /// <summary>
        /// On a first attempt, a reply with a non-zero Result is queued in
        /// Tseh85Plugin.FailedRequests and reported as null. With reSent true the response is
        /// returned whatever its Result, so a resend is not queued again. Exceptions end as null.
        /// </summary>
        public PurchaseObj AddPurchase(PurchaseObjToSend purchaseObjToSend, bool reSent = false)
        {
            try
            {
                var messageId = Send("AddPurchase", purchaseObjToSend);

                if (messageId == Guid.Empty)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось отправить инф о заказе, ошибка связи с веб-сокетом(обратитесь в службу поддержки)!");
                    return null;
                }

                var callBackData = GetCallBackData(messageId).Result;

                if (!string.IsNullOrEmpty(callBackData))
                {
                    var response = Newtonsoft.Json.JsonConvert.DeserializeObject<PurchaseObj>(callBackData);

                    if (response.Result != 0 && !reSent)
                    {
                        Tseh85Plugin.FailedRequests.Add(purchaseObjToSend);
                        return null;
                    }

                    return response;
                }

                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got error in AddPurchase", e);
                return null;
            }
        }


        /// <summary>
        /// Same payload as AddPurchase under the "CheckPurchase" method. The raw reply is logged
        /// before deserialization, and failures are not queued.
        /// </summary>
        public PurchaseObj CheckPurchase(OrderCheckin checkin, Resto.Front.Api.Data.Orders.IOrder order)
        {
            var objToSend = new PurchaseObjToSend(Token, checkin.ClientInfo.Id, order, checkin.PointsToSpend,
                checkin.ClientInfo.OrderFlag);
            var messageId = Send("CheckPurchase", objToSend);

            if (messageId == Guid.Empty) return null;

            var callBackData = GetCallBackData(messageId).Result;
            PluginContext.Log.Info(callBackData);
            if (!string.IsNullOrEmpty(callBackData))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<PurchaseObj>(callBackData);
            }

            return null;
        }

        /// <summary>
        /// Returns an empty PurchaseObj rather than null when sending fails or no reply arrives.
        /// </summary>
        public PurchaseObj CancelPurchase(string clientId)
        {
            var objToSend = new ClientIdObjToSend(Token, clientId);
            var messageId = Send("CancelPurchase", objToSend);

            if (messageId == Guid.Empty) return new PurchaseObj();

            var callBackData = GetCallBackData(messageId).Result;
            if (!string.IsNullOrEmpty(callBackData))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<PurchaseObj>(callBackData);
            }

            return new PurchaseObj();
        }

        /// <summary>
        /// Returns Guid.Empty without sending when IsConnected is false or anything throws;
        /// otherwise it returns the request's Id. OnMessage stores the reply under its "id", and
        /// GetCallBackData looks it up by this Guid. With isFullLogging false, only the method and
        /// id are logged, not the JSON.
        /// </summary>
        private Guid Send<T>(string method, T objToSend, bool isFullLogging = true)
        {
            try
            {
                if (!IsConnected) return Guid.Empty;
                _ws.Connect();

                var objRequest = new RpcRequestConstructor<T>(method, objToSend);

                if (isFullLogging)
                    PluginContext.Log.Info("\n ************************************** \n " + "IIKO=>" +
                                           Properties.Settings.Default.WebSocketServiceName + " " + method + ": \n " +
                                           objRequest.ReadyJson + " \n ************************************** \n ");
                else
                    PluginContext.Log.Info("\n ************************************** \n " +
                                           $"IIKO=>{Properties.Settings.Default.WebSocketServiceName} {method}, requestId: {objRequest.Id}" +
                                           "\n ************************************** \n ");

                _ws.Send(objRequest.ReadyJson);
                return objRequest.Id;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got error in Send:", e);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Polls Tseh85Plugin.CallBackDataList once a second for the reply keyed by guid and
        /// removes it when found. The first check comes after 1 s; the loop ends once
        /// WebSocketCallBackTimeOut seconds have passed, so 30 gives about 30 checks. Returns null
        /// on timeout, on an empty stored reply, or on error.
        /// </summary>
        private async Task<string> GetCallBackData(Guid guid)
        {
            try
            {
                var startRequestTime = DateTime.Now;
                var callBackData = string.Empty;
                do
                {
                    try
                    {
                        // An error inside one poll is logged, and polling continues until the
                        // timeout.
                        await Task.Delay(1000);

                        if (Tseh85Plugin.CallBackDataList.TryGetById(guid, out callBackData))
                        {
                            PluginContext.Log.Info($"Callback {guid} received");
                            Tseh85Plugin.CallBackDataList.Remove(guid);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"In DoWhile CallBackData: {e}");
                    }
                } while (string.IsNullOrEmpty(callBackData) &&
                         startRequestTime.AddSeconds(Properties.Settings.Default.WebSocketCallBackTimeOut) >
                         DateTime.Now);


                if (string.IsNullOrEmpty(callBackData))
                {
                    PluginContext.Log.Error("WARNING: CallBackData is null");
                    return null;
                }

                return callBackData;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
                return null;
            }
        }
    }
}
