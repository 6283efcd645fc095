/*
 * Shows a WPF overlay with loyalty client details over the main window of the process named by
 * AppProcessName, for the order being edited, and queues promo additions that are applied when
 * that order goes to payment. Screen-change notifications track the current order and attach the
 * card and QR handlers to keyboard listeners while an order edit screen is open. A card number
 * read there is checked for a Guid shape, looked up over a web socket or the web API, cached per
 * order in CheckinCache and shown through Update. Button presses and chosen modifiers are stored
 * per order id in two lists, which OnNavigatingToPaymentScreen consumes. A WinEvent hook keeps the
 * overlay sized and placed to match the main window after moves and resizes.
 */
using Devices.KeyHook;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.WebApiClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor.Properties;

namespace Resto.Front.Plugins.Brilenor.UI
{
    public class Tseh85Overlay : IDisposable
    {
        /// <summary>
        /// Holds the three notification subscriptions made in the constructor so that Dispose
        /// releases them together.
        /// </summary>
        private readonly CompositeDisposable _sub = new CompositeDisposable();



        /// <summary>
        /// Static so that the static EventCallback can reach it. PrepareWindow sets it on the UI
        /// thread, so a later instance replaces it.
        /// </summary>
        internal static OrderOverlay _overlay;
        /// <summary>
        /// Set while an order edit screen is shown and null otherwise. When it is null, the button,
        /// QR and card handlers do nothing.
        /// </summary>
        private IOrder _currentOrder;

        /// <summary>
        /// Entries are added when the add-items button is pressed and read when payment starts.
        /// </summary>
        private List<KeyValuePair<Guid, int>> KeyPresses = new List<KeyValuePair<Guid, int>>();
        /// <summary>
        /// Maps an order id to the chosen modifier product id. An order can hold several entries,
        /// but payment uses only the first match; the order's entries are removed once its promo
        /// product is added.
        /// </summary>
        private List<KeyValuePair<Guid, Guid>> MegaKeyPresses = new List<KeyValuePair<Guid, Guid>>();

        /// <summary>
        /// The listener passed in by the caller. CardRead is attached to it on order edit screens
        /// and detached from it on other screens.
        /// </summary>
        KeyboardListener _listener;
        /// <summary>
        /// The last card text and the time it was read. Used to ignore the same text when it
        /// repeats within three seconds.
        /// </summary>
        private KeyValuePair<string, DateTime> lastReadCard;

        /// <summary>
        /// The promo product from settings. If it is not found, MegaListener stays null, MegaQrRead
        /// is never attached, and no entries reach MegaKeyPresses.
        /// </summary>
        IProduct MegaProduct;
        KeyboardListener MegaListener;

        /// <summary>
        /// Subscriptions are made before PrepareWindow. If any step throws, Dispose releases the
        /// subscriptions already made and then the exception is rethrown.
        /// </summary>
        public Tseh85Overlay(KeyboardListener listener)
        {
            MegaProduct = PluginContext.Operations.TryGetProductById(Settings.Default.MegaPromoGuid);
            if (MegaProduct != null)
            {
                MegaListener = new KeyboardListener();
            }
            try
            {
                _listener = listener;
                _sub.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(v => OnNavigatingToPaymentScreen(v.Item1, v.Item2, v.Item3, v.Item4, v.Item5)));
                _sub.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
                _sub.Add(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OrderEditCardSlider));
                PrepareWindow();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void PrepareWindow()
        {
            // Finds the running process named AppProcessName. The overlay sizing, EventCallback
            // and the WinEvent hook all read its main window or its id.
            iikoFrontProcess = Process.GetProcessesByName(AppProcessName).SingleOrDefault();

            // Runs on the UI thread through UiDispatcher's synchronous Invoke, so the overlay and
            // the hook exist before the constructor continues.
            UiDispatcher.DispatcherCallback(() =>
            {
                _overlay = new OrderOverlay(this)
                {
                    Top = 0,
                    Left = 0,
                };
                // On first load, each dimension is the host window's size minus 14. For example, a
                // rectangle spanning 0 to 1280 across gives a width of 1266. The position stays at
                // 0,0 until EventCallback moves the overlay.
                _overlay.Loaded += (object sender, RoutedEventArgs args) =>
                {
                    GetWindowRect(iikoFrontProcess.MainWindowHandle, out var iikoResoFrontWindowRect);

                    _overlay.Height = iikoResoFrontWindowRect.Bottom - iikoResoFrontWindowRect.Top - 14;
                    _overlay.Width = iikoResoFrontWindowRect.Right - iikoResoFrontWindowRect.Left - 14;
                };

                // The hook is set from the UI thread. Out-of-context WinEvent callbacks arrive on
                // the thread that set the hook, and that thread needs a message loop, which this
                // thread's Application.Run supplies.
                StartListeningForWindowChanges();
                // The overlay starts hidden. Update shows it, and OnScreenChanged and
                // RemoveCardInitiated hide it again.
                _overlay.Hide();
            });
        }

