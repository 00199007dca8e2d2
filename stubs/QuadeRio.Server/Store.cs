// Stands in for the missing QuadeRio API server: its in-memory store, loaded at start from
// seed.json; changes last until the server stops.
using System.Security.Claims;
using System.Text.Json;
using QuadeRio.Shared;
using QuadeRio.Shared.Models;

namespace QuadeRio.Server
{
    /// <summary>A user of the sign-in stand-in; Password is never sent to the client.</summary>
    public class StoredUser : UserInfo
    {
        public string Password { get; set; }

        public UserInfo ToInfo() => new UserInfo { UserID = UserID, UserName = UserName, Role = Role, LockoutEnd = LockoutEnd };
    }

    /// <summary>
    /// A transaction as the gateway keeps it: ParentUID links a refund or void to its sale
    /// (Guid.Empty for a sale). DaysAgo and Hour place a seeded one relative to today.
    /// </summary>
    public class StoredTransaction : TransactionPubInfo
    {
        public Guid ParentUID { get; set; }
        public int DaysAgo { get; set; }
        public double Hour { get; set; }
    }

    /// <summary>Everything the store holds, in the shape of seed.json.</summary>
    public class StoreData
    {
        public List<StoredUser> Users { get; set; } = new();
        public List<Merchant> Merchants { get; set; } = new();
        public List<Rate> Rates { get; set; } = new();
        public List<Fee> Fees { get; set; } = new();
        public List<Agent> Agents { get; set; } = new();
        /// <summary>The one list of assignments; Merchant.AssignedUsers is filled from it on read.</summary>
        public List<MerchantUsers> MerchantUsers { get; set; } = new();
        public List<string> NotificationEmails { get; set; } = new();
        public List<string> ReceiptEmails { get; set; } = new();
        public List<StoredTransaction> Transactions { get; set; } = new();
    }

    /// <summary>
    /// The in-memory store, a singleton. Every read and write of Data goes through Read/Write (one
    /// lock); what leaves the store is a copy, so callers may change it freely.
    /// </summary>
    public class Store
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private readonly object gate = new();
        private readonly StoreData data;

