/*
 * Unit-tests the shared fee, status-mapping and refund rules on transactions built in memory, with
 * no server. Sale makes a sale with its related rows and Related makes a refund or void, so each
 * case shows the rule that RefundInfo and refundPossible apply.
 */
using QuadeRio.Shared;
using Xunit;

namespace GarlaTix.Tests
{
    public class SharedRulesTests
    {
        static TransactionPubInfo Sale(string status, double total, params TransactionPubInfo[] related) =>
            new TransactionPubInfo { TransactionType = "SALE", TransactionStatus = status, TotalAmount = total, relatedTransactions = related.ToList() };

        static TransactionPubInfo Related(string type, double total, string status = "COMPLETE") =>
            new TransactionPubInfo { TransactionType = type, TransactionStatus = status, TotalAmount = total };

        [Fact]
        public void Fee_is_fixed_part_plus_percentage_rounded_to_cents_and_nothing_without_an_amount()
        {
            // The fee on 100 is 0.75 + 2.5% of 100 = 3.25, and 3.1% of 10.99 is 0.3407, which
            // rounds to 0.34. Likewise, 0.30 + 2.9% of 5 rounds to 0.45, and a zero amount gives
            // no fee even with a fixed part.
            Assert.Equal(3.25, SharedFunctions.GetFee(100, 0.75, 2.5));
            Assert.Equal(0.34, SharedFunctions.GetFee(10.99, 0, 3.1));
            Assert.Equal(0.45, SharedFunctions.GetFee(5, 0.30, 2.9));
            Assert.Equal(0, SharedFunctions.GetFee(0, 0.75, 2.5));
        }

        [Fact]
        public void Gateway_words_map_to_portal_status_and_type()
        {
            Assert.Equal(ZentelixTransStatus.Approved, Sale("READY", 10).ZentelixStatus);
            Assert.Equal(ZentelixTransStatus.Processed, Sale("COMPLETE", 10).ZentelixStatus);
            Assert.Equal(ZentelixTransStatus.Complete, Sale("COMPLETE", 10).ZentelixStatus);
            Assert.Equal(ZentelixTransStatus.Declined, Sale("DECLINED", 10).ZentelixStatus);
            Assert.Equal(ZentelixTransStatus.Error, Sale("ERROR", 10).ZentelixStatus);
            Assert.Equal(ZentelixTransType.Refund, Related("REFUND", -5).ZentelixType);
            Assert.Equal(ZentelixTransType.Void, Related("VOID", -5).ZentelixType);
        }

        [Fact]
        public void Unsettled_sale_is_voided_whole_once()
        {
            // A READY sale is not settled, so its only option is a void of its whole 103.25; once
            // a VOID is nested, no further refund is possible.
            var info = new RefundInfo(Sale("READY", 103.25));
            Assert.True(info.RefundPossible);
            Assert.True(info.IsVoid);
            Assert.Equal(103.25, info.MaxAmount);

            var voided = Sale("READY", 103.25, Related("VOID", -103.25));
            Assert.False(SharedFunctions.refundPossible(voided));
            Assert.False(new RefundInfo(voided).RefundPossible);
        }

        [Fact]
        public void Settled_sale_is_refunded_up_to_what_its_refunds_left()
        {
            // The declined refund does not count, so 100 − 30 = 70 can still be refunded, while
            // refunds of 30 and 70 use up the whole sale.
            var sale = Sale("COMPLETE", 100, Related("REFUND", -30), Related("REFUND", -20, "DECLINED"));
            var info = new RefundInfo(sale);
            Assert.True(info.RefundPossible);
            Assert.False(info.IsVoid);
            Assert.Equal(70, info.MaxAmount);

            var refundedWhole = Sale("COMPLETE", 100, Related("REFUND", -30), Related("REFUND", -70));
            Assert.False(SharedFunctions.refundPossible(refundedWhole));
        }

        [Fact]
        public void Nothing_else_can_be_refunded()
        {
            // Declined and errored sales, a refund itself and a null transaction all allow no
            // refund.
            Assert.False(SharedFunctions.refundPossible(Sale("DECLINED", 10)));
            Assert.False(SharedFunctions.refundPossible(Sale("ERROR", 10)));
            Assert.False(SharedFunctions.refundPossible(Related("REFUND", -10)));
            Assert.False(new RefundInfo(null).RefundPossible);
        }
    }
}
