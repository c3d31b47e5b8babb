/*
 * AES key and initialization vector, each written as Base64 in settings.
 */
namespace MileTia.Common.Utilities;

public class AESKey
{
    public string? Key { get; set; }
    public string? IV { get; set; }
}
