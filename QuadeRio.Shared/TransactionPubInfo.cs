/*
 * Describes a gateway transaction as the portal passes it around. The gateway's type and status
 * words stay as strings, and computed properties read them into the portal's two enums.
 * SharedFunctions uses those enums and a sale's related refunds and voids to decide whether it can
 * be voided or refunded. RefundInfo takes that decision and the amount limit once, when it is
 * built from a transaction. Customer holds the payer's contact, address and IP address.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QuadeRio.Shared
{
    /// <summary>
    /// The portal's own reading of a gateway's transaction status. Processed and Complete name the
    /// same state: a settled transaction.
    /// </summary>
    public enum ZentelixTransStatus
    {
        Unknown,
        Approved,
        Declined,
        Complete,
        /// <summary>
        /// Shares Complete's value, so == treats the two as one and a switch cannot have a case for
        /// each.
        /// </summary>
        Processed = Complete,
        Error
    }

    public enum ZentelixTransType
    {
        Unknown,
        Sale,
        Refund,
        Void
    }

    public class TransactionPubInfo
    {
        public Guid TransactionUID { get; set; }
        public Guid MerchantUID { get; set; }
        public MerchantPubInfo Merchant { get; set; }
        public Customer Customer { get; set; }
        public string Gateway { get; set; }
        public string OrderID { get; set; }
        public string PaymentMethod { get; set; }
        public string CustomRefNumber { get; set; }
        public string paymentNotes { get; set; }
        /// <summary>The gateway's word: SALE, REFUND or VOID.</summary>
        public string TransactionType { get; set; }
        /// <summary>The gateway's word: READY, COMPLETE, DECLINED or ERROR.</summary>
        public string TransactionStatus { get; set; }
        public DateTime dtTransactionTimeStamp { get; set; }
        public DateTime SettlementDate { get; set; }
        public DateTime FundingDate { get; set; }
        public double TotalAmount { get; set; }
        public double PaymentAmount { get; set; }
        public double ConvienenceFee { get; set; }
        public string Currency { get; set; }
        public double AuthorizedAmount { get; set; }
        public string UniqueRef { get; set; }
        public string ResponseCode { get; set; }
        public string AVSResponseCode { get; set; }
        public string CCVResponseCode { get; set; }
        public string ApprovalCode { get; set; }
        public string response_message { get; set; }
        /// <summary>Refunds and voids of this sale, filled when transactions are grouped.</summary>
        public List<TransactionPubInfo> relatedTransactions { get; set; }

        /// <summary>
        /// Computed from TransactionStatus on every read and never serialized, so the receiving
        /// side derives it again from the string. The match is exact and case-sensitive: "Complete"
        /// or "READY " gives Unknown.
        /// </summary>
        [JsonIgnore]
        public ZentelixTransStatus ZentelixStatus
        {
            get
            {
                switch (TransactionStatus)
                {
                    // An approved sale that is not yet settled; refundPossible lets it be voided
                    // rather than refunded.
                    case "READY": return ZentelixTransStatus.Approved;
                    case "COMPLETE": return ZentelixTransStatus.Complete;
                    case "DECLINED": return ZentelixTransStatus.Declined;
                    case "ERROR": return ZentelixTransStatus.Error;
                    default: return ZentelixTransStatus.Unknown;
                }
            }
        }

        /// <summary>
        /// Computed and not serialized, as ZentelixStatus is, and matched the same exact way:
        /// "Sale" gives Unknown.
        /// </summary>
        [JsonIgnore]
        public ZentelixTransType ZentelixType
        {
            get
            {
                switch (TransactionType)
                {
                    case "SALE": return ZentelixTransType.Sale;
                    case "REFUND": return ZentelixTransType.Refund;
                    case "VOID": return ZentelixTransType.Void;
                    default: return ZentelixTransType.Unknown;
                }
            }
        }
    }

    public class Customer
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string ipAddress { get; set; }
    }

    public class RefundInfo
    {
        /// <summary>
        /// Leaves no transaction, RefundPossible and IsVoid false and both amounts 0.
        /// </summary>
        public RefundInfo()
        {
        }

        /// <summary>
        /// Decides at construction whether the sale can be undone, how, and for how much; the
        /// fields don't follow later changes to the transaction. A null or non-sale transaction
        /// leaves RefundPossible false and the amounts at 0.
        /// </summary>
        public RefundInfo(TransactionPubInfo trans)
        {
            Transaction = trans;
            RefundPossible = SharedFunctions.refundPossible(trans);
            if (RefundPossible)
            {
                // Approved means not yet settled; otherwise refundPossible has already required a
                // settled sale with something left to refund.
                IsVoid = trans.ZentelixStatus == ZentelixTransStatus.Approved;
                // A settled 100.00 sale with one refund of -30.00 gives 100.00 - 30.00 = 70.00; an
                // approved 100.00 sale gives its whole 100.00.
                MaxAmount = IsVoid ? trans.TotalAmount : SharedFunctions.RefundableAmount(trans);
                // Starts at the most that can go back.
                Amount = MaxAmount;
            }
        }

        /// <summary>The sale to void or refund.</summary>
        public TransactionPubInfo Transaction { get; set; }
        public bool RefundPossible { get; set; }
        /// <summary>An unsettled sale is voided whole; a settled one is refunded.</summary>
        public bool IsVoid { get; set; }
        public double MaxAmount { get; set; }
        public double Amount { get; set; }
    }
}
