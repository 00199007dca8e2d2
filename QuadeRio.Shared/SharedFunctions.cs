using System;
using System.Globalization;
using System.Linq;

namespace QuadeRio.Shared
{
    public static class SharedFunctions
    {
        /// <summary>
        /// Currency text of an amount, in US dollars whatever the browser's culture.
        /// </summary>
        public static string formatCur(double amount)
        {
            return amount.ToString("C", CultureInfo.GetCultureInfo("en-US"));
        }

        /// <summary>
        /// The convenience fee of a payment: the rate's fixed part plus its percentage of the
        /// amount, rounded to cents. No amount, no fee.
        /// </summary>
        public static double GetFee(double payAmount, double transFixedFee, double transPerFee)
        {
            if (payAmount <= 0)
            {
                return 0;
            }
            // In decimal, so that a fee of exactly half a cent rounds up as it reads.
            return (double)Math.Round((decimal)transFixedFee + (decimal)payAmount * (decimal)transPerFee / 100, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// An approved sale that is not yet settled can be voided; a settled one can be refunded
        /// while its refunds have not taken all of it back. Nothing else can.
        /// </summary>
        public static bool refundPossible(TransactionPubInfo trans)
        {
            if (trans == null || trans.ZentelixType != ZentelixTransType.Sale)
            {
                return false;
            }
            if (trans.ZentelixStatus == ZentelixTransStatus.Approved)
            {
                return !IsVoided(trans);
            }
            return trans.ZentelixStatus == ZentelixTransStatus.Complete && RefundableAmount(trans) > 0;
        }

        /// <summary>
        /// What is left of a sale to refund: its total less what its refunds took back (refunds
        /// carry negative totals).
        /// </summary>
        public static double RefundableAmount(TransactionPubInfo trans)
        {
            double refunded = (trans.relatedTransactions ?? new System.Collections.Generic.List<TransactionPubInfo>())
                .Where(x => x.ZentelixType == ZentelixTransType.Refund && x.ZentelixStatus != ZentelixTransStatus.Declined && x.ZentelixStatus != ZentelixTransStatus.Error)
                .Sum(x => -x.TotalAmount);
            return Math.Round(trans.TotalAmount - refunded, 2);
        }

        public static bool IsVoided(TransactionPubInfo trans)
        {
            return trans.relatedTransactions != null && trans.relatedTransactions.Any(x => x.ZentelixType == ZentelixTransType.Void);
        }
    }
}
