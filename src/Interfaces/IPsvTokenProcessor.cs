/*
 * Contract for obtaining a PSV token from a token request.
 */
using MileTia.Common.Models;
using MileTia.Common.Models.PrintSmithVision;

namespace MileTia.Common.Interfaces;

public interface IPsvTokenProcessor
{
    Task<GetTokenResponse> GetToken(GetTokenRequest getTokenRequest);
}
