// Stands in for the missing QuadeRio API server's payment gateways (Base Commerce, Nuvei): it
// decides from the input and keeps its transactions in the Store.
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    /// <summary>The gateway's answer to a charge.</summary>
    public class GatewayAnswer
    {
        public bool Approved { get; set; }
        public string Reason { get; set; }
        public string ResponseCode { get; set; }
        public string ApprovalCode { get; set; }
        public string UniqueRef { get; set; }
        public string AVSResponseCode { get; set; }
        public string CCVResponseCode { get; set; }
    }

    public class PaymentGateway
    {
        private readonly Store store;
        private readonly IConfiguration config;
        private readonly ILogger<PaymentGateway> log;

        public PaymentGateway(Store store, IConfiguration config, ILogger<PaymentGateway> log)
        {
            this.store = store;
            this.config = config;
            this.log = log;
        }

        /// <summary>
        /// A card is approved when its number passes the Luhn check, its expiry is not past and
        /// its CVV has 3 or 4 digits; ACH when the routing number passes the ABA checksum.
        /// </summary>
        public GatewayAnswer Charge(PaymentFormInfo p, string method)
        {
            var a = new GatewayAnswer { UniqueRef = Store.NewCode(10), AVSResponseCode = "", CCVResponseCode = "" };
            if (method == "Credit")
            {
                var c = p.cardInfo;
                string number = Store.Digits(c.cardNumber);
                bool cvvOk = System.Text.RegularExpressions.Regex.IsMatch(c.cardCVV ?? "", @"^\d{3,4}$");
                a.CCVResponseCode = cvvOk ? "M" : "N";
                a.AVSResponseCode = p.billingInfo?.AVSType == "Zip Only" ? "Z" : p.billingInfo?.AVSType == "None" ? "" : "Y";
                (a.Reason, a.ResponseCode) = !Luhn(number) ? ("card number fails the Luhn check", "14")
                    : !NotExpired(c.cardExpirationMonth, c.cardExpirationYear) ? ("card expired", "54")
                    : !cvvOk ? ("CVV must have 3 or 4 digits", "N7") : (null, "00");
            }
            else
            {
                (a.Reason, a.ResponseCode) = AbaChecksum(p.achInfo.routingNumber) ? (null, "00") : ("routing number fails the ABA checksum", "05");
            }
            a.Approved = a.Reason == null;
            a.ApprovalCode = a.Approved ? Store.NewCode(6) : "";
            return a;
        }

        public static bool Luhn(string digits)
        {
            if (digits.Length < 12 || digits.Length > 19 || !digits.All(char.IsDigit))
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    d = d * 2 > 9 ? d * 2 - 9 : d * 2;
                }
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>A card is good through the last day of its expiry month.</summary>
        public static bool NotExpired(string month, string year)
        {
            return int.TryParse(month, out int m) && int.TryParse(year, out int y) && m >= 1 && m <= 12
                && (y > DateTime.Today.Year || (y == DateTime.Today.Year && m >= DateTime.Today.Month));
        }

        public static bool AbaChecksum(string routing)
        {
            if (routing == null || routing.Length != 9 || !routing.All(char.IsDigit))
            {
                return false;
            }
            int[] d = routing.Select(x => x - '0').ToArray();
            return (3 * (d[0] + d[3] + d[6]) + 7 * (d[1] + d[4] + d[7]) + d[2] + d[5] + d[8]) % 10 == 0;
        }

        /// <summary>
        /// Settles an approved, unvoided sale (READY becomes COMPLETE) once the settle delay from
        /// the settings has passed since it was made. True when it is settled now.
        /// </summary>
        public bool Settle(Guid transactionUID)
        {
            double delay = config.GetValue<double>("Gateway:SettleDelayMinutes");
            bool settled = false;
            store.Write(d =>
            {
                var t = d.Transactions.FirstOrDefault(x => x.TransactionUID == transactionUID);
                if (t == null || t.TransactionType != "SALE" || t.TransactionStatus != "READY"
                    || d.Transactions.Any(x => x.ParentUID == t.TransactionUID && x.TransactionType == "VOID")
                    || DateTime.Now < t.dtTransactionTimeStamp.AddMinutes(delay))
                {
                    return;
                }
                t.TransactionStatus = "COMPLETE";
                t.SettlementDate = DateTime.Now;
                t.FundingDate = DateTime.Today.AddDays(1);
                settled = true;
            });
            if (settled)
            {
                log.LogInformation("Gateway settled sale {TransactionUID}", transactionUID);
            }
            return settled;
        }

        /// <summary>Voids an unsettled sale whole: a VOID transaction with the negated amounts. Null and the reason when refused.</summary>
        public (TransactionPubInfo Void, string Error) Void(Guid saleUID)
        {
            return Related(saleUID, "VOID", 0);
        }

        /// <summary>Refunds part or all of what is left of a settled sale: a REFUND transaction with a negative total.</summary>
        public (TransactionPubInfo Refund, string Error) Refund(Guid saleUID, double amount)
        {
            return Related(saleUID, "REFUND", Math.Round(amount, 2));
        }

        private (TransactionPubInfo, string) Related(Guid saleUID, string type, double amount)
        {
            string error = null;
            var added = new StoredTransaction();
            store.Write(d =>
            {
                var sale = d.Transactions.FirstOrDefault(x => x.TransactionUID == saleUID);
                var children = d.Transactions.Where(x => x.ParentUID == saleUID && x.ParentUID != Guid.Empty).ToList();
                double left = sale == null ? 0 : Math.Round(sale.TotalAmount + children.Where(x => x.TransactionType == "REFUND").Sum(x => x.TotalAmount), 2);
                if (sale == null || sale.TransactionType != "SALE")
                {
                    error = "Transaction not found";
                }
                else if (children.Any(x => x.TransactionType == "VOID"))
                {
                    error = "This sale is already voided";
                }
                else if (type == "VOID" && sale.TransactionStatus != "READY")
                {
                    error = "Only an approved sale that is not settled yet can be voided";
                }
                else if (type == "REFUND" && sale.TransactionStatus != "COMPLETE")
                {
                    error = "Only a settled sale can be refunded";
                }
                else if (type == "REFUND" && left <= 0)
                {
                    error = "This sale is refunded in full";
                }
                else if (type == "REFUND" && (amount <= 0 || amount > left + 0.001))
                {
                    error = "The refund must be more than $0.00 and at most " + SharedFunctions.formatCur(left);
                }
                if (error != null)
                {
                    return;
                }
                added = Store.Copy(sale);
                added.TransactionUID = Guid.NewGuid();
                added.ParentUID = sale.TransactionUID;
                added.TransactionType = type;
                added.dtTransactionTimeStamp = DateTime.Now;
                added.UniqueRef = Store.NewCode(10);
                added.ApprovalCode = Store.NewCode(6);
                added.ResponseCode = "00";
                added.AVSResponseCode = added.CCVResponseCode = "";
                if (type == "VOID")
                {
                    // A void is accepted at once and never settles; it cancels the whole sale.
                    added.TransactionStatus = "READY";
                    added.PaymentAmount = -sale.PaymentAmount;
                    added.ConvienenceFee = -sale.ConvienenceFee;
                    added.TotalAmount = -sale.TotalAmount;
                }
                else
                {
                    added.TransactionStatus = "COMPLETE";
                    added.PaymentAmount = added.TotalAmount = -amount;
                    added.ConvienenceFee = 0;
                    added.SettlementDate = DateTime.Now;
                    added.FundingDate = DateTime.Today.AddDays(1);
                }
                added.AuthorizedAmount = added.TotalAmount;
                d.Transactions.Add(added);
            });
            if (error != null)
            {
                log.LogWarning("Gateway refused {Type} of {SaleUID}: {Error}", type, saleUID, error);
                return (null, error);
            }
            log.LogInformation("Gateway made {Type} {TransactionUID} of sale {SaleUID} for {Total}", type, added.TransactionUID, saleUID, added.TotalAmount);
            return (store.GetTransaction(added.TransactionUID), null);
        }
    }
}
