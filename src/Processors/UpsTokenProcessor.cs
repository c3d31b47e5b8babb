/*
 * Obtains OAuth2 tokens from a token endpoint through three grants: client credentials,
 * authorization code and refresh token. Each request sends a form body, turns off the Expect:
 * 100-continue header and authenticates with HTTP Basic credentials built from the client id and
 * secret. All three replies go through one parser, which throws on a failed status and otherwise
 * maps the body to a GetTokenResponse with access and refresh token timing. Only the
 * client-credentials path reads and updates the token manager; the other two return the new token
 * without storing it.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using MileTia.Common.Models.UpsApi;
using MileTia.Common.Utilities;

namespace MileTia.Common.Processors
{
    public class UpsTokenProcessor : IUpsTokenProcessor
    {
        private readonly HttpClient httpClient;
        private readonly ITokenManager tokenManager;
        private readonly ILogger<UpsTokenProcessor> logger;

        public UpsTokenProcessor(HttpClient httpClient, ITokenManager tokenManager, ILogger<UpsTokenProcessor> logger)
        {
            this.httpClient = httpClient;
            this.tokenManager = tokenManager;
            this.logger = logger;
        }

        public async Task<GetTokenResponse> GetToken(GetTokenRequest getTokenRequest)
        {
            GetTokenResponse getTokenResponse = tokenManager.GetToken(getTokenRequest);
            // Only a null stored token leads to a request; a stored one is returned without any
            // expiry or validity check here.
            if (getTokenResponse == null)
            {
                // The only form field is the grant type, because the client id and secret go in
                // the Basic Authorization header instead.
                var nvc = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                });

                nvc.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                nvc.Headers.ContentType.CharSet = "UTF-8";
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(getTokenRequest.TokenUri)) { Content = nvc };

                // disable 100 continue for UPS.  UPS doesnt close the connection after responding with 100, which makes further use of the 
                // http connection fail.
                httpRequest.Headers.ExpectContinue = false;

                // Basic Auth clientid:password - base64
                var encodedCredentials = StringUtility.ConvertToBase64(getTokenRequest.ClientId + ":" + getTokenRequest.ClientSecret);
                // Sets the header on this request alone, so calls for other clients that share the
                // HttpClient keep their own credentials.
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

                var response = await httpClient.SendAsync(httpRequest);
                // ProcessGetTokenResponse throws on a failed status, so in that case the save
                // below does not run.
                getTokenResponse = await ProcessGetTokenResponse(response);
                tokenManager.SaveToken(getTokenRequest, getTokenResponse);
            }
            return getTokenResponse;
        }

        public async Task<GetTokenResponse> GetTokenByAuthCode(GetTokenRequest getTokenRequest)
        {
            // Exchanges the request's AuthCode and RedirectUri for tokens; unlike GetToken it
            // neither reads nor saves through the token manager.
            var nvc = new FormUrlEncodedContent(new[]
            {
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("code",getTokenRequest.AuthCode),
                    new KeyValuePair<string, string>("redirect_uri", getTokenRequest.RedirectUri)
                });

            nvc.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            nvc.Headers.ContentType.CharSet = "UTF-8";
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(getTokenRequest.TokenUri)) { Content = nvc };

            // disable 100 continue for UPS.  UPS doesnt close the connection after responding with 100, which makes further use of the 
            // http connection fail.
            httpRequest.Headers.ExpectContinue = false;

            // Basic Auth clientid:password - base64
            var encodedCredentials = StringUtility.ConvertToBase64(getTokenRequest.ClientId + ":" + getTokenRequest.ClientSecret);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

            var response = await httpClient.SendAsync(httpRequest);
            return await ProcessGetTokenResponse(response);
        }

        public async Task<GetTokenResponse> RefreshToken(GetTokenRequest getTokenRequest)
        {
            // infer the refresh token uri from the token uri
            var refreshTokenUri = getTokenRequest.TokenUri.Replace("/token", "/refresh");

            // The refresh token comes from the request, and the new result is returned to the
            // caller without being saved here.
            var nvc = new FormUrlEncodedContent(new[]
            {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token", getTokenRequest.RefreshToken)
                });

            nvc.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            nvc.Headers.ContentType.CharSet = "UTF-8";
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(refreshTokenUri)) { Content = nvc };

            // disable 100 continue for UPS.  UPS doesnt close the connection after responding with 100, which makes further use of the 
            // http connection fail.
            httpRequest.Headers.ExpectContinue = false;

            // Basic Auth clientid:password - base64
            var encodedCredentials = StringUtility.ConvertToBase64(getTokenRequest.ClientId + ":" + getTokenRequest.ClientSecret);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);

            var response = await httpClient.SendAsync(httpRequest);
            return await ProcessGetTokenResponse(response);
        }

        /// <summary>
        /// Maps a token endpoint reply to a GetTokenResponse or throws. A 400 is read as an error
        /// wrapper, logged in full and turned into an Exception carrying an error's code and
        /// message. Any other failed status throws HttpRequestException from
        /// EnsureSuccessStatusCode.
        /// </summary>
        private async Task<GetTokenResponse> ProcessGetTokenResponse(HttpResponseMessage response)
        {
            var getTokenResponse = new GetTokenResponse();

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                var errorWrapper = await response.Content.ReadFromJsonAsync<ErrorResponseWrapper>();
                logger.LogInformation("UPS Authorization Error Response: " + JsonUtility<ErrorResponseWrapper>.Serialize(errorWrapper));
                // The throw inside the loop means only the first listed error is logged and
                // thrown; if the list is empty the loop ends and a GetTokenResponse with default
                // values is returned.
                foreach (var upsError in errorWrapper?.response?.errors)
                {
                    var errorMessage = $"UPS Authorization Failed: Code: {upsError.code}: {upsError.message}";
                    logger.LogError(errorMessage);

                    throw new Exception(errorMessage);
                }

            }
            else
            {
                response.EnsureSuccessStatusCode();
                var authResponse = await response.Content.ReadFromJsonAsync<OAuth2Response>();
                // The constructor takes the issue time and lifetime of both the access token and
                // the refresh token as they appear in the JSON reply.
                getTokenResponse = new GetTokenResponse(authResponse.access_token, authResponse.issued_at, authResponse.expires_in, authResponse.refresh_token,
                    authResponse.refresh_token_issued_at, authResponse.refresh_token_expires_in);
            }

            return getTokenResponse;
        }

    }
}
