/*
 * Maps each credit card payment option to its display text. Any other value gives an empty string.
 */
using MileTia.Common.Models.Financials;

namespace MileTia.Common.Extensions.Financials;

public static class CreditCardPaymentOptionExtensions
{
    public static string GetDescription(this CreditCardPaymentOption option) => option switch
    {
        CreditCardPaymentOption.IncludeChargeWithPayment => "Add 3.25% to payment",
        CreditCardPaymentOption.SeparateChargeFromPayment => "Deduct 3.25% from payment",
        _ => string.Empty
    };
}
