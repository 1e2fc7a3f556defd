/*
 * Fixed upgrade-offer values: the current and original price in US dollars and the button text.
 */
namespace PrivoTra.Core.Models;

public static class UpsellDefaults
{
    public const decimal CurrentPrice = 35.99m;

    public const decimal OriginalPrice = 59.95m;

    public const string Currency = "USD";

    public const string CtaText = "Upgrade Now";
}
