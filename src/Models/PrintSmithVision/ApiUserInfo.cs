/*
 * API user credentials paired with the token issued for them.
 */
namespace MileTia.Common.Models.PrintSmithVision;

public class ApiUserInfo
{
    public string? ApiUserName { get; set; }
    public string? ApiUserPassword { get; set; }
    public string? Token { get; set; }
}