        /// <summary>
        /// Handles a card swiped in the order's card dialog by passing Track2 to the same check
        /// that keyboard-read cards use. Any exception is shown as a warning and logged, and the
        /// method then returns false.
        /// </summary>
        private bool OrderEditCardSlider((CardInputDialogResult Result, IOrder currentOrder, IOperationService operationService, IViewManager viewManager) arg)
        {
            try
            {
                return CheckClientInfoByCardNumber(arg.Result.Track2);
            }
            catch(Exception e)
            {
                arg.operationService.AddWarningMessage(e.ToString(), "Brilenor", null);
                PluginContext.Log.Error($"{e}");
            }
            return false;
        }


        /// <summary>
        /// The Win32 event raised when a window finishes moving or resizing. It is used as both
        /// bounds of the hook's event range, so only this event is received.
        /// </summary>
        private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
        /// <summary>
        /// The out-of-context flag: the callback runs in this process and is not injected into the
        /// target process.
        /// </summary>
        private const uint WINEVENT_OUTOFCONTEXT = 0;

        private IntPtr winHook;

        /// <summary>
        /// Kept in a field so that the delegate handed to native code stays reachable and is not
        /// garbage-collected while the hook is active.
        /// </summary>
        private WinEventProc winEventProc;

        private const string AppProcessName = "iikoFront.Net";

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// Matches the Win32 RECT layout (left, top, right, bottom as 32-bit integers) that
        /// GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rectangle
        {
            public readonly int Left;
            public readonly int Top;
            public readonly int Right;
            public readonly int Bottom;
        }

        internal delegate void WinEventProc(IntPtr hWinEventHook, uint iEvent, IntPtr hWnd, int idObject, int idChild, int dwEventThread, int dwmsEventTime);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventProc lpfnWinEventProc, int idProcess, int idThread, uint dwflags);

