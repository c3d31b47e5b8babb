/*
 * Test fixture: starts a redis-server and the carrier token server stand-in on free loopback ports
 * and stops them afterwards, and builds service providers the way a back-end service joins the
 * library, through AddTokenProcessor.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MileTia.Common.Extensions;

namespace MileTia.Common.Tests;

public sealed class Servers : IDisposable
{
    /// <summary>
    /// Providers get this key and IV in their settings, and tests encrypt PSV passwords with them.
    /// </summary>
    public const string CryptoKey = "MDEyMzQ1Njc4OWFiY2RlZjAxMjM0NTY3ODlhYmNkZWY=";
    public const string CryptoIV = "ZmVkY2JhOTg3NjU0MzIxMA==";

    private readonly Process redis;
    private readonly WebApplication stub;

    public Servers()
    {
        int port = FreePort();
        this.RedisConnection = "127.0.0.1:" + port;
        // Redis runs on loopback with no snapshots or append file, so nothing outlives the run.
        this.redis = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no")
        {
            RedirectStandardOutput = true
        })!;
        // Reading output asynchronously keeps Redis from blocking on a full pipe.
        this.redis.BeginOutputReadLine();
        // Providers connect to Redis while being built, so it must be listening first.
        WaitForPort(port);

        this.StubUrl = $"http://127.0.0.1:{FreePort()}/";
        this.stub = CarrierTokenServer.Program.Build(["--urls", this.StubUrl]);
        // A constructor cannot await, so the start is waited on synchronously.
        this.stub.StartAsync().GetAwaiter().GetResult();
    }

    public string RedisConnection { get; }

    public string StubUrl { get; }

    /// <summary>
    /// Follows the stand-in's authorize step as a user's browser would and returns the code.
    /// </summary>
    public async Task<string> AuthorizationCode(string carrier, string clientId, string redirectUri)
    {
        using HttpClient browser = new(new HttpClientHandler { AllowAutoRedirect = false });
        // Auto-redirect is off, so the redirect itself comes back and its Location carries the
        // code; client ID and redirect URI go into the query unescaped.
        HttpResponseMessage response = await browser.GetAsync($"{this.StubUrl}{carrier}/authorize?client_id={clientId}&redirect_uri={redirectUri}");
        return QueryHelpers.ParseQuery(response.Headers.Location!.Query)["code"]!;
    }

    public ServiceProvider Provider(string instanceName = "test:")
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RedisCache:ConnectionString"] = this.RedisConnection,
            ["RedisCache:InstanceName"] = instanceName,
            ["Crypto:Key"] = CryptoKey,
            ["Crypto:IV"] = CryptoIV,
            ["UpsApis:Crypto:Key"] = CryptoKey,
            ["UpsApis:Crypto:IV"] = CryptoIV,
            ["ASPNETCORE_ENVIRONMENT"] = "Test"
        }).Build();
        // Registering the configuration lets services that take IConfiguration in their
        // constructors, such as the lock manager, read these settings.
        return new ServiceCollection().AddLogging().AddSingleton(configuration).AddTokenProcessor(configuration).BuildServiceProvider();
    }

    public void Dispose()
    {
        this.stub.StopAsync().GetAwaiter().GetResult();
        this.redis.Kill();
        this.redis.WaitForExit();
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released for a server
        // to bind.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tries every 100 ms; after 100 refused attempts, about 10 s, the filter lets the next
    /// SocketException escape.
    /// </summary>
    private static void WaitForPort(int port)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using TcpClient client = new("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}

/// <summary>
/// Tests in this collection share one Servers instance and do not run in parallel with each other.
/// </summary>
[CollectionDefinition("servers")]
public class ServersCollection : ICollectionFixture<Servers>
{
}
