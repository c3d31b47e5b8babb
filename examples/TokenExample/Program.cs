/*
 * Example: joins the token library to a host as a back-end service does, then gets and prints a
 * UPS, a FedEx, a PSV and a USPS token pair, and saves and reads back a USPS payment token. Its
 * settings point at a local Redis and at the token server stand-in in stubs/.
 */
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MileTia.Common.Extensions;
using MileTia.Common.Interfaces;
using MileTia.Common.Models;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddTokenProcessor(builder.Configuration);
using IHost host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();
IServiceProvider services = scope.ServiceProvider;
GetTokenRequest Carrier(string name) => builder.Configuration.GetSection("Carriers:" + name).Get<GetTokenRequest>()!;

GetTokenResponse ups = await services.GetRequiredService<IUpsTokenProcessor>().GetToken(Carrier("Ups"));
Console.WriteLine($"UPS token: {ups.AccessToken}, expires {ups.ExpiresAt:u}");

GetTokenResponse fedEx = await services.GetRequiredService<IFedExTokenProcessor>().GetToken(Carrier("FedEx"));
Console.WriteLine($"FedEx token: {fedEx.AccessToken}, expires {fedEx.ExpiresAt:u}");

GetTokenResponse psv = await services.GetRequiredService<IPsvTokenProcessor>().GetToken(Carrier("Psv"));
Console.WriteLine($"PSV token: {psv.AccessToken}, expires {psv.ExpiresAt:u}");

// The user's consent step: the stand-in's authorize page redirects back with a one-time code.
IUspsTokenProcessor usps = services.GetRequiredService<IUspsTokenProcessor>();
GetTokenRequest uspsRequest = Carrier("Usps");
using (HttpClient browser = new(new HttpClientHandler { AllowAutoRedirect = false }))
{
    HttpResponseMessage consent = await browser.GetAsync(builder.Configuration["UspsAuthorizeUri"]
        + "?client_id=" + Uri.EscapeDataString(uspsRequest.ClientId!) + "&redirect_uri=" + Uri.EscapeDataString(uspsRequest.RedirectUri!));
    uspsRequest.AuthCode = HttpUtility.ParseQueryString(consent.Headers.Location!.Query)["code"];
}
uspsRequest.RefreshToken = (await usps.GetTokenByAuthCode(uspsRequest)).RefreshToken;
IResult<GetTokenResponse> shared = await usps.GetTokenRefreshAndSave(uspsRequest);
Console.WriteLine($"USPS token: {shared.Data?.AccessToken}, expires {shared.Data?.ExpiresAt:u}; refresh token expires {shared.Data?.RefreshTokenExpiresAt:u}");

IResult saved = await usps.SavePaymentToken("Main", new PaymentToken { PaymentAuthorizationToken = "example-payment-authorization", ExpiresAtUtc = DateTime.UtcNow.AddHours(1) });
IResult<PaymentToken> payment = await usps.GetUspsPaymentToken("Main");
Console.WriteLine($"USPS payment token: {string.Join(", ", saved.Messages)}; read back {payment.Data?.PaymentAuthorizationToken}, expires {payment.Data?.ExpiresAtUtc:u}");
