/*
 * Obtains USPS OAuth2 tokens and keeps them in two tiers: an in-process token manager checked
 * first, and a shared distributed cache read and written under a distributed lock named by the
 * same key string. GetTokenByAuthCode and GetTokenRefresh post OAuth2 requests through a wrapper
 * over the "usps" named client. GetTokenRefreshAndSave adds caching on top and calls
 * GetTokenRefresh only when no cached entry exists, when a new token is forced, or when the cached
 * access token has expired. Tokens are AES-encrypted with the Crypto:Key and Crypto:IV settings
 * before they reach either tier, and are decrypted before being returned. Payment tokens use the
 * same key scheme and encryption under their own key segment.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;
using MileTia.Common.Utilities;
using MileTia.Common.Wrappers;

namespace MileTia.Common.Processors;

public class UspsTokenProcessor : IUspsTokenProcessor
{
    private readonly ILogger<UspsTokenProcessor> logger;
    private readonly IDistributedLockManager lockManager;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IConfiguration configuration;
    private readonly ITokenManager tokenManager;
    /// <summary>
    /// The distributed cache holds the encrypted token as JSON under the same key the lock uses, so
    /// all processes read and write one shared entry.
    /// </summary>
    private readonly IDistributedCache cache;

    public UspsTokenProcessor(ILogger<UspsTokenProcessor> logger,
        IHttpClientFactory httpClientFactory,
        IDistributedLockManager lockManager,
        IConfiguration configuration,
        ITokenManager tokenManager,
        IDistributedCache cache)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.lockManager = lockManager;
        this.configuration = configuration;
        this.tokenManager = tokenManager;
        this.cache = cache;
    }

    /// <summary>
    /// Exchanges an authorization code for a token pair. No exception is caught here, unlike
    /// GetTokenRefresh, so any failure reaches the caller.
    /// </summary>
    public async Task<GetTokenResponse> GetTokenByAuthCode(GetTokenRequest getTokenRequest)
    {
        OAuth2Request request = new OAuth2Request()
        {
            ClientId = getTokenRequest.ClientId,
            ClientSecret = getTokenRequest.ClientSecret,
            Code = getTokenRequest.AuthCode,
            GrantType = "authorization_code",
            RedirectUri = getTokenRequest.RedirectUri
        };

        HttpClientWrapper<OAuth2Response> httpClientWrapper = new(this.httpClientFactory, "usps");

        // The GetTokenResponse constructor turns the issue times and lifetimes in the
        // OAuth2Response into absolute UTC expiry times.
        return new GetTokenResponse(await httpClientWrapper.PostRequest(getTokenRequest.TokenUri, request));
    }


    /// <summary>
    /// Trades a refresh token for a new token pair. Any exception becomes a failed result carrying
    /// only its message, so callers check Succeeded instead of catching.
    /// </summary>
    public async Task<IResult<GetTokenResponse>> GetTokenRefresh(GetTokenRequest getTokenRequest)
    {
        try
        {
            OAuth2Request request = new OAuth2Request()
            {
                ClientId = getTokenRequest.ClientId,
                ClientSecret = getTokenRequest.ClientSecret,
                RefreshToken = getTokenRequest.RefreshToken,
                GrantType = "refresh_token"
            };

            HttpClientWrapper<OAuth2Response> httpClientWrapper = new(this.httpClientFactory, "usps");

            return Result<GetTokenResponse>.Success(new GetTokenResponse(await httpClientWrapper.PostRequest(getTokenRequest.TokenUri, request)));

        }
        catch (Exception ex)
        {
            return Result<GetTokenResponse>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Returns a decrypted token pair for TokenName. It reads the in-process manager first, then
    /// the distributed cache under a lock, and calls the token endpoint only when needed. When a
    /// refresh fails, nothing is cached and the refresh's failed result is logged and returned.
    /// </summary>
    public async Task<IResult<GetTokenResponse>> GetTokenRefreshAndSave(GetTokenRequest getTokenRequest)
    {
        try
        {
            AESKey cryptoKey = new AESKey()
            {
                Key = this.configuration["Crypto:Key"],
                IV = this.configuration["Crypto:IV"]
            };

            GetTokenResponse token = new GetTokenResponse();
            // For example, environment Production and TokenName Main give the key
            // ":Production:PostalSharedToken:Main". That one string names the lock, the cache
            // entry and the in-process entry.
            string tokenKey = ":" + this.configuration["ASPNETCORE_ENVIRONMENT"] + ":PostalSharedToken:" + getTokenRequest.TokenName;
            GetTokenResponse? tokenResponse = this.tokenManager.GetToken(tokenKey);

            // An in-process hit skips the lock and the expiry check; its stored values are only
            // decrypted and returned.
            if (tokenResponse != null)
            {
                token.ExpiresAt = tokenResponse.ExpiresAt;
                token.RefreshTokenExpiresAt = tokenResponse.RefreshTokenExpiresAt;
                token.AccessToken = CryptoUtility.Decrypt(cryptoKey, tokenResponse.AccessToken);
                token.RefreshToken = CryptoUtility.Decrypt(cryptoKey, tokenResponse.RefreshToken);
            }
            else
            {
                // The lock makes the read, refresh and write steps one unit across processes, so
                // concurrent callers see a single refresh and then its cached result. await using
                // releases the lock when this block exits.
                await using var distributedLock = await this.lockManager.CreateLockAsync(tokenKey);

                string? tokenCacheJson = await this.cache.GetStringAsync(tokenKey);
                // A missing or empty cache value gives null, which is handled the same as a cache
                // miss.
                GetTokenResponse? cacheResponse = StringUtility.HasValue(tokenCacheJson)
                    ? JsonUtility<GetTokenResponse>.Deserialize(tokenCacheJson)
                    : null;

                // ForceNew skips the cached entry. Both this path and the miss path send the
                // caller's own RefreshToken and TokenUri.
                if (cacheResponse == null || getTokenRequest.ForceNew)
                {
                    IResult<GetTokenResponse> result = await GetTokenRefresh(getTokenRequest);

                    if (result.Succeeded)
                    {
                        cacheResponse = result.Data;

                        // The cache entry lives until the refresh token expires, not the access
                        // token, so a later call can still refresh from it after the access token
                        // lapses.
                        DistributedCacheEntryOptions options = new DistributedCacheEntryOptions() 
                        { 
                            AbsoluteExpiration = new DateTimeOffset(cacheResponse.RefreshTokenExpiresAt!.Value)
                        };

                        // cacheResponse is encrypted in place on the next lines, so the plaintext
                        // values are kept here for the caller.
                        var unencryptedAccess = cacheResponse.AccessToken;
                        var unencryptedRefresh = cacheResponse.RefreshToken;

                        cacheResponse.AccessToken = CryptoUtility.Encrypt(cryptoKey, cacheResponse.AccessToken);
                        cacheResponse.RefreshToken = CryptoUtility.Encrypt(cryptoKey, cacheResponse.RefreshToken);

                        // The distributed cache is written before the in-process manager, and both
                        // receive the encrypted values.
                        await this.cache.SetStringAsync(tokenKey,
                            JsonUtility<GetTokenResponse>.Serialize(cacheResponse),
                            options);
                        this.tokenManager.SaveToken(tokenKey, cacheResponse);

                        token.ExpiresAt = cacheResponse.ExpiresAt!.Value;
                        token.RefreshTokenExpiresAt = cacheResponse.RefreshTokenExpiresAt!.Value;
                        token.RefreshToken = unencryptedRefresh;
                        token.AccessToken = unencryptedAccess;
                    }
                    else
                    {
                        this.logger.LogError("GetTokenRefreshAndSave " + string.Join(" ", result.Messages));
                        return result;
                    }
                }
                else
                {
                    // Cached values are stored encrypted, so the refresh token is decrypted before
                    // it can be sent.
                    var unencryptedAccess = CryptoUtility.Decrypt(cryptoKey, cacheResponse.AccessToken);
                    var unencryptedRefresh = CryptoUtility.Decrypt(cryptoKey, cacheResponse.RefreshToken);

                    DateTime now = DateTime.UtcNow;

                    // A refresh happens once the current UTC time reaches ExpiresAt. For example,
                    // ExpiresAt 10:00 and now 10:00 give 0 hours, which already triggers it.
                    if (now.Subtract(cacheResponse.ExpiresAt!.Value).TotalHours >= 0)
                    {
                        // This request sends the decrypted cached refresh token, not the caller's
                        // RefreshToken, to the caller's TokenUri.
                        IResult<GetTokenResponse> result = await GetTokenRefresh(new GetTokenRequest()
                        {
                            ClientId = getTokenRequest.ClientId,
                            ClientSecret = getTokenRequest.ClientSecret,
                            RefreshToken = unencryptedRefresh,
                            TokenUri = getTokenRequest.TokenUri
                        });

                        if (result.Succeeded)
                        {
                            cacheResponse = result.Data;

                            unencryptedRefresh = cacheResponse.RefreshToken;
                            unencryptedAccess = cacheResponse.AccessToken;

                            DistributedCacheEntryOptions tokenOptions = new DistributedCacheEntryOptions()
                            {
                                AbsoluteExpiration = new DateTimeOffset(cacheResponse.RefreshTokenExpiresAt!.Value)
                            };

                            cacheResponse.AccessToken = CryptoUtility.Encrypt(cryptoKey, cacheResponse.AccessToken);
                            cacheResponse.RefreshToken = CryptoUtility.Encrypt(cryptoKey, cacheResponse.RefreshToken);

                            await this.cache.SetStringAsync(tokenKey,
                                JsonUtility<GetTokenResponse>.Serialize(cacheResponse),
                                tokenOptions);
                            this.tokenManager.SaveToken(tokenKey, cacheResponse);

                            token.ExpiresAt = cacheResponse.ExpiresAt!.Value;
                            token.RefreshTokenExpiresAt = cacheResponse.RefreshTokenExpiresAt!.Value;
                            token.RefreshToken = unencryptedRefresh;
                            token.AccessToken = unencryptedAccess;
                        }
                        else
                        {
                            this.logger.LogError("GetTokenRefreshAndSave " + string.Join(" ", result.Messages));
                            return result;
                        }
                    }
                    else
                    {
                        // A copy that still holds the encrypted values goes to the in-process
                        // manager, because cacheResponse is decrypted in place below and returned.
                        GetTokenResponse getTokenResponse = new GetTokenResponse()
                        {
                            AccessToken = cacheResponse.AccessToken,
                            RefreshToken = cacheResponse.RefreshToken,
                            ExpiresAt = cacheResponse.ExpiresAt,
                            RefreshTokenExpiresAt = cacheResponse.RefreshTokenExpiresAt
                        };

                        this.tokenManager.SaveToken(tokenKey, getTokenResponse);

                        cacheResponse.AccessToken = CryptoUtility.Decrypt(cryptoKey, cacheResponse.AccessToken);
                        cacheResponse.RefreshToken = CryptoUtility.Decrypt(cryptoKey, cacheResponse.RefreshToken);

                        token = cacheResponse;
                    }
                }
            }

            return Result<GetTokenResponse>.Success(token);
        }
        catch (Exception ex)
        {
            this.logger.LogError("GetTokenRefreshAndSave " + ex.Message);
            return Result<GetTokenResponse>.Fail(ex.Message);
        }
    }


    /// <summary>
    /// Looks up a payment token by name in the in-process manager, then in the distributed cache,
    /// and copies a cache hit into the manager. No lock is taken for this read. If neither tier
    /// holds the token, the result is Success with null data.
    /// </summary>
    public async Task<IResult<PaymentToken>> GetUspsPaymentToken(string tokenName)
    {
        try
        {
            AESKey cryptoKey = new AESKey()
            {
                Key = this.configuration["Crypto:Key"],
                IV = this.configuration["Crypto:IV"]
            };
            string tokenKey = ":" + this.configuration["ASPNETCORE_ENVIRONMENT"] + ":PostalPaymentToken:" + tokenName;
            PaymentToken? paymentToken = this.tokenManager.GetPaymentToken(tokenKey);

            if (paymentToken == null)
            {
                string? tokenJson = await this.cache.GetStringAsync(tokenKey);

                if (StringUtility.HasValue(tokenJson))
                {
                    PaymentToken? cacheToken = JsonUtility<PaymentToken>.Deserialize(tokenJson);

                    if (cacheToken != null)
                    {
                        // This is saved to the manager while PaymentAuthorizationToken still holds
                        // the encrypted value; decryption follows.
                        this.tokenManager.SaveToken(tokenKey, cacheToken);
                        paymentToken = cacheToken;
                        paymentToken.PaymentAuthorizationToken = CryptoUtility.Decrypt(cryptoKey, cacheToken.PaymentAuthorizationToken);
                    }
                }
            }
            else
            {
                // Values from the manager are also stored encrypted, so both branches decrypt in
                // the same way.
                paymentToken.PaymentAuthorizationToken = CryptoUtility.Decrypt(cryptoKey, paymentToken.PaymentAuthorizationToken);
            }

            return Result<PaymentToken>.Success(paymentToken);


        }
        catch (Exception ex)
        {
            this.logger.LogError("GetUspsPaymentToken " + ex.Message);
            return Result<PaymentToken>.Fail(ex.Message);
        }
    }


    /// <summary>
    /// Encrypts PaymentAuthorizationToken in place on the object the caller passed in, then writes
    /// that object under a lock on the payment key: as JSON to the distributed cache, and to the
    /// in-process manager. The caller's object therefore holds ciphertext afterwards.
    /// </summary>
    public async Task<IResult> SavePaymentToken(string key,PaymentToken paymentToken)
    {
        try
        {
            AESKey cryptoKey = new AESKey()
            {
                Key = this.configuration["Crypto:Key"],
                IV = this.configuration["Crypto:IV"]
            };

            

            // The PostalPaymentToken segment matches the one GetUspsPaymentToken builds, so a
            // lookup by the same name reads this entry.
            string tokenKey = ":" + this.configuration["ASPNETCORE_ENVIRONMENT"] + ":PostalPaymentToken:" + key;

            await using var distributedLock = await this.lockManager.CreateLockAsync(tokenKey);

            DistributedCacheEntryOptions options = new DistributedCacheEntryOptions();

            options.AbsoluteExpiration = new DateTimeOffset(paymentToken.ExpiresAtUtc);

            // The ! asserts that the token is non-null, so the caller must supply one.
            paymentToken.PaymentAuthorizationToken = CryptoUtility.Encrypt(cryptoKey, paymentToken.PaymentAuthorizationToken!);
            string tokenJson = JsonUtility<PaymentToken>.Serialize(paymentToken);
            await this.cache.SetStringAsync(tokenKey,tokenJson, options);
            this.tokenManager.SaveToken(tokenKey, paymentToken);

            

            return Result.Success("Payment token was saved");


        }
        catch (Exception ex)
        {
            this.logger.LogError("SavePaymentToken " + ex.Message);
            return Result.Fail(ex.Message);
        }
    }
}
