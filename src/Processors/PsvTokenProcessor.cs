/*
 * Returns a validated access token for a client, trying three sources in turn: the token manager,
 * a shared distributed cache, and finally the token endpoint itself. Each stored token is checked
 * by posting it to the endpoint's validate route before it is used. The cache check and token
 * creation run while holding a distributed lock keyed by client id, and a finally block releases
 * that lock whatever the outcome. A newly created token is written encrypted to the cache, then
 * saved through the token manager.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using MileTia.Common.Models.PrintSmithVision;
using MileTia.Common.Utilities;
using RedLockNet;

namespace MileTia.Common.Processors
{
    public class PsvTokenProcessor : IPsvTokenProcessor
    {
        private readonly HttpClient httpClient;
        private readonly IConfiguration configuration;
        private readonly ITokenManager tokenManager;
        private readonly ILogger<PsvTokenProcessor> logger;
        private readonly IDistributedCache cache;
        private readonly IDistributedLockManager lockManager;

        public PsvTokenProcessor(IDistributedCache cache, IDistributedLockManager lockManager, HttpClient httpClient, IConfiguration configuration, ITokenManager tokenManager, ILogger<PsvTokenProcessor> logger)
        {
            this.httpClient = httpClient;
            this.configuration = configuration;
            this.tokenManager = tokenManager;
            this.logger = logger;
            this.cache = cache;
            this.lockManager = lockManager;
        }

        public async Task<GetTokenResponse> GetToken(GetTokenRequest request)
        {
            // One key names both the lock and the cache entry; for ClientId "abc" it is
            // ":PsvToken:abc".
            var tokenKey = ":PsvToken:" + request.ClientId;

            var getTokenResponse = tokenManager.GetToken(request);
            if (getTokenResponse != null && await ValidateToken(request.TokenUri, getTokenResponse.AccessToken))
            {
                return getTokenResponse;
            }

            // https://redis.io/topics/distlock
            var distributedLock = await lockManager.CreateLockAsync(tokenKey);

            // Re-reading the cache after the lock is taken lets a caller reuse a token that
            // another holder of the same key has just created, rather than creating a second one.
            try
            {
                // The key and IV from configuration serve three jobs here: decrypting the cached
                // value, decrypting the stored client secret, and encrypting the new cache entry.
                AESKey cryptoKey = new AESKey
                {
                    Key = configuration["UpsApis:Crypto:Key"],
                    IV = configuration["UpsApis:Crypto:IV"]
                };

                // try to read from cache (primary node)
                var cacheValue = await cache.GetStringAsync(tokenKey);
                if(StringUtility.HasValue(cacheValue))
                {
                    var decryptedValue = CryptoUtility.Decrypt(cryptoKey, cacheValue);
                    getTokenResponse = JsonSerializer.Deserialize<GetTokenResponse>(decryptedValue);
                    // A cached token that passes validation is also saved through the token
                    // manager, so the next call can stop at the first check without taking the
                    // lock.
                    if (await ValidateToken(request.TokenUri, getTokenResponse.AccessToken))
                    {
                        tokenManager.SaveToken(request, getTokenResponse);
                        return getTokenResponse;
                    }
                }

                // The client secret arrives encrypted and is decrypted only to build the create
                // request body.
                var apiUserInfo = new ApiUserInfo() { ApiUserName = request.ClientId, ApiUserPassword = CryptoUtility.Decrypt(cryptoKey, request.ClientSecret) };
                var createTokenResponse = new CreateTokenResponse();

                //try to get the token
                var response = await httpClient.PostAsJsonAsync(request.TokenUri, apiUserInfo);
                if (response.IsSuccessStatusCode)
                {
                    createTokenResponse = await response.Content.ReadFromJsonAsync<CreateTokenResponse>();
                }
                else
                {
                    // A failed status throws HttpRequestException with that status, so the
                    // delete-and-retry below does not run for it.
                    response.EnsureSuccessStatusCode();
                }


                // 400 we may be able to recover by deleting first - Code: 401, Response: {"ResponseCode":400,"ErrorCode":201,"ErrorMsg":"BAD_REQUEST - User name exist","Response":["User name exist"]}

                if (createTokenResponse.ResponseCode == 400)
                {
                    // A 400 reported inside a successful reply leads to one delete call for the
                    // same user and one more create; the delete's own reply is not checked, and a
                    // failed second create throws.
                    await httpClient.PostAsJsonAsync(request.TokenUri + "/delete", apiUserInfo);
                    response = await httpClient.PostAsJsonAsync(request.TokenUri, apiUserInfo);
                    response.EnsureSuccessStatusCode();
                    createTokenResponse = await response.Content.ReadFromJsonAsync<CreateTokenResponse>();
                }

                getTokenResponse = ProcessGetTokenResponse(createTokenResponse);

                // write to PSV token cache (primary & all secondary nodes)
                var serializedCacheValue = JsonSerializer.Serialize(getTokenResponse);
                var encryptedCacheValue = CryptoUtility.Encrypt(cryptoKey, serializedCacheValue);

                // The entry expires at the token's own expiry time, so the cached copy is dropped
                // once the token has expired.
                await cache.SetStringAsync(tokenKey, encryptedCacheValue, new DistributedCacheEntryOptions()
                .SetAbsoluteExpiration(new DateTimeOffset(getTokenResponse.ExpiresAt.Value))
                );

                // write to database
                tokenManager.SaveToken(request, getTokenResponse);

                return getTokenResponse;
            }
            finally
            {
                // Disposing the lock releases it for the next caller of the same key, including
                // when an exception leaves the try block.
                if (distributedLock != null)
                {
                    await distributedLock.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Posts the token to TokenUri + "/validate" and returns true only for a success status
        /// whose body carries ResponseCode 200. A failed status returns false instead of throwing,
        /// so callers fall through to the next token source.
        /// </summary>
        private async Task<bool> ValidateToken(string tokenUri, string token)
        {
            var userToken = new ApiUserInfo() { Token = token };
            var response = await httpClient.PostAsJsonAsync(tokenUri + "/validate", userToken);
            var tokenResponse = new TokenResponse();

            if (response.IsSuccessStatusCode)
            {
                tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>();
            }

            return response.IsSuccessStatusCode && tokenResponse.ResponseCode == 200;
        }

        private GetTokenResponse ProcessGetTokenResponse(CreateTokenResponse response)
        {
            // A null create reply maps to an empty token expiring at DateTime.MinValue; otherwise
            // the token is copied and its expiration time is converted with Convert.ToDateTime.
            return response != null ?  new GetTokenResponse
            {
                AccessToken = response.Response.Token,
                ExpiresAt = Convert.ToDateTime(response.Response.ExpirationTime)
            }
            : new GetTokenResponse
            {
                AccessToken = string.Empty,
                ExpiresAt = DateTime.MinValue
            };
        }
    }
}
