/*
 * Adds four buttons to the front-office host and runs their handlers: one exports the product
 * list, one registers a loyalty card for a phone number, one replaces an old magnetic card with a
 * QR card, and one copies a cached check-in into the open order. Card registration and replacement
 * share one scan wait. The handler subscribes ChangeCurrentQr to the keyboard listener and blocks
 * for up to ten seconds on an auto-reset event, then reads the QR that the event handler stored.
 * Each server call goes through the web socket or the web API client, chosen by
 * Tseh85Plugin.IsWorksViaWebSocket. Connection and API failures become host error messages.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using Devices.KeyHook;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.UI;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;

namespace Resto.Front.Plugins.Brilenor
{
    /// <summary>
    /// Добавление кнопок
    /// </summary>
    internal class Buttons : IDisposable
    {
        /// <summary>
        /// Holds the registrations returned by the AddButton calls in the constructor.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        private readonly KeyboardListener _keyboardListener;
        /// <summary>
        /// Set by ChangeCurrentQr once a valid QR is read. Because it auto-resets, a successful
        /// WaitOne consumes the signal, so the next wait needs a new scan.
        /// </summary>
        private readonly AutoResetEvent _qrReceived;
        /// <summary>
        /// Last accepted QR, upper-cased. It is written from the listener's event and read by the
        /// waiting handler after WaitOne returns, and it is set to null on timeout.
        /// </summary>
        private string _qrCode;
        /// <summary>
        /// Scan timeout shared by both card flows.
        /// </summary>
        private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used by ReplaceOldCard to read the old card through the card slider.
        /// </summary>
        private readonly ExtendedInputDialogSettings _cardInputSettings = new ExtendedInputDialogSettings();
        /// <summary>
        /// Used by RegisterNewCard for the phone number entry tab.
        /// </summary>
        private readonly ExtendedInputDialogSettings _phoneInputSettings = new ExtendedInputDialogSettings();
        private readonly ExtendedInputDialogSettings _barcodeInputSettings = new ExtendedInputDialogSettings();

        /// <summary>
        /// The listener is only stored here; ChangeCurrentQr is attached to it just for the length
        /// of a scan wait.
        /// </summary>
        public Buttons(KeyboardListener keyboardListener)
        {
            _keyboardListener = keyboardListener;
            // Starts unsignalled, so the first wait blocks until a scan arrives.
            _qrReceived = new AutoResetEvent(false);

            _cardInputSettings.EnableCardSlider = true;
            _phoneInputSettings.EnablePhone = true;
            _phoneInputSettings.TabTitlePhone = "Цех85";
            _barcodeInputSettings.EnableBarcode = true;
            _barcodeInputSettings.TabTitleBarcode = "Цех85";

            // The first three buttons go to the plugins menu and receive the view manager and
            // printer. The fourth goes to the order edit screen and receives the order, the
            // operation service and the view manager.
            _subscriptions = new CompositeDisposable(
                PluginContext.Operations
                    .AddButtonToPluginsMenu("Цех85: Выгрузка номенклатуры", SyncNomenclature),
                PluginContext.Operations
                    .AddButtonToPluginsMenu("Цех85: Регистрация нового клиента", RegisterNewCard),
                PluginContext.Operations
                    .AddButtonToPluginsMenu("Цех85: Замена карты", ReplaceOldCard),
                PluginContext.Operations.AddButtonToOrderEditScreen("Цех85: Перенести в заказ", TransferFromCheckinToOrder)
            );
        }

        /// <summary>
        /// Disposing removes the four buttons added in the constructor and releases the scan wait.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
            _qrReceived.Dispose();
        }

        public void SyncNomenclature((IViewManager manager, IReceiptPrinter printer) obj)
        {
            // Stores the terminal group's price category in a static field before either branch
            // runs.
            Tseh85Plugin.PriceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;
            if (Tseh85Plugin.IsWorksViaWebSocket)
            {
                // Socket branch: CollectLists is called before UpdateNomenclature. Any exception
                // from the update is logged and followed by a ConnectionCheck call instead of a
                // user message.
                Nomenclature.CollectLists();
                try
                {
                    Tseh85Plugin.WebSocket.UpdateNomenclature();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                    Tseh85Plugin.WebSocket.ConnectionCheck();
                }
            }
            else
            {
                // Web API branch: builds the list from the visible products plus the product
                // behind every simple and group modifier they offer.
                var products = PluginContext.Operations.GetVisibleProducts();
                // Iterates a ToList snapshot because products is appended to inside the loop, and
                // enumerating it directly would break the enumerator. Modifier products added here
                // are not themselves scanned for further modifiers.
                foreach (var currentProduct in products.ToList())
                {
                    foreach (var mod in PluginContext.Operations.GetSimpleModifiers(currentProduct))
                    {
                        // Checks duplicates by Id. If products A and B both offer modifier M, M is
                        // added while A is processed and skipped for B.
                        if (products.Any(prod => prod.Id == mod.Product.Id) == false) products.Add(mod.Product);
                    }

                    // Group modifiers are flattened through their Items, so each child product
                    // gets the same duplicate check.
                    foreach (var mod in PluginContext.Operations.GetGroupModifiers(currentProduct)
                                 .SelectMany(item => item.Items))
                    {
                        if (products.Any(prod => prod.Id == mod.Product.Id) == false) products.Add(mod.Product);
                    }
                }

                // Only WebException, shown as a lost connection, and ApiException, whose Error
                // text is shown as is, are handled here; anything else reaches the host.
                try
                {
                    Tseh85WebApiClient.AddProducts(products);
                }
                catch (WebException)
                {
                    PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером!");
                }
                catch (ApiException e)
                {
                    PluginContext.Operations.AddErrorMessage(e.Error);
                }
            }
        }

        /// <summary>
        /// Регистрация новой карты
        /// </summary>
        /// <param name="obj"></param>
        private void RegisterNewCard((IViewManager manager, IReceiptPrinter printer) obj)
        {
            // The cast gives null when the dialog returns no phone result, and the handler then
            // stops without a message.
            var phoneNumberResult = obj.manager.ShowExtendedInputDialog("Введите номер телефона", "", _phoneInputSettings) as PhoneInputDialogResult;
            if (phoneNumberResult == null)
                return;
            // The first character of the entered number is dropped; the rest is compared with
            // client.Phone and sent to the server.
            var phoneNumber = phoneNumberResult.PhoneNumber.Substring(1);
            PluginContext.Log.Info(phoneNumber);
            // The listener is cleared and the event reset before subscribing, so a scan made
            // before the prompt cannot satisfy the wait.
            _keyboardListener.Clear();
            // A scan left over from an earlier wait must not release this one.
            _qrReceived.Reset();
            _keyboardListener.NewText += ChangeCurrentQr;
            obj.manager.ChangeProgressBarMessage("Просканируйте QR код...");
            // Blocks this handler's thread for at most MaxWait; false means no valid QR arrived.
            // Both paths unsubscribe ChangeCurrentQr, otherwise later scans would keep setting the
            // event.
            if (!_qrReceived.WaitOne(MaxWait))
            {
                _qrCode = null;
                _keyboardListener.NewText -= ChangeCurrentQr;
                PluginContext.Log.Warn(
                    "The user did not scan the barcode. Operation canceled");
                PluginContext.Operations.AddErrorMessage("QR-код не просканирован");
                return;
            }

            // Unsubscribed before any server call, so a second scan during the call cannot change
            // _qrCode.
            _keyboardListener.NewText -= ChangeCurrentQr;
            try
            {
                IClientInfo client;
                var result = false;
                var message = string.Empty;
                // The QR is looked up first; only a QR unknown to the service goes on to
                // registration.
                if (Tseh85Plugin.IsWorksViaWebSocket)
                {
                    client = Tseh85Plugin.WebSocket.GetClientInfo(_qrCode);
                }
                else
                {
                    client = Tseh85WebApiClient.GetClientInfo(_qrCode);
                }
                if (client != null)
                {
                    // Compares the stored phone's string form with the trimmed number. A match
                    // means this client already owns the card and is reported as an error; any
                    // other owner is reported as a warning. Both stop registration.
                    if (client.Phone.ToString() == phoneNumber)
                    {
                        PluginContext.Operations.AddErrorMessage($"Не удалось зарегистрировать карту, Клиент {phoneNumber} уже владеет этой картой!");
                        return;
                    }
                    PluginContext.Operations.AddWarningMessage("Карта уже зарегистрирована в системе лояльности!");
                    PluginContext.Log.Warn("The card is already registered in the loyalty system");
                    return;
                }
                // The success rules differ by channel: the socket needs Status 200, and the web
                // API needs Result 0. A null socket response is reported as a socket connection
                // failure.
                if (Tseh85Plugin.IsWorksViaWebSocket)
                {
                    var resp = Tseh85Plugin.WebSocket.RegisterNewClient(phoneNumber, _qrCode);
                    if (resp == null)
                    {
                        message = $"Ошибка связи с веб-сокетом(обратитесь в службу поддержки)";
                    }
                    else
                    {
                        result = resp.Status == 200;
                        message = string.IsNullOrEmpty(resp.Message) ? string.Empty : resp.Message;
                    }
                }
                else
                {
                    var resp = Tseh85WebApiClient.RegisterNewClient(phoneNumber, _qrCode);
                    result = resp.Result == 0;
                    message = string.IsNullOrEmpty(resp.ErrorMessage) ? string.Empty : resp.ErrorMessage;
                }

                // When the server sends no text, message is empty and the error ends with a bare
                // comma.
                if (!result)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось зарегистрировать карту, {message}");
                    return;
                }

                PluginContext.Operations.AddNotificationMessage("Карта зарегистрирована");
            }
            catch (WebException e)
            {
                // Registration failed before any confirmation, so the card state on the server is
                // not known from here.
                PluginContext.Log.Error("There is no connection to the server.Operation aborted", e);
                PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером!");
            }
            catch (ApiException e)
            {
                PluginContext.Log.Error("There is no connection to the server. Operation aborted", e);
                PluginContext.Operations.AddErrorMessage(e.Error);
            }
        }

        /// <summary>
        /// Замена карты
        /// </summary>
        /// <param name="obj"></param>
        private void ReplaceOldCard((IViewManager manager, IReceiptPrinter printer) obj)
        {
                // Unlike registration, a dialog that yields no card result shows an error.
                var results = obj.manager.ShowExtendedInputDialog("Проведите старую карту", "", _cardInputSettings) as CardInputDialogResult;
            if (results == null)
                    {
                        PluginContext.Operations.AddErrorMessage("Карта не считана");
                        return;
                    }
            // Only Track2 of the old card is used to identify the guest.
            PluginContext.Log.Info(results.Track2);
            // Same scan wait as registration: clear, reset, subscribe, wait up to MaxWait, and
            // unsubscribe on both paths.
            _keyboardListener.Clear();
            _qrReceived.Reset();
            _keyboardListener.NewText += ChangeCurrentQr;
            obj.manager.ChangeProgressBarMessage("Просканируйте QR код...");
            if (!_qrReceived.WaitOne(MaxWait))
            {
                _qrCode = null;
                _keyboardListener.NewText -= ChangeCurrentQr;
                PluginContext.Log.Warn("The user did not scan the QR. Operation canceled");
                PluginContext.Operations.AddErrorMessage("QR-код не просканирован");
                return;
            }

            _keyboardListener.NewText -= ChangeCurrentQr;
            try
            {
                IClientInfo client;
                var result = false;
                var message = string.Empty;
                if (Tseh85Plugin.IsWorksViaWebSocket)
                {
                    client = Tseh85Plugin.WebSocket.GetClientInfo(_qrCode);
                }
                else
                {
                    client = Tseh85WebApiClient.GetClientInfo(_qrCode);
                }

                // Any client already found for the new QR aborts the replacement, with no phone
                // comparison.
                if (client != null)
                {
                    PluginContext.Log.Warn("The card is already registered in the loyalty system");
                    PluginContext.Operations.AddErrorMessage("Карта уже зарегистрирована в системе лояльности");
                    return;
                }
                if (Tseh85Plugin.IsWorksViaWebSocket)
                {
                    // No client id is sent: the service finds the guest by the old card's Track2
                    // and binds the new QR to it, as the web API call does.
                    var resp = Tseh85Plugin.WebSocket.ReplaceClientCard(null, results.Track2, _qrCode);
                    // A null socket response becomes the support message and counts as failure.
                    if (resp == null)
                    {
                        message = $"Ошибка связи с веб-сокетом(обратитесь в службу поддержки)";
                    }
                    else
                    {
                        result = resp.Status == 200;
                        message = string.IsNullOrEmpty(resp.Message) ? "" : resp.Message;
                    }
                }
                else
                {
                    // The web API call takes only the old track and the new QR.
                    var resp = Tseh85WebApiClient.ReplaceClientCard(results.Track2, _qrCode);
                    result = resp.Result == 0;
                    message = string.IsNullOrEmpty(resp.ErrorMessage) ? string.Empty : resp.ErrorMessage;
                }
                // Same success rules as registration: Status 200 on the socket and Result 0 on the
                // web API.
                if (!result)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось заменить карту, {message}");
                    return;
                }

                PluginContext.Operations.AddNotificationMessage("Карта заменена");
            }
            catch (WebException e)
            {
                PluginContext.Log.Error("There is no connection to the server. Operation aborted", e);
                PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером!");
            }
            catch (ApiException e)
            {
                PluginContext.Log.Error("There is no connection to the server. Operation aborted", e);
                PluginContext.Operations.AddErrorMessage(e.Error);
            }
        }

        /// <summary>
        /// Copies the products and modifiers of the cached check-in that has the same id as the
        /// order onto the order's first guest. Everything is added in one edit session, which is
        /// submitted at the end. The method returns without a message when no check-in is cached
        /// for the order or the order has no guests.
        /// </summary>
        internal static void TransferFromCheckinToOrder((IOrder order, IOperationService opService, IViewManager viewManager) obj)
        {
            var order = obj.order;
            var opService = obj.opService;

            // The check-in cache is keyed by order Id.
            if (!Tseh85Plugin.CheckinCache.Contains(order.Id)) return;

            var checkin = Tseh85Plugin.CheckinCache.GetById(order.Id);

            // Nothing reaches the order until SubmitChanges runs on this session.
            var editSession = opService.CreateEditSession();
            var orderGuestItemStub = order.Guests.FirstOrDefault();
            var haveParseErrors = false;

            if (orderGuestItemStub != null)
            {
                foreach (var p in checkin.ClientInfo.Products)
                    try
                    {
                        // The product id is taken from Code first, then from the string form of
                        // Id. If neither parses, a popup is shown and the product is skipped.
                        if (!Guid.TryParse(p.Code, out var productId) &&
                            !Guid.TryParse(p.Id.ToString(), out productId))
                        {
                            haveParseErrors = true;
                            MessagePopup.ShowPopup("Товар не найден на кассе", $"Не удалось добавить {p.Name}");
                            continue;
                        }

                        // A parsed id that the terminal does not know gives null. It is counted as
                        // an error without a popup.
                        var declaredProduct =
                            opService.TryGetProductById(productId);
                        if (declaredProduct != null)
                        {
                            INewOrderProductItemStub newOrderProductItem = null;
                            // A product line is added only for a positive quantity.
                            if (p.Quantity > 0)
                            {
                                PluginContext.Log.Info($"p.Quantity.Value {p.Quantity.Value}");
                                // For current orders with a positive PaidCart, the line gets an
                                // explicit unit price of Price divided by Quantity: 300 for
                                // quantity 2 gives 150. Other orders use the host's own price.
                                if (checkin.ClientInfo.OrderType == ApiOrderType.CurrentPaid ||
                                    checkin.ClientInfo.OrderType == ApiOrderType.CurrentNotPaid)
                                {
                                    if (checkin.ClientInfo.PaidCart > 0)
                                    {
                                        var price = p.Price / p.Quantity;
                                        newOrderProductItem = editSession.AddOrderProductItem(p.Quantity.Value,
                                            declaredProduct, order, orderGuestItemStub,
                                            price: price);
                                    }
                                    else
                                    {
                                        newOrderProductItem = editSession.AddOrderProductItem(p.Quantity.Value,
                                            declaredProduct, order, orderGuestItemStub);
                                    }
                                }
                                else
                                {
                                    newOrderProductItem = editSession.AddOrderProductItem(p.Quantity.Value,
                                        declaredProduct, order, orderGuestItemStub);
                                }
                            }

                            if (p.Modifiers != null)
                            {
                                foreach (var mod in p.Modifiers)
                                {
                                    // Modifier ids are parsed the same way; a failure marks the
                                    // error flag and shows a popup.
                                    if (!Guid.TryParse(mod.Code, out var modId) &&
                                        !Guid.TryParse(mod.Id.ToString(), out modId))
                                    {
                                        haveParseErrors = true;
                                        MessagePopup.ShowPopup("Товар не найден на кассе", $"Не удалось добавить {mod.Name}");
                                    }

                                    var declaredMod = opService.TryGetProductById(modId);
                                    if (declaredMod != null)
                                    {
                                        // The modifier's parent group is passed with it to
                                        // AddOrderModifierItem.
                                        var group = opService.TryGetParentByProduct(declaredMod);
                                        if (mod.Quantity > 0)
                                        {
                                            if (checkin.ClientInfo.OrderType == ApiOrderType.CurrentPaid ||
                                                checkin.ClientInfo.OrderType == ApiOrderType.CurrentNotPaid)
                                            {
                                                if (checkin.ClientInfo.PaidCart > 0)
                                                {
                                                    // The unit price uses the unrounded quantity, while
                                                    // the amount added is rounded. Price 90 for quantity
                                                    // 1.5 gives 60 per unit and an amount of 2.
                                                    var price = mod.Price / mod.Quantity;
                                                    // Math.Round uses banker's rounding, so 2.5 becomes
                                                    // 2 and 1.5 becomes 2.
                                                    editSession.AddOrderModifierItem(
                                                        (int)Math.Round(mod.Quantity.Value), declaredMod, group, order,
                                                        newOrderProductItem, price: price);
                                                }
                                                else
                                                {
                                                    editSession.AddOrderModifierItem(
                                                        (int)Math.Round(mod.Quantity.Value), declaredMod, group,
                                                        order, newOrderProductItem);
                                                }
                                            }
                                            else
                                            {
                                                editSession.AddOrderModifierItem(
                                                    (int)Math.Round(mod.Quantity.Value), declaredMod, group,
                                                    order, newOrderProductItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            haveParseErrors = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one product only marks the flag, and the loop continues
                        // with the next product.
                        haveParseErrors = true;
                        PluginContext.Log.Error("Failed to add product", e);
                    }

                try
                {
                    // Submitted once after the loop; a submit failure also counts as an error.
                    opService.SubmitChanges(opService.GetCredentials(), editSession);
                }
                catch (Exception e)
                {
                    haveParseErrors = true;
                    PluginContext.Log.Error("Failed to add product", e);
                }

                // One summary message: an error if any product failed to parse, was unknown,
                // threw, or if the submit failed.
                if (haveParseErrors)
                {
                    opService.AddErrorMessage($"В заказ №{order.Number} не удалось добавить все продукты");
                }
                else
                {
                    opService.AddNotificationMessage($"В заказ №{order.Number} добавлены продукты");
                }
            }
        }

        /// <summary>
        /// Accepts text only when its first 36 characters parse as a Guid and, for longer text, the
        /// 37th character is '.'. A bare GUID, or a GUID followed by ".abc", is accepted whole; a
        /// GUID followed by "-" is ignored, and so is shorter text.
        /// </summary>
        private void ChangeCurrentQr(object sender, NewStringEventArgs e)
        {
            if (e.Text.Length >= 36)
            {
                if (e.Text.Length >= 37 && e.Text[36] != '.')
                {
                    return;
                }
                if (Guid.TryParse(e.Text.Substring(0, 36), out _))
                {
                    PluginContext.Log.Info("Line read " + e.Text);
                    // The full scanned text, suffix included, is stored upper-cased before the
                    // waiting handler is released.
                    _qrCode = e.Text.ToUpper();
                    _qrReceived.Set();
                }
            }
        }
    }
}