        [DllImport("user32.dll")]
        internal static extern int UnhookWinEvent(IntPtr hWinEventHook);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rectangle rectangle);

        /// <summary>
        /// Static because the static EventCallback reads it. PrepareWindow sets it.
        /// </summary>
        static Process iikoFrontProcess;

        public void StartListeningForWindowChanges()
        {
            
            winEventProc = new WinEventProc(EventCallback);
            // Limits the hook to the host process id, across all of its threads (thread 0).
            winHook = SetWinEventHook(EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND, IntPtr.Zero, winEventProc, iikoFrontProcess.Id, 0, WINEVENT_OUTOFCONTEXT);
        }

        public void StopListeningForWindowChanges()
        {
            UnhookWinEvent(winHook);
        }

        /// <summary>
        /// Runs for any move or resize end inside the host process, whatever hWnd it names, and
        /// always re-reads the main window's rectangle. The overlay is inset by 7 on each side,
        /// which is why 14 is subtracted from each size. For example, a window with left 100 and
        /// right 1100 gives Left 107 and Width 986, so the right edge lands at 1093.
        /// </summary>
        private static void EventCallback(IntPtr hWinEventHook, uint iEvent, IntPtr hWnd, int idObject, int idChild, int dwEventThread, int dwmsEventTime)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                GetWindowRect(iikoFrontProcess.MainWindowHandle, out var iikoResoFrontWindowRect);

                _overlay.Height = iikoResoFrontWindowRect.Bottom - iikoResoFrontWindowRect.Top - 14;
                _overlay.Width = iikoResoFrontWindowRect.Right - iikoResoFrontWindowRect.Left - 14;

                _overlay.Top = iikoResoFrontWindowRect.Top + 7;
                _overlay.Left = iikoResoFrontWindowRect.Left + 7;
            });
        }

        /// <summary>
        /// Copies the client info into a ClientInfoObj for binding and turns each product and
        /// modifier price into a line total. Then, on the UI thread, it binds the object, switches
        /// from the hidden popup to the visible one and shows the overlay.
        /// </summary>
        private void Update(IClientInfo info)
        {
            ClientInfoObj currentInfo = new ClientInfoObj();
            currentInfo.Name = info.Name;
            currentInfo.DateOfBirth = info.DateOfBirth;
            currentInfo.Email = info.Email;
            currentInfo.Id = info.Id;
            currentInfo.OrderType = info.OrderType;
            currentInfo.Phone = info.Phone;
            currentInfo.Points = info.Points;
            currentInfo.GreenMode = info.GreenMode;
            currentInfo.Products = info.Products;

            foreach (var product in currentInfo.Products)
            {
                // For example, Price 150 with Quantity 2 becomes 300. A null Quantity counts as 0,
                // so such a line shows 0.
                product.Price *= (product.Quantity ?? 0);
                if (product.Modifiers != null)
                foreach (var mod in product.Modifiers)
                {
                    mod.Price *= (mod.Quantity ?? 0);
                }
            }
            UiDispatcher.DispatcherCallback(() =>
            {
                _overlay.DataContext = currentInfo;
                _overlay.lstOrder.UpdateLayout();
                _overlay.HiddenPopup.Visibility = Visibility.Collapsed;
                _overlay.VisiblePopup.Visibility = Visibility.Visible;
                _overlay.Show();
            });


        }


        private void OnNavigatingToPaymentScreen(IOrder order, IPointOfSale pos, IOperationService operations, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)
        {
            // RemoveAll drops every queued press for this order at once, so several presses of the
            // add-items button lead to a single transfer.
            if (KeyPresses.RemoveAll(a => a.Key == order.Id) > 0)
            {
                Buttons.TransferFromCheckinToOrder((order, operations, viewManager));
            }
            // The promo item goes to the order's first guest, with the chosen modifier under it.
            // The order's entries are cleared only after SubmitChanges succeeds, so after a
            // failure or an unknown product id they stay queued for the next time this order goes
            // to payment.
            if (MegaKeyPresses.Any(a => a.Key == order.Id))
            {
                var value = MegaKeyPresses.FirstOrDefault(p => p.Key == order.Id);
                var prod = operations.TryGetProductById(value.Value);
                if(prod != null)
                {
                    var session = operations.CreateEditSession();
                    var itm = session.AddOrderProductItem(1m, MegaProduct, order, order.Guests.First());
                    // The parent found for the chosen product is passed along with it when the
                    // modifier is added to the new promo item.
                    var parent = operations.TryGetParentByProduct(prod);
                    session.AddOrderModifierItem(1, prod, parent, order, itm);

                    try
                    {
                        operations.SubmitChanges(operations.GetCredentials(), session);
                        MegaKeyPresses.RemoveAll(p => p.Key == order.Id);
                        operations.AddNotificationMessage($"В заказ №{order.Number} добавлены продукты по акции");
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error("Failed to add products", ex);
                        operations.AddErrorMessage($"В заказ №{order.Number} не удалось добавить продукты по акции");
                    }
                }
            }
            
        }

        private void OnScreenChanged(IScreen screen)
        {
            // A screen counts as order editing only if it is both an IScreenWithOrder and an
            // IOrderEditScreen.
            var screenWithBasket = screen as IScreenWithOrder;
            var orderScreen = screen as IOrderEditScreen;
            if (screenWithBasket != null && orderScreen != null)
            {

                _currentOrder = screenWithBasket.Order;
                // Handlers are added each time an order edit screen opens and removed on a
                // non-edit screen; each is removed first, so two edit screens in a row subscribe
                // it once.
                _listener.Clear();
                _listener.NewText -= CardRead;
                _listener.NewText += CardRead;
                if (MegaListener != null)
                {
                    MegaListener.Clear();
                    MegaListener.NewText -= MegaQrRead;
                    MegaListener.NewText += MegaQrRead;
                }
                
                // With a cached check-in, the stored client info is shown again, and a
                // WebException or ApiException raised here drops the cache entry. Without one, the
                // overlay is hidden, but the handlers stay attached so a card can still be read.
                if (Tseh85Plugin.CheckinCache.Contains(_currentOrder.Id))
                {
                    try
                    {
                        Update(Tseh85Plugin.CheckinCache.GetById(_currentOrder.Id).ClientInfo);
                    }
                    catch (WebException ex)
                    {
                        PluginContext.Log.Warn($"Error while requesting customer information. {ex}");
                        PluginContext.Operations.AddWarningMessage("Ошибка при выполнении запроса информации о клиенте.\n Старая карта отвязана.");
                        Tseh85Plugin.CheckinCache.Remove(_currentOrder.Id);
                    }
                    catch (ApiException ex)
                    {
                        PluginContext.Log.Warn($"Error while requesting customer information. {ex}");
                        PluginContext.Operations.AddErrorMessage(ex.Error);
                        Tseh85Plugin.CheckinCache.Remove(_currentOrder.Id);
                    }
                }

                else
                {
                    UiDispatcher.DispatcherCallback(() =>
                    {
                        _overlay.Hide();
                    });
                    return;
                }
                

            }
            else
            {
                // Leaving the edit screens detaches both handlers and clears _currentOrder, so
                // button presses and later reads are ignored.
                _listener.NewText -= CardRead;
                if (MegaListener != null)
                {
                    MegaListener.NewText -= MegaQrRead;
                }
                _currentOrder = null;
                UiDispatcher.DispatcherCallback(() =>
                {
                    _overlay.Hide();
                });
            }
        }

        /// <summary>
        /// Queues one entry per press for the current order. OnNavigatingToPaymentScreen later
        /// removes all of them and calls the transfer once.
        /// </summary>
        public void AddToOrderInitiated()
        {
            if (_currentOrder != null)
            {
                PluginContext.Operations.AddNotificationMessage("Чтобы продукты добавились, выйдите из окна редактирования.");
                PluginContext.Log.Info("Add items button pressed");
                KeyPresses.Add(new KeyValuePair<Guid, int>(_currentOrder.Id, 1));
            }
        }

        /// <summary>
        /// Drops the order's cached check-in, so the next edit screen for that order keeps the
        /// overlay hidden. A failure is reported to the cashier and logged rather than thrown.
        /// </summary>
        public void RemoveCardInitiated()
        {
            if (_currentOrder != null)
            {
                try
                {
                    Tseh85Plugin.CheckinCache.Remove(_currentOrder.Id);
                    PluginContext.Operations.AddNotificationMessage("Привязка к заказу отменена.");
                    UiDispatcher.DispatcherCallback(() =>
                    {
                        _overlay.Hide();
                    });

                    
                }
                catch (Exception ex)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось отвязать пользователя от заказа.");
                    PluginContext.Log.Error("Failed to unlink user from order", ex);
                }

            }
        }

        /// <summary>
        /// Reacts only to text that contains the configured promo code while an order is being
        /// edited. For each group modifier of the promo product that has items, the cashier picks
        /// one by name. The popup's index maps back into Items, and -1 means nothing was chosen.
        /// Each pick is queued separately, so several groups can queue several entries for one
        /// order.
        /// </summary>
        private void MegaQrRead(object sender, NewStringEventArgs e)
        {
            if (_currentOrder != null && e.Text.Contains(Settings.Default.MegaPromoCode))
            {
                PluginContext.Log.Info("Line read " + e.Text);
                var groupModifiers = PluginContext.Operations.GetGroupModifiers(MegaProduct, null);

                if (groupModifiers != null)
                    foreach(var mod in groupModifiers)
                    {
                        if (mod.Items.Any())
                        {
                            var productNames = mod.Items.Select(i=>i.Product.Name).ToList();

                            var chosenIndex = ChooserPopup.ShowPopup("Выберите модификатор", null, productNames);
                            if (chosenIndex != -1)
                            {
                                var prod = mod.Items[chosenIndex].Product;
                                MegaKeyPresses.Add(new KeyValuePair<Guid, Guid>(_currentOrder.Id, prod.Id));
                                PluginContext.Operations.AddNotificationMessage("Чтобы продукт по акции добавился, выйдите из окна редактирования.");
                            }
                        }
                        
                    }

                
            }
        }

        

        /// <summary>
        /// Keyboard-read text goes through the same check as swiped cards, and the result is
        /// ignored here.
        /// </summary>
        private void CardRead(object sender, NewStringEventArgs e)
        {
            CheckClientInfoByCardNumber(e.Text);
        }




        /// <summary>
        /// If the same text repeats within three seconds, the method returns true without another
        /// lookup. For example, a read at t and a repeat at t+2 s skips the lookup, while a repeat
        /// at t+4 s runs it. The timestamp is updated before the edit-screen check, so reads
        /// outside an edit screen also count.
        /// </summary>
        private bool CheckClientInfoByCardNumber(string cardNumber)
        {
            if (lastReadCard.Key == cardNumber)
            {
                if (lastReadCard.Value.AddSeconds(3) > DateTime.Now)
                {
                    return true;
                }
            }

            lastReadCard = new KeyValuePair<string, DateTime>(cardNumber, DateTime.Now);

            if (_currentOrder != null)
            {

                // Text shorter than 36 characters is rejected. If it contains a dot, at least one
                // dot-separated piece must parse as a Guid. Without a dot, it must be exactly 36
                // characters and parse as a Guid. For example, "abc." followed by a Guid passes,
                // while a 40-character text with no dot fails.
                if (cardNumber.Length >= 36)
                {
                    if (cardNumber.Contains("."))
                    {
                        var pieces = cardNumber.Split('.');
                        bool hasGuid = false;
                        foreach (var piece in pieces)
                        {
                            if (Guid.TryParse(piece, out _))
                            {
                                hasGuid = true; break;
                            }
                        }
                        if (!hasGuid)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (cardNumber.Length >= 37)
                        {
                            return false;
                        }
                        if (!Guid.TryParse(cardNumber.Substring(0, 36), out _))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }

                PluginContext.Log.Info("Card read " + cardNumber);
                try
                {
                    IClientInfo clientInfo = null;
                    // The lookup goes over the web socket when IsWorksViaWebSocket is set and
                    // through the web API client otherwise. A null result is treated as a card
                    // that is not registered.
                    if (Tseh85Plugin.IsWorksViaWebSocket)
                    {
                        clientInfo = Tseh85Plugin.WebSocket.GetClientInfo(cardNumber);
                    }
                    else
                    {
                        clientInfo = Tseh85WebApiClient.GetClientInfo(cardNumber);
                    }
                    
                    


                    if (clientInfo == null)
                    {
                        PluginContext.Log.Warn("Server did not return client information");
                        PluginContext.Operations.AddWarningMessage("Карта не зарегистрирована в системе лояльности.");
                        return false;
                    }

                    else
                    {
                        // The found client is cached against the current order, so reopening that
                        // order's edit screen shows it again through OnScreenChanged.
                        var res = new OrderCheckin();
                        res.ClientInfo = clientInfo;
                        Tseh85Plugin.CheckinCache.AddOrUpdate(_currentOrder.Id, res);
                        Update(clientInfo);
                    }
                }

                catch (WebException ex)
                {
                    PluginContext.Log.Warn($"Error while requesting customer information. {ex}");
                    PluginContext.Operations.AddWarningMessage("Ошибка при выполнении запроса информации о клиенте.");
                }
                catch(ApiException ex)
                {
                    PluginContext.Operations.AddErrorMessage(ex.Error);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"The window was closed while requesting customer information. {ex}");
                }
                // Once the format check passes, true is returned even if the request threw. Only a
                // null client gives false.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Releases the notification subscriptions. The constructor's catch block also calls this
        /// on failure.
        /// </summary>
        public void Dispose()
        {
            _sub.Dispose();
        }
    }
}
