// Replacement of the loyalty service: its two transports on one port. The web API under /api/,
// the terminal's WebSocket (JSON-RPC 2.0 both ways) at /ws, POST /rpc/{method} to call the
// connected terminal from a shell, and GET /state to read the service's state.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace LoyaltyServer
{
    public class LoyaltyHost : IDisposable
    {
        private readonly HttpServer _server;
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingCalls = new ConcurrentDictionary<string, TaskCompletionSource<string>>();

        public LoyaltyHost(int port, string seedPath)
        {
            Service = new LoyaltyService(seedPath);
            _server = new HttpServer(IPAddress.Loopback, port);
            _server.OnGet += (s, e) => Handle(e, HandleGet);
            _server.OnPost += (s, e) => Handle(e, HandlePost);
            _server.AddWebSocketService<TerminalSession>("/ws", session => session.Host = this);
            _server.Start();
        }

        public LoyaltyService Service { get; }
        public TimeSpan CallTimeout { get; set; } = TimeSpan.FromSeconds(120);

        public void Dispose() => _server.Stop();

        private static void Handle(HttpRequestEventArgs e, Func<string, string, HttpRequestEventArgs, (int Status, string Body)> handler)
        {
            var path = e.Request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(e.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Console.WriteLine($"HTTP {e.Request.HttpMethod} {path}");
            (int Status, string Body) answer;
            try { answer = handler(path, body, e); }
            catch (Exception ex) { answer = (400, JsonConvert.SerializeObject(new { Result = 1, ErrorMessage = ex.Message })); }
            var bytes = Encoding.UTF8.GetBytes(answer.Body ?? "");
            e.Response.StatusCode = answer.Status;
            e.Response.KeepAlive = false;
            e.Response.ContentType = "application/json; charset=utf-8";
            e.Response.ContentLength64 = bytes.Length;
            e.Response.OutputStream.Write(bytes, 0, bytes.Length);
            e.Response.Close();
        }

        private (int, string) HandleGet(string path, string body, HttpRequestEventArgs e)
        {
            if (path == "/state") return (200, Service.StateJson());
            if (!IsAuthorized(e)) return (401, "");
            if (path.EndsWith("/cashdesk/client/info"))
            {
                var guest = Service.FindByCard(e.Request.QueryString["ClientGUID"]);
                return guest == null ? (400, Response(1, "Гость не найден")) : (200, ApiInfo(guest).ToString());
            }
            return (404, "");
        }

        private (int, string) HandlePost(string path, string body, HttpRequestEventArgs e)
        {
            if (path.StartsWith("/rpc/")) return CallTerminal(path.Substring(5), body);
            var data = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            if (path.EndsWith("/AuthenticateIIKO"))
            {
                var token = Service.Authorize((string)data["ClientID"], (string)data["ClientSecret"]);
                if (token == null) return (401, "");
                e.Response.Headers.Add("Token", token);
                return (200, "");
            }
            if (!IsAuthorized(e)) return (401, "");
            var query = e.Request.QueryString;
            if (path.EndsWith("/cashdesk/shops/set"))
            {
                Service.SetShop((string)data["GUID"], (string)data["Name"]);
                return (200, Response(0, null));
            }
            if (path.EndsWith("/cashdesk/client/card/new"))
                return (200, Response(Service.RegisterCard(query["Phone"], query["CardGUID"])));
            if (path.EndsWith("/cashdesk/client/card/change"))
                return (200, Response(Service.ReplaceCard(null, query["OldCardNumber"], query["NewCardGUID"])));
            if (path.EndsWith("/cashdesk/products/add"))
            {
                Service.AddToMenu(((JArray)data["Products"] ?? new JArray()).Select(p => ((string)p["Code"], (string)p["Name"])));
                return (200, Response(0, null));
            }
            if (path.EndsWith("/cashdesk/purchase/check")) return (200, ApiCheck(Service.Check(ApiPurchase(data))));
            if (path.EndsWith("/cashdesk/purchase/add")) return (200, ApiCheck(Service.Add(ApiPurchase(data))));
            if (path.EndsWith("/cashdesk/purchase/cancel")) return (200, ApiCheck(Service.Cancel((string)data["ClientGUID"])));
            return (404, "");
        }

        private bool IsAuthorized(HttpRequestEventArgs e) => Service.IsValidToken(e.Request.Headers["Token"]);

        private static string Response(string error) => Response(error == null ? 0 : 1, error);

        private static string Response(int result, string error) =>
            JsonConvert.SerializeObject(new { Result = result, ErrorMessage = error });

        private static PurchaseRequest ApiPurchase(JObject data) => new PurchaseRequest
        {
            ClientId = (string)data["ClientGUID"],
            Price = (decimal?)data["Price"] ?? 0,
            Points = (int?)data["Points"] ?? 0,
            Products = ((JArray)data["Products"] ?? new JArray()).Select(p => ((string)p["Code"], (string)p["Name"])).ToList()
        };

        private static string ApiCheck(CheckResult result) => JsonConvert.SerializeObject(new
        {
            result.Result,
            result.ErrorMessage,
            ErrorProducts = result.ErrorProducts.Select(p => new { Code = p.Key, p.Message }),
            result.EmployeePrice
        });

        /// <summary>The guest in the web API's shape: the app cart's modifiers go under "Products".</summary>
        private static JObject ApiInfo(Guest guest)
        {
            var info = ClientInfo(guest);
            var result = new JObject
            {
                ["ClientGUID"] = info["id"], ["TypeProductList"] = info["orderType"], ["Products"] = info["products"],
                ["PaidCart"] = info["paidCart"], ["PaidPoints"] = info["paidPoints"], ["OrderFlag"] = info["orderFlag"],
                ["Points"] = info["points"], ["Name"] = info["name"], ["DateOfBirth"] = info["dateOfBirth"], ["Phone"] = info["phone"],
                ["Email"] = info["email"], ["Type"] = info["type"], ["Discount"] = info["discount"], ["Limit"] = info["limit"],
                ["GreenMode"] = info["greenMode"]
            };
            foreach (var product in result["Products"].OfType<JObject>())
            {
                product["Products"] = product["modifiers"];
                product.Remove("modifiers");
            }
            return result;
        }

        /// <summary>The guest in the WebSocket's shape.</summary>
        private static JObject ClientInfo(Guest guest) => new JObject
        {
            ["id"] = guest.Id, ["name"] = guest.Name, ["phone"] = guest.Phone, ["email"] = guest.Email,
            ["dateOfBirth"] = guest.DateOfBirth, ["points"] = guest.Points, ["type"] = guest.Type,
            ["discount"] = guest.Discount, ["limit"] = guest.Limit, ["greenMode"] = guest.GreenMode,
            ["orderType"] = guest.Order?.OrderType ?? 0, ["products"] = guest.Order?.Products.DeepClone() ?? new JArray(),
            ["paidCart"] = guest.Order?.PaidCart, ["paidPoints"] = guest.Order?.PaidPoints, ["orderFlag"] = guest.Order?.OrderFlag
        };

        /// <summary>Sends a JSON-RPC call to the connected terminal and waits for its answer.</summary>
        private (int, string) CallTerminal(string method, string paramsJson)
        {
            var sessions = _server.WebSocketServices["/ws"].Sessions;
            var session = sessions.Sessions.LastOrDefault();
            if (session == null) return (503, JsonConvert.SerializeObject(new { error = "No terminal is connected." }));
            var id = Guid.NewGuid().ToString();
            var call = new JObject
            {
                ["jsonrpc"] = "2.0", ["method"] = method,
                ["params"] = string.IsNullOrWhiteSpace(paramsJson) ? new JObject() : JToken.Parse(paramsJson), ["id"] = id
            };
            var pending = new TaskCompletionSource<string>();
            _pendingCalls[id] = pending;
            try
            {
                sessions.SendTo(call.ToString(Formatting.None), session.ID);
                return pending.Task.Wait(CallTimeout)
                    ? (200, pending.Task.Result)
                    : (504, JsonConvert.SerializeObject(new { error = "The terminal did not answer in time." }));
            }
            finally
            {
                _pendingCalls.TryRemove(id, out _);
            }
        }

        /// <summary>Takes a message from the terminal: the answer to a call of ours, or a call to the service.</summary>
        internal string OnTerminalMessage(string text)
        {
            var message = JObject.Parse(text);
            var id = (string)message["id"];
            if (message["method"] == null)
            {
                if (id != null && _pendingCalls.TryGetValue(id, out var pending)) pending.TrySetResult(text);
                return null;
            }
            JToken result;
            try { result = Call((string)message["method"], message["params"] as JObject ?? new JObject()); }
            catch (Exception ex) { result = Status(400, ex.Message); }
            return new JObject { ["jsonrpc"] = "2.0", ["result"] = result, ["id"] = id }.ToString(Formatting.None);
        }

        private JToken Call(string name, JObject data)
        {
            if (name == "Authorize")
            {
                var token = Service.Authorize((string)data["clientID"], (string)data["clientSecret"]);
                return token == null ? Status(401, "Неверные данные для входа") : new JObject { ["status"] = 200, ["token"] = token };
            }
            if (!Service.IsValidToken((string)data["token"]))
                return name == "GetClientInfo" ? JValue.CreateNull()
                    : name.EndsWith("Purchase") ? JToken.FromObject(new { Result = 1, ErrorMessage = "Нет авторизации" }) : Status(401, "Нет авторизации");
            switch (name)
            {
                case "GetClientInfo":
                    var guest = Service.FindByCard((string)data["clientId"]);
                    return guest == null ? JValue.CreateNull() : ClientInfo(guest);
                case "RegisterNewClient":
                    return StatusOf(Service.RegisterCard((string)data["phone"], (string)data["cardNumber"]));
                case "ReplaceClientCard":
                    return StatusOf(Service.ReplaceCard((string)data["clientId"], (string)data["oldCardNumber"], (string)data["newCardNumber"]));
                case "UpdateNomenclature":
                    Service.AddToMenu(((JArray)data["products"] ?? new JArray()).Select(p => ((string)p["id"], (string)p["name"])));
                    return Status(200, null);
                case "RemainingAmountsChanged":
                    Service.UpdateStopList(((JArray)data["products"] ?? new JArray()).Select(p => ((string)p["id"], (bool)p["allowedForSale"])));
                    return Status(200, null);
                case "CheckPurchase":
                    return SocketCheck(Service.Check(SocketPurchase(data)));
                case "AddPurchase":
                    return SocketCheck(Service.Add(SocketPurchase(data)));
                case "CancelPurchase":
                    return SocketCheck(Service.Cancel((string)data["clientId"]));
                default:
                    return Status(404, "Неизвестный вызов " + name);
            }
        }

        private static JObject Status(int status, string message) => new JObject { ["status"] = status, ["message"] = message };

        private static JObject StatusOf(string error) => error == null ? Status(200, null) : Status(409, error);

        private static PurchaseRequest SocketPurchase(JObject data) => new PurchaseRequest
        {
            ClientId = (string)data["clientId"],
            Price = (decimal?)data["price"] ?? 0,
            Points = (int?)data["points"] ?? 0,
            Products = ((JArray)data["products"] ?? new JArray()).Select(p => ((string)p["id"], (string)p["name"])).ToList()
        };

        private static JObject SocketCheck(CheckResult result) => JObject.FromObject(new
        {
            result.Result,
            result.ErrorMessage,
            errorProducts = result.ErrorProducts.Select(p => new { id = p.Key, message = p.Message }),
            employeePrice = result.EmployeePrice
        });

        private sealed class TerminalSession : WebSocketBehavior
        {
            public LoyaltyHost Host { get; set; }

            protected override void OnMessage(MessageEventArgs e)
            {
                var text = e.IsBinary ? Encoding.UTF8.GetString(e.RawData) : e.Data;
                Console.WriteLine("WS <= " + text);
                var answer = Host.OnTerminalMessage(text);
                if (answer == null) return;
                Console.WriteLine("WS => " + answer);
                Send(answer);
            }
        }
    }
}
