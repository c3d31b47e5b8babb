/*
 * Envelope fields shared by the token responses: retry flag, message id, numeric response code,
 * entity type and message, each bound to its camelCase JSON name.
 */
using System.Text.Json.Serialization;
using MileTia.Common.Interfaces;

namespace MileTia.Common.Models.PrintSmithVision;

public class TokenResponse
{
    [JsonPropertyName("isRetryEnabled")]
    public bool IsRetryEnabled { get; set; }

    [JsonPropertyName("messageId")]
    public string MessageId { get; set; }

    [JsonPropertyName("responseCode")]
    public int ResponseCode { get; set; }

    [JsonPropertyName("responseEntityType")]
    public string ResponseEntityType { get; set; }

    [JsonPropertyName("responseMessage")]
    public string? ResponseMessage { get; set; }

    
}
