/*
 * Outer JSON object that holds the error payload under a response property.
 */
namespace MileTia.Common.Models.UpsApi;

public class ErrorResponseWrapper
{
    public ErrorResponse response { get; set; }
}
