// Stands in for the missing QuadeRio API server: the payment service behind the public
// (_api/pub/Payments/Pay/) and the signed-in (_api/shared/Payments/Pay/) payment calls.
using AspNetCoreRateLimit;
using Microsoft.Extensions.Options;
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public class Payments
    {
        private readonly Store store;
        private readonly PaymentGateway gateway;
        private readonly ILogger<Payments> log;
        private readonly IIpPolicyStore policies;
        private readonly IpRateLimitOptions limits;
        private readonly IHttpContextAccessor http;

        public Payments(Store store, PaymentGateway gateway, ILogger<Payments> log, IIpPolicyStore policies, IOptions<IpRateLimitOptions> limits, IHttpContextAccessor http)
        {
            this.store = store;
            this.gateway = gateway;
            this.log = log;
            this.policies = policies;
            this.limits = limits.Value;
            this.http = http;
        }

        /// <summary>
        /// Checks the payment against the stored merchant (the client's copy of it is not trusted),
        /// computes the fee, asks the gateway and stores the sale. The answer's response_message is
        /// "Success" when the gateway decided (approved or declined), else the reason it was refused,
        /// in which case nothing is stored.
        /// </summary>
        public TransactionPubInfo Pay(PaymentFormInfo p, string ipAddress)
        {
            var m = p?.merchantInfo == null ? null : store.GetMerchant(p.merchantInfo.MerchantUID);
            string method = p?.PayMethod ?? (p?.cardInfo != null ? "Credit" : p?.achInfo != null ? "ACH" : null);
            var terminal = m == null ? null : Store.Terminal(m);
            double amount = Math.Round(p?.orderInfo?.PayAmount ?? 0, 2);
            double min = m?.MerchantFPInfo?.minChargeAmount ?? 0;
            string refusal =
                m == null ? "Merchant not found"
                : m.MerchantStatus != "Active" ? "This merchant is not taking payments"
                : (method == "Credit" && p.cardInfo == null) || (method == "ACH" && p.achInfo == null) || (method != "Credit" && method != "ACH") ? "Enter the payment details"
                : method == "Credit" && !terminal.CCActive ? "This merchant does not take card payments"
                : method == "ACH" && !terminal.ACHActive ? "This merchant does not take ACH payments"
                : p.billingInfo == null ? "Enter the billing details"
                : amount <= 0 || amount < min ? "The smallest payment this merchant takes is " + SharedFunctions.formatCur(Math.Max(min, 0.01))
                : null;
            if (refusal != null)
            {
                log.LogWarning("Payment refused for merchant {MerchantUID} from {IpAddress}: {Reason}", p?.merchantInfo?.MerchantUID, ipAddress, refusal);
                if (m != null && amount < min)
                {
                    FlagAbuse(ipAddress, "a payment below the merchant's minimum");
                }
                return new TransactionPubInfo { response_message = refusal };
            }

            var rate = method == "Credit" ? m.CreditRate : m.ACHRate;
            double fee = SharedFunctions.GetFee(amount, rate?.transFixedFee ?? 0, rate?.transPerFee ?? 0);
            var answer = gateway.Charge(p, method);
            var b = p.billingInfo;
            var t = new StoredTransaction
            {
                TransactionUID = Guid.NewGuid(),
                MerchantUID = m.MerchantUID,
                Customer = new Customer
                {
                    FirstName = b.billToFirstName ?? "",
                    LastName = b.billToLastName ?? "",
                    Email = b.billToEmail ?? "",
                    Phone = ((b.billToPhoneCountryCode ?? "") + " " + (b.billToPhone ?? "")).Trim(),
                    Address1 = b.billToAddress1 ?? "",
                    Address2 = b.billToAddress2 ?? "",
                    City = b.billToCity ?? "",
                    State = b.billToState ?? "",
                    PostalCode = b.billToPostalCode ?? "",
                    Country = b.billToCountry ?? "",
                    ipAddress = ipAddress ?? ""
                },
                Gateway = m.Gateway,
                OrderID = DateTime.Now.ToString("yyMMddHHmmss") + Random.Shared.Next(100, 1000),
                PaymentMethod = method,
                CustomRefNumber = p.orderInfo.customRefNumber,
                paymentNotes = p.orderInfo.paymentNotes,
                TransactionType = "SALE",
                TransactionStatus = answer.Approved ? "READY" : "DECLINED",
                dtTransactionTimeStamp = DateTime.Now,
                PaymentAmount = amount,
                ConvienenceFee = fee,
                TotalAmount = Math.Round(amount + fee, 2),
                AuthorizedAmount = answer.Approved ? Math.Round(amount + fee, 2) : 0,
                Currency = "USD",
                UniqueRef = answer.UniqueRef,
                ResponseCode = answer.ResponseCode,
                AVSResponseCode = answer.AVSResponseCode,
                CCVResponseCode = answer.CCVResponseCode,
                ApprovalCode = answer.ApprovalCode
            };
            store.AddTransaction(t);
            log.LogInformation("Payment {TransactionUID} for merchant {MerchantUID} from {IpAddress}: {Method} {Total} {Status}{Reason}",
                t.TransactionUID, m.MerchantUID, ipAddress, method, SharedFunctions.formatCur(t.TotalAmount), t.TransactionStatus,
                answer.Approved ? "" : " (" + answer.Reason + ")");

            DateTime hourAgo = DateTime.Now.AddHours(-1);
            if (!answer.Approved && store.Read(d => d.Transactions.Count(x => x.TransactionStatus == "DECLINED" && x.dtTransactionTimeStamp >= hourAgo
                && x.Customer?.ipAddress == t.Customer.ipAddress)) >= 3)
            {
                FlagAbuse(ipAddress, "3 declined payments within an hour");
            }

            var result = store.GetTransaction(t.TransactionUID);
            result.response_message = "Success";
            return result;
        }

        /// <summary>
        /// A public payment from this IP looks like abuse (the IP rate limits page lists when): the
        /// first offense limits its public payments to 3 per hour, the second to 3 per day. The
        /// virtual terminal's payments are never flagged.
        /// </summary>
        private void FlagAbuse(string ip, string why)
        {
            if (string.IsNullOrEmpty(ip) || http.HttpContext?.Request.Path.StartsWithSegments("/_api/pub") != true)
            {
                return;
            }
            const string pay = "*:/_api/pub/Payments/Pay";
            string period = null;
            IpRules.Change(policies, limits, list =>
            {
                var policy = list.FirstOrDefault(x => x.Ip == ip);
                var rules = policy?.Rules ?? new List<RateLimitRule>();
                period = new[] { "1h", "1d" }.FirstOrDefault(x => !rules.Any(r => r.Endpoint == pay && r.Period == x && r.Limit <= 3));
                if (period != null)
                {
                    rules.Add(new RateLimitRule { Endpoint = pay, Period = period, Limit = 3 });
                    if (policy == null)
                    {
                        list.Add(new IpRateLimitPolicy { Ip = ip, Rules = rules });
                    }
                }
            });
            log.LogWarning("IP {IpAddress} flagged for abuse ({Why}): {Rule}", ip, why, period == null ? "already limited" : "3 payments per " + period);
        }
    }
}
