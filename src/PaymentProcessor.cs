/*
 * Lets a cashier pay part of an order with loyalty points. CollectData identifies the guest from a
 * cached check-in or a scanned QR code, asks how many points to spend, has the loyalty server
 * check the purchase and caches the check-in under the order id. Pay and OnPaymentAdded need that
 * cached check-in. Pay registers the purchase and records the client id per order, which the
 * return and cancel methods later use to cancel it. Each server call goes over the WebSocket or
 * the web API client, depending on Tseh85Plugin.IsWorksViaWebSocket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Devices.KeyHook;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Plugins.Brilenor.Cache;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Plugins.Brilenor.UI;
using Newtonsoft.Json;
using Resto.Front.Plugins.Brilenor.WebApiClient.Dto;
using Resto.Front.Plugins.Brilenor.WebApiClient;

namespace Resto.Front.Plugins.Brilenor
{
	/// <summary>
	/// Derives from MarshalByRefObject so calls can cross an application domain boundary.
	/// InitializeLifetimeService returns null, so the remoting lease never expires.
	/// </summary>
	[UsedImplicitly]
	public sealed class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
	{
		/// <summary>
		/// Supplies scanner text through its NewText event. ChangeCurrentQr is subscribed only
		/// while CollectData waits for a scan.
		/// </summary>
		private readonly KeyboardListener _keyboardListener;

		/// <summary>
		/// How long CollectData waits for a valid scan before it fails the payment.
		/// </summary>
		private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(10);

		/// <summary>
		/// ChangeCurrentQr sets this event and CollectData waits on it. Being auto-reset, each Set
		/// releases one wait and then returns to unsignaled.
		/// </summary>
		private readonly AutoResetEvent _qrReceived;

		/// <summary>
		/// Last accepted scan in upper case. ChangeCurrentQr writes it, and CollectData reads it
		/// once the event has been signaled.
		/// </summary>
		private string _qrCode;

		//ключ, по которому идентифицируется тип внешнего платежа, обрабатываемый данным платежным провайдером
		public string PaymentSystemKey { get; } = "Цех85";

		//название платежной системы
		public string PaymentSystemName { get; } = "Brilenor Loyalty API";

		public PaymentProcessor(KeyboardListener keyboardListener)
		{
			this._keyboardListener = keyboardListener;
			// Starts unsignaled, so the first wait blocks until a scan arrives.
			this._qrReceived = new AutoResetEvent(false);
		}

		public void Dispose()
		{
			// Only the event is released here; the keyboard listener passed to the constructor is
			// left as it is.
			_qrReceived.Dispose();
		}

		//метод вызывается после окончательного заполнения сумм оплаты.
		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// The order supplies the number for the log, FullSum for the points limit, and is
			// passed to CheckPurchase.
			var order = PluginContext.Operations.GetOrderById(orderId);
			PluginContext.Log.Info($"Started collecting data for the order {order.Number}");

			var currentCheckin = new OrderCheckin();
			IClientInfo client;
			int input;
			// A cached check-in means the guest was already identified for this order, so no scan
			// is needed unless the cashier unlinks the card.
			if (Tseh85Plugin.CheckinCache.Contains(orderId))
			{
				var popup = new List<string>() {"Использовать привязанную карту", "Удалить привязанную карту" };
				// Index 0 reuses the card and index 1 unlinks it. Any other result, such as
				// closing the chooser, goes to default and cancels.
				var index = viewManager.ShowChooserPopup("Выберите способ ввода", popup);

				switch (index)
				{
					case 0:
						PluginContext.Log.Info("Selected \"Use Current Guest\".");
						// The reused check-in still holds its earlier PointsToSpend, which is
						// overwritten further down.
						currentCheckin = Tseh85Plugin.CheckinCache.GetById(orderId);
						client = currentCheckin.ClientInfo;
						break;
					case 1:
						PluginContext.Log.Info("Delete linked card.");
						// Returns normally with nothing cached, so a later Pay for this order
						// fails with the card-not-attached error.
						Tseh85Plugin.CheckinCache.Remove(orderId);
						return;
					default:
						PluginContext.Log.Warn("The user has not selected an input method. Operation canceled");
						throw new PaymentActionFailedException("Операция прервана пользователем");
				}
			}
			else
			{
				// эмуляция сканера
				_keyboardListener.Clear();
				// A scan left over from an earlier wait must not release this one.
				_qrReceived.Reset();
				// Both the timeout path and the success path unsubscribe, so later keystrokes
				// don't reach ChangeCurrentQr.
				_keyboardListener.NewText += this.ChangeCurrentQr;
				PluginContext.Log.Info("Scanning the QR code.");
				viewManager.ChangeProgressBarMessage("Просканируйте QR код...");
				// ожидание ввода
				if (!this._qrReceived.WaitOne(PaymentProcessor.MaxWait))
				{
					// Сбрасывание Гуида
					this._qrCode = null;
					// Отписка от клавиатурного перехватчика.
					this._keyboardListener.NewText -= this.ChangeCurrentQr;
					// The failure exception ends the payment; nothing is cached for the order.
					PluginContext.Log.Warn("The user did not scan the barcode. Operation canceled");
					throw new PaymentActionFailedException("Штрих-код не просканирован");
				}
				// Отписка от клавиатурного перехватчика: код отсканирован.
				this._keyboardListener.NewText -= this.ChangeCurrentQr;
				// попытка найти карту в системе лояльности, если карта не найдена, будет выброшено исключение
				try
				{
					// Both clients are given the full scanned text, including any suffix after the
					// GUID.
					if (Tseh85Plugin.IsWorksViaWebSocket)
					{
						client = Tseh85Plugin.WebSocket.GetClientInfo(this._qrCode);
					}
					else
					{
						client = Tseh85WebApiClient.GetClientInfo(this._qrCode);
					}

					// This exception is thrown inside the try but is neither a WebException nor an
					// ApiException, so it propagates unchanged.
					if (client == null)
					{
						PluginContext.Log.Warn("The card is not registered in the loyalty system");
						throw new PaymentActionFailedException("Карта не зарегистрирована в системе лояльности");
					}
					else
					{
						currentCheckin.ClientInfo = client;
					}
				}
				catch (System.Net.WebException)
				{
					// A WebException from either client is turned into a payment failure with a
					// no-connection message.
					PluginContext.Log.Warn("There is no connection to the server. Operation aborted");
					throw new PaymentActionFailedException($"Нет связи с сервером. Оплата невозможна!");
				}
				catch (ApiException apiEx)
				{
					// The server's error text becomes the message the cashier sees.
					throw new PaymentActionFailedException(apiEx.Error);
				}
			}

			// окно ввода суммы баллов
			input = 0;
			// When FullSum is zero or less the dialog is skipped and zero points are spent.
			if (order.FullSum > 0)
			{
				// окно ввода суммы баллов
				do
				{
					// Repeats while the entry exceeds the balance or the order sum. Example: with
					// 300 points and FullSum 250, entering 280 asks again and 250 is accepted. If
					// the dialog is closed, input keeps its last value, so closing after a
					// too-large entry asks again.
					var resultWindow = viewManager.ShowInputDialog(
						$"Бонусов на счету: {client.Points}",
						InputDialogTypes.Number,
						null) as NumberInputDialogResult;
					if (resultWindow != null)
					{
						input = resultWindow.Number;
					}
								} while (input > client.Points || input > order.FullSum); // проверка - сумма введенных баллов не должна быть больше доступного количества баллов и сумму заказа.
			}

			// Set before the check so the server validates the purchase with the chosen points.
			currentCheckin.PointsToSpend = input;

			// проверка, получение из сервера информации о покупке и текущем статусе
			ApiCheckResponse checkPurchaseResponse;
			if (Tseh85Plugin.IsWorksViaWebSocket)
			{
				// The WebSocket reply is wrapped into ApiCheckResponse. The web API variant takes
				// the client's OrderFlag as a separate argument.
				checkPurchaseResponse = new ApiCheckResponse(Tseh85Plugin.WebSocket.CheckPurchase(currentCheckin, order));
			}
			else
			{
				checkPurchaseResponse = Tseh85WebApiClient.CheckPurchase(currentCheckin, order, currentCheckin.ClientInfo.OrderFlag);
			}
			// A nonzero Result stops collection with the server's message, before the cache write
			// below.
			if (checkPurchaseResponse.Result != 0)
			{
				throw new PaymentActionFailedException(checkPurchaseResponse.ErrorMessage);
			}
			
			// Cached only after a successful check; Pay and OnPaymentAdded read it by order id.
			Tseh85Plugin.CheckinCache.AddOrUpdate(orderId, currentCheckin);
		}

		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("Order payment process started");
			// Without a cash payment nothing can give change, so payments must equal ResultSum
			// exactly. Example: ResultSum 500 paid by card 300 and points 250 makes 550 and is
			// refused.
			if (!order.Payments.Any(p => p.Type.Kind == PaymentTypeKind.Cash))
			{
				var payments = order.Payments.Sum(p => p.Sum);
				PluginContext.Log.Info($"There is no cash in the order, order amount {order.ResultSum}, payment amount {payments}");
				if (payments != order.ResultSum)
				{
					throw new PaymentActionFailedException("Невозможно закрыть заказ, так как нельзя выдать сдачу.");
				}
			}

			// получение чек-ина
			if (!Tseh85Plugin.CheckinCache.TryGetById(order.Id, out OrderCheckin checkin))
			{
				PluginContext.Log.Warn("Payment is not possible. The guest card is not attached to the order.");
				throw new PaymentActionFailedException("Оплата невозможна. К заказу не привязана карта гостя.");
			}

			// Logs the whole check-in as indented JSON at warning level.
			PluginContext.Log.Warn("Get checkin object from cache:\n" + JsonConvert.SerializeObject(checkin, Formatting.Indented));

			ApiResponse purchase;
			if (Tseh85Plugin.IsWorksViaWebSocket)
			{
				purchase = Tseh85Plugin.WebSocket.AddPurchase(checkin, order);
			}
			else
			{
				purchase = Tseh85WebApiClient.AddPurchase(checkin.ClientInfo.Id, checkin.PointsToSpend, order, checkin.ClientInfo.OrderFlag, checkin.ClientInfo.Type);
			}

			// Result 0 means success. The client id is recorded so a return or cancellation can
			// send CancelPurchase for this order.
			if (purchase.Result == 0)
				Tseh85Plugin.PurchaseClientsIdsCache.AddOrUpdate(order.Id, checkin.ClientInfo.Id);
			else if (purchase.Result == -1)
			{
				// Result -1 is treated as offline. If points were to be spent, they are zeroed and
				// re-cached and the payment fails, so a retry of Pay only accrues points. With
				// zero points the client id is recorded and the payment goes through with a
				// warning.
				if (checkin.PointsToSpend != 0)
				{
					checkin.PointsToSpend = 0;
					Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, checkin);
					throw new PaymentActionFailedException("Соединение с интернетом отсутствует, возможно только накопление баллов.");
				}
				Tseh85Plugin.PurchaseClientsIdsCache.AddOrUpdate(order.Id, checkin.ClientInfo.Id);
				PluginContext.Operations.AddWarningMessage("Соединение с интернетом отсутствует, баллы за заказ будут начислены после восстановления соединения.");
			}
			else if (purchase.Result == 8 || purchase.Result == 9)
			{
				// Results 8 and 9 also zero the points and keep the check-in, but always fail with
				// the server's message.
				if (checkin.PointsToSpend != 0)
				{
					checkin.PointsToSpend = 0;
					Tseh85Plugin.CheckinCache.AddOrUpdate(order.Id, checkin);
				}
				throw new PaymentActionFailedException(purchase.ErrorMessage);
			}
			else
			{
				// Any other result drops the check-in, so the guest has to be identified again
				// through CollectData.
				Tseh85Plugin.CheckinCache.Remove(order.Id);
				throw new PaymentActionFailedException(purchase.ErrorMessage);
			}
		}

		//метод вызывается при отмене заказа
		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("Order emergency cancel payment process started");
			// A payment without an order id cannot be cancelled.
			if (orderId.HasValue)
			{
				// An entry exists only if Pay on this terminal recorded the purchase. Otherwise
				// the cashier is sent to the terminal that took the payment.
				if (Tseh85Plugin.PurchaseClientsIdsCache.Contains(orderId.Value))
				{
					var id = Tseh85Plugin.PurchaseClientsIdsCache.GetById(orderId.Value);
					ApiResponse cancelResponse;
					if (Tseh85Plugin.IsWorksViaWebSocket)
					{
						cancelResponse = Tseh85Plugin.WebSocket.CancelPurchase(id);
					}
					else
					{
						cancelResponse = Tseh85WebApiClient.CancelPurchase(id);
					}

					// On success the entry is removed, so a second cancellation of the same order
					// gets the other-terminal message. A server failure raises
					// InvalidOperationException instead of PaymentActionFailedException.
					if (cancelResponse.Result == 0)
						Tseh85Plugin.PurchaseClientsIdsCache.Remove(orderId.Value);
					else
						throw new InvalidOperationException("Не удалось совершить возврат (" + cancelResponse.ErrorMessage + ")");
				}
				else
				{
					throw new PaymentActionFailedException("Данный заказ был оплачен с другой кассы, совершите возврат с неё");
				}
			}
			else
			{
				throw new InvalidOperationException("Возвраты по данному заказу запрещены.");
			}
		}

		//метод вызывается при возврате оплаты
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Same steps as EmergencyCancelPayment: look up the recorded client id, cancel the
			// purchase, then remove the entry.
			PluginContext.Log.Info("Order return payment process started");
			if (orderId.HasValue)
			{
				if (Tseh85Plugin.PurchaseClientsIdsCache.Contains(orderId.Value))
				{
					var id = Tseh85Plugin.PurchaseClientsIdsCache.GetById(orderId.Value);
					ApiResponse cancelResponse;
					if (Tseh85Plugin.IsWorksViaWebSocket)
					{
						cancelResponse = Tseh85Plugin.WebSocket.CancelPurchase(id);
					}
					else
					{
						cancelResponse = Tseh85WebApiClient.CancelPurchase(id);
					}
					if (cancelResponse.Result == 0)
						Tseh85Plugin.PurchaseClientsIdsCache.Remove(orderId.Value);
					else
						throw new InvalidOperationException("Не удалось совершить возврат (" + cancelResponse.ErrorMessage + ")");
				}
				else
				{
					throw new PaymentActionFailedException("Данный заказ был оплачен с другой кассы, совершите возврат с неё");
				}
			}
			else
			{
				throw new InvalidOperationException("Возвраты по данному заказу запрещены.");
			}
		}

		//вызывается при добавлении оплаты непосредственно в заказ после завершения её обработки плагином.
		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			
			// Without a check-in, items in the "Промо" category are removed and the payment is
			// cancelled.
			if (!Tseh85Plugin.CheckinCache.Contains(order.Id))
			{
				var promoPositions = order.Items
					.OfType<IOrderProductItem>()
					.Where(p => p.Product.Category?.Name == "Промо")
					.ToList();

				PluginContext.Log.Info("There is no check-in in the order, we start the process of deleting Promo products ");
				foreach (var product in promoPositions)
				{
					PluginContext.Log.Info("Removal " + product.Product.Name);
					operations.DeleteOrderItem(
						order,
						product,
						operations.GetCredentials()
					);
					// Reloads the order after each deletion so the next DeleteOrderItem gets its
					// current state.
					order = operations.GetOrderById(order.Id);
				}
				PluginContext.Log.Info("Completed the process of deleting promotional products");

				if (promoPositions.Any())
				{
					var products = new System.Text.StringBuilder();
					promoPositions.ForEach(p => products.AppendLine(p.Product.Name));
					// Lists every removed item name on its own line.
					MessagePopup.ShowPopup("Гость не может принять участие в данной акции.\nПозиции: " + products + " будут удалены из заказа.", "Внимание!!!");
				}

				// Cancels adding this payment after the promo items have been removed.
				throw new PaymentActionCancelledException();
			}

			// The check-in exists here, since the branch above exits on every path when it is
			// missing.
			int pointsToSpend = Tseh85Plugin.CheckinCache.GetById(order.Id).PointsToSpend;
			// The payment item's sum and both other amounts become the chosen points. Example: 120
			// points give a 120 payment.
			operations.ChangePaymentItemSum(pointsToSpend, pointsToSpend, pointsToSpend, paymentItem, order, operations.GetCredentials());
		}

		//метод вызывается после того, как была отредактирована сумма оплаты, но ещё не был завершён выбор способа оплаты
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Throws on every call instead of returning a value.
			throw new OperationCanceledException();
		}

		//метод вызывается из формы корректного возврата
		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
		{
			// Same cancellation steps as ReturnPayment.
			PluginContext.Log.Info("Order returnt payment without order process started");
			if (orderId.HasValue)
			{
				if (Tseh85Plugin.PurchaseClientsIdsCache.Contains(orderId.Value))
				{
					var id = Tseh85Plugin.PurchaseClientsIdsCache.GetById(orderId.Value);
					ApiResponse cancelResponse;
					if (Tseh85Plugin.IsWorksViaWebSocket)
					{
						cancelResponse = Tseh85Plugin.WebSocket.CancelPurchase(id);
					}
					else
					{
						cancelResponse = Tseh85WebApiClient.CancelPurchase(id);
					}
					if (cancelResponse.Result == 0)
						Tseh85Plugin.PurchaseClientsIdsCache.Remove(orderId.Value);
					else
						throw new InvalidOperationException("Не удалось совершить возврат (" + cancelResponse.ErrorMessage + ")");
				}
				else
				{
					throw new PaymentActionFailedException("Данный заказ был оплачен с другой кассы, совершите возврат с неё");
				}
			}
			else
			{
				throw new InvalidOperationException("Возвраты по данному заказу запрещены.");
			}
		}

		//метод вызывается для определения возможности тихого вноса средств
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentId, IPaymentDataContext context)
		{
			// Returns false for any input. The silent methods below throw NotSupportedException.
			return false;
		}

		//метод вызывается для непосредственного вноса средств в счёт оплаты внешним провайдером
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			throw new NotSupportedException();
		}

		//метод вызывается при отмене заказа
		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			throw new NotSupportedException();
		}

		public override object InitializeLifetimeService()
		{
			// A null lease lets the object live as long as its application domain.
			return null;
		}

		/// <summary>
		/// Обработчик ввода со сканера
		/// </summary>
		private void ChangeCurrentQr(object sender, NewStringEventArgs e)
		{
			// A line is accepted when its first 36 characters parse as a GUID and it either ends
			// there or continues with '.'. Example: a bare GUID or the GUID followed by ".7" is
			// accepted, but the GUID followed by "7" is ignored.
			if (e.Text.Length >= 36)
			{
				// проверка триггерного входа в строке
				if (e.Text.Length >= 37 && e.Text[36] != '.')
				{
					return;
				}
				// Проверка, что первые 36 символов - GUID в формате с дефисами.
				if (Guid.TryParse(e.Text.Substring(0,36), out _))
				{
					PluginContext.Log.Info("Line read " + e.Text);
					// Stores the whole line in upper case, suffix included, not just the GUID.
					_qrCode = e.Text.ToUpper();
					// Wakes CollectData. If no wait is pending, the signal stays until CollectData
					// resets it.
					this._qrReceived.Set();
				}
			}
		}
	}
}
