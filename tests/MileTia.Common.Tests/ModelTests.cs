/*
 * The models' own rules: token expiry from issue times, Result factories, UPS errors as one
 * object or an array, and the credit card payment option text.
 */
using System.Text.Json;
using MileTia.Common.Extensions.Financials;
using MileTia.Common.Models;
using MileTia.Common.Models.Financials;
using MileTia.Common.Models.UpsApi;

namespace MileTia.Common.Tests;

/// <summary>
/// These tests check the models and extensions alone, with no servers: GetTokenResponse expiry
/// arithmetic, the Result factories, reading UPS error lists and the payment option text.
/// </summary>
public class ModelTests
{
    [Fact]
    public void TokenExpiryComesFromIssueTimesOrFromNow()
    {
        DateTime epoch = DateTime.UnixEpoch;
        GetTokenResponse pair = new(new OAuth2Response
        {
            access_token = "a", issued_at = 1_000_000, expires_in = 3600,
            refresh_token = "r", refresh_token_issued_at = 2_000_000, refresh_token_expires_in = 7200
        });
        // issued_at is in milliseconds and expires_in in seconds: 1,000,000 ms is 1000 s, plus
        // 3600 gives the epoch plus 4600 s; the refresh side gives 2000 + 7200 = 9200 s.
        Assert.Equal(epoch.AddSeconds(1000 + 3600), pair.ExpiresAt);
        Assert.Equal(epoch.AddSeconds(2000 + 7200), pair.RefreshTokenExpiresAt);
        Assert.Equal("r", pair.RefreshToken);

        GetTokenResponse fromNow = new("a", 60);
        // Both bounds are taken after construction, so an expiry of now plus 60 s fits with up to
        // 5 s of slack.
        Assert.InRange(fromNow.ExpiresAt!.Value, DateTime.UtcNow.AddSeconds(55), DateTime.UtcNow.AddSeconds(60));
        // Built from a token and a lifetime alone, the response has no refresh expiry.
        Assert.Null(fromNow.RefreshTokenExpiresAt);
    }

    [Fact]
    public void ResultFactoriesSetFlagMessagesAndData()
    {
        IResult failed = Result.Fail("no");
        Assert.False(failed.Succeeded);
        Assert.Equal(["no"], failed.Messages);
        // Success leaves Messages empty, not null.
        Assert.Empty(Result.Success().Messages);

        IResult<int> data = Result<int>.Success(7);
        Assert.True(data.Succeeded);
        Assert.Equal(7, data.Data);
        Assert.False(Result<int>.Fail("bad").Succeeded);
    }

    [Theory]
    [InlineData("{\"code\":\"250002\",\"message\":\"Invalid\"}", 1)]
    [InlineData("[{\"code\":\"250002\",\"message\":\"Invalid\"},{\"code\":\"1\",\"message\":\"x\"}]", 2)]
    public void UpsErrorsReadAsOneObjectOrAnArray(string errors, int count)
    {
        // One error object is read as a list of one, an array as it stands; the first code is
        // 250002 either way.
        ErrorResponseWrapper wrapper = JsonSerializer.Deserialize<ErrorResponseWrapper>("{\"response\":{\"errors\":" + errors + "}}")!;
        Assert.Equal(count, wrapper.response.errors.Count);
        Assert.Equal("250002", wrapper.response.errors[0].code);
    }

    [Theory]
    [InlineData(CreditCardPaymentOption.IncludeChargeWithPayment, "Add 3.25% to payment")]
    [InlineData(CreditCardPaymentOption.SeparateChargeFromPayment, "Deduct 3.25% from payment")]
    [InlineData((CreditCardPaymentOption)99, "")]
    public void PaymentOptionDescription(CreditCardPaymentOption option, string text)
    {
        Assert.Equal(text, option.GetDescription());
    }
}
