/*
 * Base response with a success flag and a message that defaults to empty.
 */
namespace MileTia.Common.Models;

public class BaseResponse
{
    public bool IsSuccessful { get; set; }
    public string Message { get; set; } = string.Empty;
    
}
