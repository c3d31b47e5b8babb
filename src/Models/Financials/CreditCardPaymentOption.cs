/*
 * How a credit card surcharge is applied to a payment.
 */
namespace MileTia.Common.Models.Financials;

public enum CreditCardPaymentOption
{
    IncludeChargeWithPayment,
    SeparateChargeFromPayment
}
