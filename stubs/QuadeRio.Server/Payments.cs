// Stands in for the missing QuadeRio API server: the payment service behind the public
// (_api/pub/Payments/Pay/) and the signed-in (_api/shared/Payments/Pay/) payment calls.
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public class Payments
    {
        private readonly Store store;
        private readonly PaymentGateway gateway;
        private readonly ILogger<Payments> log;

        public Payments(Store store, PaymentGateway gateway, ILogger<Payments> log)
        {
            this.store = store;
            this.gateway = gateway;
            this.log = log;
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

            var result = store.GetTransaction(t.TransactionUID);
            result.response_message = "Success";
            return result;
        }
    }
}
