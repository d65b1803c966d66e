using System.Text.Json;

namespace ObvoLia.App.Services;

// ExitLag partnership: the referral link and its coupon code.
public static class ExitLag
{
    public const string ReferralUrl = "https://www.exitlag.com/refer/REFERRAL_CODE";
    public const string CouponCode = "REFERRAL_CODE";
}
