// Stands in for the missing QuadeRio API server: the signed-in transaction calls under
// _api/shared/Transactions (grids, receipts, refunds, settlement) and the CSV export, each over
// the transactions of the merchants the user may see.
using System.Globalization;
using System.Security.Claims;
using System.Text;
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public static class SharedTransactionsApi
    {
        private const string NewestFirst = "dtTransactionTimeStamp desc";

        public static void MapTransactions(this RouteGroupBuilder api)
        {
            var t = api.MapGroup("/Transactions");

            // One page of the rows the grid's Dynamic LINQ filter selects; grouped: refunds and voids under their sale.
            t.MapPost("/Query/{grouped}", (bool grouped, GridArgs args, ClaimsPrincipal user, Store store) =>
                Query(() => GridQuery.Page(Selected(store, user, grouped, args?.Filter), new GridArgs { Skip = args?.Skip, Top = args?.Top, OrderBy = args?.OrderBy }, NewestFirst)));

            t.MapPost("/QueryCount/{grouped}", (bool grouped, GridArgs args, ClaimsPrincipal user, Store store) =>
                Query(() => Selected(store, user, grouped, args?.Filter).Count));

            // The count and the dropdown options of the rows the filter selects.
            t.MapPost("/GridInitData/{grouped}", (bool grouped, GridArgs args, ClaimsPrincipal user, Store store) => Query(() =>
            {
                var rows = Selected(store, user, grouped, args?.Filter);
                List<string> Options(Func<TransactionPubInfo, string> value) => rows.Select(value).Distinct().OrderBy(x => x).ToList();
                return new TransactionGridInitData
                {
                    totTransCount = rows.Count,
                    MerchantsFilterOptions = Options(x => x.Merchant?.CompanyName),
                    PaymentMethodFilterOptions = Options(x => x.PaymentMethod),
                    TransTypeFilterOptions = Options(x => x.TransactionType),
                    TransStatusFilterOptions = Options(x => x.TransactionStatus)
                };
            }));

            t.MapGet("/GetByUID", (string TransactionUID, ClaimsPrincipal user, Store store) =>
            {
                var trans = Visible(user, store, TransactionUID);
                return trans == null ? Results.NotFound() : Results.Ok(trans);
            });

            // The earliest or latest transaction time of the user's merchants; now when there are none.
            t.MapGet("/GetBounds", (string bound, ClaimsPrincipal user, Store store) =>
            {
                var times = store.Transactions(user, false).Select(x => x.dtTransactionTimeStamp).DefaultIfEmpty(DateTime.Now);
                return bound == "Min" ? Results.Ok(times.Min()) : bound == "Max" ? Results.Ok(times.Max()) : Results.BadRequest("bound is Min or Max");
            });

            t.MapGet("/SendCustReceiptEmail", (string TransactionUID, ClaimsPrincipal user, Store store, MailSender mail) =>
            {
                var trans = Visible(user, store, TransactionUID);
                if (trans == null)
                {
                    return Results.NotFound();
                }
                if (string.IsNullOrWhiteSpace(trans.Customer?.Email))
                {
                    return Results.BadRequest("The customer gave no e-mail address");
                }
                mail.Send(trans.Customer.Email, "Your receipt from " + trans.Merchant?.CompanyName, Receipt(trans));
                return Results.Ok();
            });

            // To the merchant's contacts that take receipt notifications.
            t.MapGet("/SendMerchantReceiptEmail", (string TransactionUID, ClaimsPrincipal user, Store store, MailSender mail) =>
            {
                var trans = Visible(user, store, TransactionUID);
                if (trans == null)
                {
                    return Results.NotFound();
                }
                var to = (store.GetMerchant(trans.MerchantUID)?.EmailContacts ?? new()).Where(x => x.receiptNotifications).Select(x => x.emailAddress).ToList();
                if (to.Count == 0)
                {
                    return Results.BadRequest("No e-mail contact of the merchant takes receipt notifications");
                }
                string subject = "Receipt: " + trans.TransactionType + " " + SharedFunctions.formatCur(trans.TotalAmount) + " from " + trans.Customer?.FirstName + " " + trans.Customer?.LastName;
                to.ForEach(x => mail.Send(x, subject, Receipt(trans)));
                return Results.Ok();
            });

            // Asks the gateway again: an approved sale settles once the settle delay has passed.
            t.MapGet("/RefreshTransaction", (string TransactionUID, ClaimsPrincipal user, Store store, PaymentGateway gateway) =>
            {
                var trans = Visible(user, store, TransactionUID);
                if (trans == null)
                {
                    return Results.NotFound();
                }
                gateway.Settle(trans.TransactionUID);
                return Results.Ok(store.GetTransaction(trans.TransactionUID));
            });

            // The gateway judges from the stored sale: an unsettled one is voided whole, a settled one
            // refunded by the amount asked, up to what is left.
            t.MapPost("/Refund", (RefundInfo refund, ClaimsPrincipal user, Store store, PaymentGateway gateway) =>
            {
                var sale = refund?.Transaction == null ? null : store.GetStored(refund.Transaction.TransactionUID);
                if (sale == null || !store.MaySee(user, sale.MerchantUID))
                {
                    return Results.NotFound(new TransactionPubInfo { response_message = "Transaction not found" });
                }
                var (added, refusal) = sale.TransactionStatus == "READY" ? gateway.Void(sale.TransactionUID) : gateway.Refund(sale.TransactionUID, refund.Amount);
                if (refusal != null)
                {
                    return Results.BadRequest(new TransactionPubInfo { response_message = refusal });
                }
                added.response_message = "Success";
                return Results.Ok(added);
            });
        }

        public static void MapExport(this WebApplication app)
        {
            // Reached by a full page load, so the sign-in cookie authenticates it: the user's
            // transactions that the grid's last filter selects, newest first, as a CSV file.
            app.MapGet("/Identity/Account/export", (ClaimsPrincipal user, Store store, string o = null, string t = null, string f = null) =>
            {
                if (o != "transactions" || t != "csv")
                {
                    return Results.BadRequest("Only o=transactions&t=csv is known");
                }
                return Query(() =>
                {
                    var rows = GridQuery.Page(store.Transactions(user, false), new GridArgs { Filter = f }, NewestFirst);
                    var csv = new StringBuilder("Date,Merchant,First Name,Last Name,Email,Order ID,Invoice / Ref Number,Payment Method,Type,Status,Amount,Convenience Fee,Total,Approval Code,Transaction ID\r\n");
                    foreach (var x in rows)
                    {
                        csv.Append(string.Join(",", new object[] { x.dtTransactionTimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), x.Merchant?.CompanyName, x.Customer?.FirstName, x.Customer?.LastName,
                            x.Customer?.Email, x.OrderID, x.CustomRefNumber, x.PaymentMethod, x.TransactionType, x.TransactionStatus, x.PaymentAmount, x.ConvienenceFee, x.TotalAmount,
                            x.ApprovalCode, x.TransactionUID }.Select(Cell))).Append("\r\n");
                    }
                    return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "transactions-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
                });
            }).RequireAuthorization(SignIn.SharedCookiePolicy);
        }

        /// <summary>
        /// The user's transactions that the filter selects. Grouped: a selected sale carries all its
        /// refunds and voids, and a selected refund or void whose sale is not selected stands alone
        /// (a statement month shows a refund of an earlier month's sale).
        /// </summary>
        private static List<TransactionPubInfo> Selected(Store store, ClaimsPrincipal user, bool grouped, string filter)
        {
            var rows = GridQuery.Filtered(store.Transactions(user, false), new GridArgs { Filter = filter }).ToList();
            if (!grouped)
            {
                return rows;
            }
            var sales = store.Transactions(user, true).Where(x => x.relatedTransactions != null).ToDictionary(x => x.TransactionUID);
            var saleOf = sales.Values.SelectMany(s => s.relatedTransactions.Select(r => (r.TransactionUID, s.TransactionUID))).ToDictionary(x => x.Item1, x => x.Item2);
            var picked = rows.Select(x => x.TransactionUID).ToHashSet();
            return rows.Where(x => !(saleOf.TryGetValue(x.TransactionUID, out Guid sale) && picked.Contains(sale)))
                .Select(x => sales.GetValueOrDefault(x.TransactionUID) ?? x).ToList();
        }

        /// <summary>The transaction with its refunds and voids, when it is one of the user's merchants'; else null.</summary>
        private static TransactionPubInfo Visible(ClaimsPrincipal user, Store store, string transactionUID)
        {
            var trans = Guid.TryParse(transactionUID, out Guid uid) ? store.GetTransaction(uid) : null;
            return trans != null && store.MaySee(user, trans.MerchantUID) ? trans : null;
        }

        /// <summary>Runs a query built from the client's filter text; a filter that does not parse or apply is the client's fault (400).</summary>
        private static IResult Query<T>(Func<T> query)
        {
            try
            {
                var result = query();
                return result is IResult r ? r : Results.Ok(result);
            }
            catch (Exception ex) when (ex is System.Linq.Dynamic.Core.Exceptions.ParseException || ex is InvalidOperationException || ex is NullReferenceException)
            {
                return Results.BadRequest("The filter cannot be applied: " + ex.Message);
            }
        }

        private static string Cell(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>The plain-text receipt the e-mails carry.</summary>
        public static string Receipt(TransactionPubInfo t)
        {
            var m = t.Merchant;
            var c = t.Customer;
            return string.Join("\r\n", new[]
            {
                m?.CompanyName, m?.AddressLine1, m?.AddressLine2, (m?.City + " " + m?.State + " " + m?.PostalCode).Trim(), m?.PhoneNumber, "",
                "Date: " + t.dtTransactionTimeStamp.ToString("G", CultureInfo.GetCultureInfo("en-US")),
                "Customer: " + c?.FirstName + " " + c?.LastName,
                "Payment Method: " + t.PaymentMethod,
                "Order ID: " + t.OrderID,
                "Invoice / Ref Number: " + t.CustomRefNumber,
                "Amount: " + SharedFunctions.formatCur(t.PaymentAmount),
                "Convenience Fee: " + SharedFunctions.formatCur(t.ConvienenceFee),
                "Total: " + SharedFunctions.formatCur(t.TotalAmount),
                "Status: " + t.TransactionType + " " + t.TransactionStatus,
                "Approval Code: " + t.ApprovalCode,
                "Transaction ID: " + t.TransactionUID
            }.Where(x => x != null && (x == "" || x.Trim().Length > 0)));
        }
    }
}
