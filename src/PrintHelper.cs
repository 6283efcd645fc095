/*
 * Builds a goods receipt for an order as Resto print markup and sends it to the terminal's receipt
 * printer. The one static method first looks up the printer, the restaurant, the first point of
 * sale and its cash session through PluginContext. It then appends, in order, header lines, a
 * four-column item table with modifiers under their product, payment lines, an optional bonus line
 * and a total to a single "doc" element. The caller supplies the priced products, the payment
 * entries and the bonus points, and the order id is only printed. Any exception is logged and not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Print;
using Resto.Front.Plugins.Brilenor.Rpc.DTOs;
using Resto.Front.Api.Data.Device;

namespace Resto.Front.Plugins.Brilenor
{
    /// <summary>
    /// Stateless holder for receipt printing, whose only field is the fixed culture used for
    /// amounts.
    /// </summary>
    public class PrintHelper
    {
        /// <summary>
        /// Amounts are formatted with a space between groups and a decimal comma, whatever the
        /// till's culture, so Replace leaves a single decimal point: 1234.5 prints as "1 234.50".
        /// </summary>
        private static readonly CultureInfo AmountCulture = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Returns nothing in every case. A missing printer produces a user notification and a
        /// warning, and any other failure produces only an error log entry. Points are printed and
        /// totalled as money, one point per currency unit.
        /// </summary>
        public static void PrintConsignmentNoteCheque(long orderId, List<Product> products, List<PaymentType> typePayments, int points)
        {
            // Declared outside the try so the catch block can serialize whatever was built before
            // a later step threw.
            XElement document = new XElement("doc");
            try
            {
                IPrinterRef receiptChequePrinter = PluginContext.Operations.TryGetReceiptChequePrinter();
                if (receiptChequePrinter == null)
                {
                    PluginContext.Operations.AddNotificationMessage("Ошибка печати квитанции, принтер не найден.");
                    PluginContext.Log.Warn("Cheque printing error, printer not found");
                    return;
                }

                var restaurant = PluginContext.Operations.GetHostRestaurant();
                var posHost = PluginContext.Operations.GetHostTerminal();
                // Only the first point of sale is used, both for the cash register number and for
                // the session lookup. An empty list makes First throw, which ends in the catch
                // block.
                var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().First();
                var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);

                // One feed element is used as a spacer twice. When LINQ to XML is given an element
                // that already has a parent, Add stores a copy, so the second Add does not move
                // the first.
                var feed = new XElement("np");

                document.Add(
                             new XElement("line", new XAttribute("symbols", "*"))
                             );

                document.Add(
                            new XElement("center", restaurant.Name + " ----- " + restaurant.LegalName)
                            );

                document.Add(
                           new XElement("center", "Tax ID " + restaurant.TaxId)
                           );

                document.Add(
                           new XElement("line", new XAttribute("symbols", "*"))
                           );

                document.Add(
                    new XElement("center",
                    new XElement("f1", "Товарный чек")
                    )
                    );

                document.Add(
                            new XElement("pair",
                            new XAttribute("left", string.Format("Касса: {0}", pointOfSale.CashRegister.Number)),
                            new XAttribute("right", restaurant.Address ?? "")
                            )
                            );

                document.Add(
                            new XElement("pair",
                            new XAttribute("left", "Кассовая смена:"),
                            new XAttribute("right", string.Format("{0}", cafeSession.Number))
                            )
                            );

                document.Add(
                            new XElement("pair",
                            new XAttribute("left", "Кассовая смена открыта:"),
                            new XAttribute("right", cafeSession.OpenTime.ToString("dd.MM.yyyy HH:mm"))
                            )
                            );

                document.Add(
                            new XElement("pair",
                            new XAttribute("left", "Дата:"),
                            new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                            )
                            );

                document.Add(feed);

                document.Add(
                            new XElement("center", string.Format("Заказ № {0}", orderId))
                            );

                // Cells are listed flat in column order. Each product and each modifier adds
                // exactly four cells, one per declared column, which keeps names and numbers in
                // the same row.
                var cells = new List<object>
                {
                    new XElement("linecell"),
                    new XElement("ct", "Наименование"),
                    new XElement("ct", "К-во"),
                    new XElement("ct", "Цена"),
                    new XElement("ct", "Сумма"),
                    new XElement("linecell")
                };
                foreach (var product in products)
                {
                    // Uses the current culture's ToString and then swaps a decimal comma for a
                    // point, so 2,5 prints as "2.5". Unlike payment amounts, these values get no
                    // grouping and no fixed two decimals.
                    var quantity = product.Quantity.ToString().Replace(",", ".");
                    var price = product.Price.ToString().Replace(",", ".");
                    // The line sum is computed here from price times quantity, not read from the
                    // product, so quantity 3 at price 40 prints 120.
                    var sum = (product.Price * product.Quantity).ToString().Replace(",", ".");

                    cells.Add(new XElement("ct", product.Name ?? ""));
                    cells.Add(new XElement("ct", quantity + " шт х"));
                    cells.Add(new XElement("ct", price));
                    cells.Add(new XElement("ct", sum));
                    // A null or empty modifier list adds no rows.
                    if (product.Modifiers != null && product.Modifiers.Count > 0)
                    {
                        foreach (var modifier in product.Modifiers)
                        {
                            var modifierQuantity = modifier.Quantity.ToString().Replace(",", ".");
                            var modifierPrice = modifier.Price.ToString().Replace(",", ".");
                            var modifierSum = (modifier.Price * modifier.Quantity).ToString().Replace(",", ".");
                            // Modifier rows come right after their product, and the tab and dash
                            // prefix set them apart in the name column.
                            cells.Add(new XElement("ct", "\t-" + modifier.Name));
                            cells.Add(new XElement("ct", modifierQuantity + " шт х"));
                            cells.Add(new XElement("ct", modifierPrice));
                            cells.Add(new XElement("ct", modifierSum));
                        }
                    }
                }

                // The name column is left-aligned and uses the split formatter. The three numeric
                // columns are right-aligned with autowidth.
                document.Add(
                           new XElement("table",
                               new XElement("columns",
                                   new XElement("column", new XAttribute("align", "left"), new XAttribute("formatter", "split")),
                                   new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                                   new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
                                   new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))
                               ),
                               new XElement("cells", cells)
                           )
                       );

                document.Add(
                            new XElement("line", new XAttribute("symbols", "-"))
                            );

                document.Add(
                            new XElement("left", "Оплаты:")
                            );

                // Each payment entry prints as its own line, so two cash entries show as two cash
                // lines.
                foreach (var payment in typePayments)
                {
                    var sumPayment = payment.Sum.ToString("#,##0.00", AmountCulture).Replace(",", ".");
                    document.Add(
                            new XElement("pair",
                            new XAttribute("left", payment.PaymentTypeKind == WebApiClient.Dto.ApiPaymentType.Cash ? "Наличные" : "Банковская карта"),
                            new XAttribute("right", sumPayment)
                            )
                            );
                }

                // The bonus line appears only for positive points, so zero or negative points
                // print nothing here.
                if (points > 0)
                {
                    var sumBonus = points.ToString("#,##0.00", AmountCulture).Replace(",", ".");
                    document.Add(
                        new XElement("pair",
                        new XAttribute("left", "Бонусами"),
                        new XAttribute("right", sumBonus)
                        )
                        );
                }

                // The total adds points to the payment sums, so payments of 1000 and 250 with 50
                // points give "1 300.00". With no payments and zero points it prints "0.00".
                var totalAmount = (typePayments.Sum(x => x.Sum) + points).ToString("#,##0.00", AmountCulture).Replace(",", ".");
                document.Add(
                            new XElement("line", new XAttribute("symbols", "-"))
                            );

                document.Add(
                            new XElement("pair",
                            new XAttribute("left", "ИТОГО:"),
                            new XAttribute("right", totalAmount)
                            )
                            );
                // The second use of the shared spacer, placed before the closing currency note.
                document.Add(feed);
                document.Add(
                            new XElement("center", "ВСЕ СУММЫ В РУБЛЯХ"));
                // Success is logged as soon as Print returns, with no further check.
                PluginContext.Operations.Print(receiptChequePrinter, document);

                PluginContext.Log.Info("Cheque successfully printed!");
            }
            catch (Exception ex)
            {
                // The catch covers every step above, including the lookups and the print call. The
                // document is serialized to JSON so the log shows how far building got.
                PluginContext.Log.Error("Error printing check for payment info: " + JsonConvert.SerializeObject(document), ex);
            }
        }
    }
}
