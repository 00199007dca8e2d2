/*
 * Carries admin data with no logic of its own: payment rates, per-merchant fees, agents, user
 * accounts with a lockout time, log entries and per-IP rate limit rules. A rate's two fee fields
 * are the inputs that SharedFunctions.GetFee combines into a payment's convenience fee. A fee
 * points to its merchant only through MerchantUID. The [Required] marks act only where these
 * models go through data-annotation validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace QuadeRio.Shared
{
    public class Rate
    {
        public Guid RateUID { get; set; }
        [Required]
        public string RateName { get; set; }
        [Required]
        public string RateType { get; set; }
        public string Desc { get; set; }
        /// <summary>
        /// Added to the percentage part, which divides transPerFee by 100: with 0.30 here and 2.9
        /// there, a 100.00 payment gives 0.30 + 2.90 = 3.20.
        /// </summary>
        public double transFixedFee { get; set; }
        public double transPerFee { get; set; }
        public string RateStatus { get; set; }
    }

    public class Fee
    {
        public Guid FeeUID { get; set; }
        public Guid MerchantUID { get; set; }
        [Required]
        public string FeeName { get; set; }
        [Required]
        public string FeeFrequency { get; set; }
        public double feeValue { get; set; }
    }

    public class Agent
    {
        public Guid AgentUID { get; set; }
        [Required]
        public string AgentName { get; set; }
    }

    public class UserInfo
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string Role { get; set; }
        public DateTime? LockoutEnd { get; set; }
    }

    public class logMessage
    {
        public DateTime timestamp { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Logger { get; set; }
        public string Url { get; set; }
        public string Action { get; set; }
        public int EventID { get; set; }
    }

    /// <summary>An IP address's rate limit rules, as the rate limit middleware keeps them.</summary>
    public class PubIpRatePolicy
    {
        public string Ip { get; set; }
        /// <summary>
        /// Starts empty, so rules can be added to a new policy without a null check.
        /// </summary>
        public List<PubIpRateRule> Rules { get; set; } = new List<PubIpRateRule>();
    }

    public class PubIpRateRule
    {
        public string Endpoint { get; set; }
        /// <summary>A number and a unit, e.g. "1d".</summary>
        public string Period { get; set; }
        public double Limit { get; set; }
    }
}
