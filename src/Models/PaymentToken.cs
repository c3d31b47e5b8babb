/*
 * Payment authorization token and its UTC expiry time.
 */
namespace MileTia.Common.Models;

public class PaymentToken
{
    public string? PaymentAuthorizationToken { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}