        public Store(string seedFile)
        {
            data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(seedFile), Json);
            foreach (var m in data.Merchants)
            {
                m.CreditRate = m.ACHRate = null;
                m.Fees = null;
                m.AssignedUsers = null;
            }
            // Seeded transactions are dated relative to today, so the reports always have months to show.
            foreach (var t in data.Transactions)
            {
                var m = data.Merchants.First(x => x.MerchantUID == t.MerchantUID);
                var sale = data.Transactions.FirstOrDefault(x => x.TransactionUID == t.ParentUID);
                t.dtTransactionTimeStamp = DateTime.Today.AddDays(-t.DaysAgo).AddHours(t.Hour);
                if (t.dtTransactionTimeStamp > DateTime.Now)
                {
                    t.dtTransactionTimeStamp = DateTime.Now;
                }
                t.Gateway = m.Gateway;
                t.Currency = "USD";
                t.Customer ??= sale?.Customer;
                t.OrderID ??= sale?.OrderID;
                t.PaymentMethod ??= sale?.PaymentMethod;
                t.UniqueRef ??= NewCode(10);
                if (t.TransactionType == "SALE")
                {
                    var rate = data.Rates.FirstOrDefault(x => x.RateUID == (t.PaymentMethod == "ACH" ? m.ACHRateUID : m.CreditRateUID));
                    t.ConvienenceFee = SharedFunctions.GetFee(t.PaymentAmount, rate?.transFixedFee ?? 0, rate?.transPerFee ?? 0);
                    t.TotalAmount = Math.Round(t.PaymentAmount + t.ConvienenceFee, 2);
                }
                else if (t.TransactionType == "VOID")
                {
                    t.PaymentAmount = -sale.PaymentAmount;
                    t.ConvienenceFee = -sale.ConvienenceFee;
                    t.TotalAmount = -sale.TotalAmount;
                }
                else
                {
                    t.TotalAmount = t.PaymentAmount;
                }
                bool accepted = t.TransactionStatus == "READY" || t.TransactionStatus == "COMPLETE";
                t.AuthorizedAmount = accepted ? t.TotalAmount : 0;
                t.ResponseCode ??= accepted ? "00" : t.TransactionStatus == "DECLINED" ? "05" : "96";
                t.ApprovalCode ??= accepted ? NewCode(6) : "";
                if (t.TransactionStatus == "COMPLETE")
                {
                    t.SettlementDate = t.dtTransactionTimeStamp.Date.AddDays(1);
                    t.FundingDate = t.dtTransactionTimeStamp.Date.AddDays(2);
                }
            }
        }

        public T Read<T>(Func<StoreData, T> read)
        {
            lock (gate)
            {
                return read(data);
            }
        }

        public void Write(Action<StoreData> write)
        {
            lock (gate)
            {
                write(data);
            }
        }

        /// <summary>A deep copy through JSON, as the declared type T (a StoredTransaction copied as TransactionPubInfo loses its extras).</summary>
        public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json);

        /// <summary>Random upper-case letters and digits, for approval codes and gateway references.</summary>
        public static string NewCode(int length)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Range(0, length).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
        }

        /// <summary>The digits of a text, for phone and card numbers typed with separators.</summary>
        public static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        public static bool IsAdmin(ClaimsPrincipal user) => user.IsInRole("Admin");

        public static string UserId(ClaimsPrincipal user) => user.FindFirst("sub")?.Value;

        /// <summary>The merchants a signed-in user may see: all for an Admin, the assigned ones for a Merchant user.</summary>
        public HashSet<Guid> MerchantUIDsFor(ClaimsPrincipal user)
        {
            string id = UserId(user);
            return Read(d => IsAdmin(user)
                ? d.Merchants.Select(x => x.MerchantUID).ToHashSet()
                : d.MerchantUsers.Where(x => x.UserId == id && id != null).Select(x => x.MerchantUID).ToHashSet());
        }

        public bool MaySee(ClaimsPrincipal user, Guid merchantUID) => MerchantUIDsFor(user).Contains(merchantUID);

        /// <summary>A copy of a merchant with CreditRate, ACHRate, Fees and AssignedUsers filled from their lists; null when unknown.</summary>
        public Merchant GetMerchant(Guid merchantUID) => GetMerchants().FirstOrDefault(x => x.MerchantUID == merchantUID);

        public List<Merchant> GetMerchants()
        {
            return Read(d => d.Merchants.Select(m =>
            {
                var c = Copy(m);
                c.CreditRate = Copy(d.Rates.FirstOrDefault(x => x.RateUID == m.CreditRateUID));
                c.ACHRate = Copy(d.Rates.FirstOrDefault(x => x.RateUID == m.ACHRateUID));
                c.Fees = Copy(d.Fees.Where(x => x.MerchantUID == m.MerchantUID).ToList());
                c.AssignedUsers = Copy(d.MerchantUsers.Where(x => x.MerchantUID == m.MerchantUID).ToList());
                return c;
            }).ToList());
        }

        /// <summary>Which payment kinds the merchant's chosen gateway takes.</summary>
        public static MerchantTerminalInfo Terminal(Merchant m)
        {
            return m.Gateway == "Nuvei"
                ? new MerchantTerminalInfo { CCActive = m.NuveiInfo?.CCActive == true, ACHActive = m.NuveiInfo?.ACHActive == true }
                : new MerchantTerminalInfo { CCActive = m.BaseCommInfo?.CCActive == true, ACHActive = m.BaseCommInfo?.ACHActive == true };
        }

        /// <summary>The public view of a merchant read by GetMerchant (rates filled); contacts only when asked.</summary>
        public static MerchantPubInfo ToPubInfo(Merchant m, bool withContacts = true)
        {
            return new MerchantPubInfo
            {
                MerchantUID = m.MerchantUID,
                CompanyName = m.CompanyName,
                ShortName = m.ShortName,
                PhoneNumber = m.PhoneNumber,
                AddressLine1 = m.AddressLine1,
                AddressLine2 = m.AddressLine2,
                City = m.City,
                State = m.State,
                PostalCode = m.PostalCode,
                MerchantStatus = m.MerchantStatus,
                Logo = m.Logo,
                EmailContacts = withContacts ? m.EmailContacts : null,
                MerchantFPInfo = m.MerchantFPInfo,
                CreditRate = m.CreditRate,
                ACHRate = m.ACHRate,
                TerminalInfo = Terminal(m)
            };
        }

        /// <summary>
        /// The transactions of the merchants the user may see, as copies with Merchant (without
        /// contacts and logo) filled, ready for Dynamic LINQ. Grouped: only sales (and rows with no
        /// sale) at the top, each with its refunds and voids in relatedTransactions. Not grouped:
        /// every row, relatedTransactions left null.
        /// </summary>
        public List<TransactionPubInfo> Transactions(ClaimsPrincipal user, bool grouped)
        {
            var visible = MerchantUIDsFor(user);
            var merchants = GetMerchants().ToDictionary(x => x.MerchantUID, x => Brief(x));
            return Read(d =>
            {
                var rows = d.Transactions.Where(t => visible.Contains(t.MerchantUID)).ToList();
                return rows.Where(t => !grouped || t.ParentUID == Guid.Empty || !rows.Any(s => s.TransactionUID == t.ParentUID))
                    .Select(t => Row(d, t, merchants, grouped)).ToList();
            });
        }

        /// <summary>One transaction with Merchant (logo included, contacts not) and relatedTransactions filled, or null when unknown.</summary>
        public TransactionPubInfo GetTransaction(Guid transactionUID)
        {
            var merchants = GetMerchants().ToDictionary(x => x.MerchantUID, x => ToPubInfo(x, false));
            return Read(d =>
            {
                var t = d.Transactions.FirstOrDefault(x => x.TransactionUID == transactionUID);
                return t == null ? null : Row(d, t, merchants, true);
            });
        }

        /// <summary>The stored record itself (ParentUID included), as a copy; null when unknown.</summary>
        public StoredTransaction GetStored(Guid transactionUID)
        {
            return Read(d => Copy(d.Transactions.FirstOrDefault(x => x.TransactionUID == transactionUID)));
        }

        public void AddTransaction(StoredTransaction t)
        {
            Write(d => d.Transactions.Add(Copy(t)));
        }

        private static MerchantPubInfo Brief(Merchant m)
        {
            var p = ToPubInfo(m, false);
            p.Logo = null;
            return p;
        }

        private static TransactionPubInfo Row(StoreData d, StoredTransaction t, Dictionary<Guid, MerchantPubInfo> merchants, bool withRelated)
        {
            var row = Copy<TransactionPubInfo>(t);
            row.Merchant = merchants.GetValueOrDefault(t.MerchantUID);
            if (withRelated && t.ParentUID == Guid.Empty)
            {
                row.relatedTransactions = d.Transactions.Where(x => x.ParentUID == t.TransactionUID && x.ParentUID != Guid.Empty)
                    .Select(x => Row(d, x, merchants, false)).ToList();
            }
            return row;
        }
    }
}
