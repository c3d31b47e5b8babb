/*
 * Token envelope whose response field is a plain string.
 */
using System.Text.Json.Serialization;
using MileTia.Common.Utilities;

namespace MileTia.Common.Models.PrintSmithVision;

public class DeleteTokenResponse : TokenResponse
{
    [JsonPropertyName("response")]
    public string? Response { get; set; }
}
