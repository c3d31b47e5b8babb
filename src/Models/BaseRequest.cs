/*
 * Base request model that carries only a target URL.
 */
namespace MileTia.Common.Models;

public class BaseRequest
{
    public string Url { get; set; }

   
}
