/*
 * Returns an access token for a client, first asking the token manager for a stored one and, only
 * when none is found, requesting a new one with the OAuth2 client-credentials grant. The new token
 * is built from the access token and expiry in the JSON reply. It is then handed back to the token
 * manager, so later calls for the same request can be served from storage.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;

namespace MileTia.Common.Processors 
{
    public class FedExTokenProcessor : IFedExTokenProcessor
    {
        #region Fields

        private readonly HttpClient httpClient;
        private readonly ITokenManager tokenManager;
        private readonly ILogger<FedExTokenProcessor> logger;

        #endregion Fields

        #region Constructors

        public FedExTokenProcessor(HttpClient httpClient, ITokenManager tokenManager, ILogger<FedExTokenProcessor> logger)
        {
            this.httpClient = httpClient;
            this.tokenManager = tokenManager;
            this.logger = logger;
        }

        #endregion Constructors

        #region Methods

        public async Task<GetTokenResponse> GetToken(GetTokenRequest getTokenRequest)
        {
            GetTokenResponse getTokenResponse = tokenManager.GetToken(getTokenRequest);
            // A null result is the only trigger for a network call, so a stored token is returned
            // as is, with no check against the endpoint.
            if (getTokenResponse == null)
            {
                // The client id and secret travel in the form body rather than in an Authorization
                // header.
                var nvc = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_id", getTokenRequest.ClientId),
                    new KeyValuePair<string, string>("client_secret", getTokenRequest.ClientSecret),
                });

                // Replacing the content type adds the UTF-8 charset parameter to the header sent
                // with the form body.
                nvc.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                nvc.Headers.ContentType.CharSet = "UTF-8";

                HttpRequestMessage request = new(HttpMethod.Post, getTokenRequest.TokenUri) { Content = nvc };
                HttpResponseMessage response = await httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // EnsureSuccessStatusCode then throws HttpRequestException for this status, so
                    // a failed reply is logged once and never parsed or saved.
                    logger.LogError($"Authorization Failed: {response.StatusCode}");
                    response.EnsureSuccessStatusCode();
                }

                OAuth2Response authResponse = await response.Content.ReadFromJsonAsync<OAuth2Response>();
                getTokenResponse = new GetTokenResponse(authResponse.access_token, authResponse.expires_in);

                tokenManager.SaveToken(getTokenRequest, getTokenResponse);
            }
            return getTokenResponse;
        }

 #endregion Methods
    }
}
