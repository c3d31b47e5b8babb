/*
 * Token envelope whose response field holds the created token resource.
 */
using System.Text.Json.Serialization;

namespace MileTia.Common.Models.PrintSmithVision;

public class CreateTokenResponse : TokenResponse
{
    [JsonPropertyName("response")]
    public AuthTokenResource? Response { get; set; }
}
