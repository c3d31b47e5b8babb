/*
 * Token request extended with a child key and secret.
 */
namespace MileTia.Common.Models;

public class GetFedExTokenRequest : GetTokenRequest
{
    public string? ChildKey { get; set; }
    public string? ChildSecret { get; set; }

}
