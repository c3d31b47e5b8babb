/*
 * Contract for obtaining a FedEx token from a token request.
 */
using MileTia.Common.Models;

namespace MileTia.Common.Interfaces;

public interface IFedExTokenProcessor
{
    Task<GetTokenResponse> GetToken(GetTokenRequest getTokenRequest);
}
