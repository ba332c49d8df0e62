/*
 * Drives the licensing client end to end with its own ECDSA P-256 keys and a small HTTP listener
 * on the loopback address. The listener refuses every request with a 404 unknown_key body or, when
 * given a key set, serves it on the key-set path. Each test builds LicenseService through Build
 * over one temporary LicenseFolder, so services built one after another share the token, key,
 * credential, clock, runway and cached key-set files, and a fresh service sees what an earlier one
 * wrote. Tokens and key sets come from Sign and Jwks, and the server's recorded paths show which
 * requests were made.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Selvodor.Client.Licensing;
using Xunit;

namespace Tordavan.Tests;

public sealed class LicensingTests : IDisposable
{
    private const string Product = "tordavan";
    /// <summary>
    /// Body the fake server sends with status 404 for every request it does not answer with keys;
    /// the tests expect it back as LicenseError.UnknownKey, with this message as ServerMessage.
    /// </summary>
    private const string Refusal = """{"code":"unknown_key","message":"No such key here."}""";

    // The tests' own signing keys; the product's embedded key set is not used.
    private static readonly ECDsa Trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Signs tokens and key sets that no key in the service's starting set vouches for.
    /// </summary>
    private static readonly ECDsa Stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The service's starting key set holds only Trusted's public key under kid test-1, so
    /// Trusted's key is used only for a token whose header names test-1.
    /// </summary>
    private static readonly string TestJwks = JsonSerializer.Serialize(Jwks(Trusted, "test-1"));

    // Not created: a first start finds no folder.
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Gives every path the services read and write; all services built in one test share it.
    /// </summary>
    private readonly LicenseFolder _folder;

    public LicensingTests() => _folder = new LicenseFolder(_root);

    /// <summary>
    /// Removes everything the services wrote; a test that never wrote leaves no folder, hence the
    /// existence check.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    /// <summary>
    /// A 404 refusal must come back as UnknownKey with the server's message, after exactly one
    /// request to the activation path, and leave no token or key stored; a port where nothing
    /// listens must come back as Unreachable instead.
    /// </summary>
    [Fact]
    public async Task ActivationAgainstARefusingServerStoresNothing()
    {
        using var server = new Server();
        var service = Build(server.Address);

        var result = await service.ActivateAsync("KEY-1234");

        Assert.Equal((LicenseError.UnknownKey, "No such key here."), (result.Error, result.ServerMessage));
        Assert.Equal(LicenseError.UnknownKey, service.LastError);
        Assert.Equal("/v1/activations", Assert.Single(server.Paths));
        Assert.Null(new LicenseStore(_folder).ReadToken());
        Assert.Null(new LicenseStore(_folder).ReadLicenseKey());
        Assert.Equal(LicenseState.Unlicensed, service.Evaluate().State);

        var unreachable = await Build(new Uri($"http://127.0.0.1:{FreePort()}/")).ActivateAsync("KEY-1234");
        Assert.Equal(LicenseError.Unreachable, unreachable.Error);
    }

    /// <summary>
    /// Registration by order number and email goes to its own path and, when refused, stores no
    /// credentials.
    /// </summary>
    [Fact]
    public async Task RegistrationByOrderAgainstARefusingServerStoresNothing()
    {
        using var server = new Server();
        var service = Build(server.Address);

        var result = await service.RegisterAsync("A-1001", "Buyer@Example.org");

        Assert.Equal((LicenseError.UnknownKey, "No such key here."), (result.Error, result.ServerMessage));
        Assert.Equal(LicenseError.UnknownKey, service.LastError);
        Assert.Equal("/v1/activations/by-order", Assert.Single(server.Paths));
        Assert.Null(new LicenseStore(_folder).ReadCredentials());
        Assert.Equal(LicenseState.Unlicensed, service.Evaluate().State);
    }

    /// <summary>
    /// A stored token is judged from the files: 20 days left gives Licensed, one day past exp gives
    /// Expired, and neither makes a request, as the empty path list shows.
    /// </summary>
    [Fact]
    public async Task StoredTokenEvaluatesByItsSignatureDeviceAndExpiry()
    {
        using var server = new Server();
        var service = Build(server.Address);
        var store = new LicenseStore(_folder);
        Assert.Equal(LicenseState.Unlicensed, (await service.EvaluateAsync()).State);

        store.WriteToken(Sign(Trusted, "test-1", Claims(service.DeviceId, TimeSpan.FromDays(20))), null);
        var licensed = service.Evaluate();
        Assert.Equal(LicenseState.Licensed, licensed.State);
        Assert.True(licensed.Grants);

        store.WriteToken(Sign(Trusted, "test-1", Claims(service.DeviceId, TimeSpan.FromDays(-1))), null);
        Assert.Equal(LicenseState.Expired, service.Evaluate().State);
        Assert.Empty(server.Paths);

        // An unknown kid is asked for; the refusal leaves the keys as they were.
        store.WriteToken(Sign(Stranger, "other", Claims(service.DeviceId, TimeSpan.FromDays(20))), null);
        // A token naming kid other makes EvaluateAsync ask for the product's key set once; the 404
        // adds no key and the result stays Expired, as it also does when nothing listens at all.
        Assert.Equal(LicenseState.Expired, (await service.EvaluateAsync()).State);
        Assert.Equal("/v1/jwks?product=tordavan", Assert.Single(server.Paths));
        var offline = Build(new Uri($"http://127.0.0.1:{FreePort()}/"));
        Assert.Equal(LicenseState.Expired, (await offline.EvaluateAsync()).State);
    }

    [Fact]
    public async Task FetchedKeySetCountsOnlyWhenAnEmbeddedKeySignedIt()
    {
        var device = Build(new Uri($"http://127.0.0.1:{FreePort()}/")).DeviceId;
        new LicenseStore(_folder).WriteToken(Sign(Stranger, "other", Claims(device, TimeSpan.FromDays(20))), null);
        foreach (var unendorsed in new[] { JsonSerializer.Serialize(Jwks(Stranger, "other")), Sign(Stranger, "other", Jwks(Stranger, "other")) })
        {
            using var rogue = new Server { Keys = unendorsed };
            Assert.Equal(LicenseState.Expired, (await Build(rogue.Address).EvaluateAsync()).State);
            // Placed straight into the cache file, the unendorsed set must also be ignored by a
            // synchronous evaluation, which fetches nothing.
            File.WriteAllText(_folder.Jwks, unendorsed);
            Assert.Equal(LicenseState.Expired, Build(rogue.Address).Evaluate().State);
            // Removed so the next round and the endorsed case below start with no cached set.
            File.Delete(_folder.Jwks);
        }

        // Trusted signs this set under test-1 and it carries Stranger's key, so once fetched the
        // Stranger-signed token validates.
        using var server = new Server { Keys = Sign(Trusted, "test-1", Jwks(Stranger, "other")) };
        Assert.Equal(LicenseState.Licensed, (await Build(server.Address).EvaluateAsync()).State);
        // A fresh service evaluating synchronously still sees Licensed, and the server recorded
        // one request in all, so the endorsed set was kept after the first fetch.
        Assert.Equal(LicenseState.Licensed, Build(server.Address).Evaluate().State);
        Assert.Single(server.Paths);
    }

    /// <summary>
    /// Each rejection has its own result: free text, a token for another device, one expired a day
    /// ago, and one signed by Stranger while claiming kid test-1, which cannot pass against
    /// Trusted's key; none of them is stored.
    /// </summary>
    [Fact]
    public void ImportAcceptsAValidFileAndNamesEachRejection()
    {
        var service = Build(new Uri($"http://127.0.0.1:{FreePort()}/"));
        var device = service.DeviceId;
        var day = TimeSpan.FromDays(1);

        Assert.Equal(ImportResult.NotALicenseFile, service.Import("just some text", out _));
        Assert.Equal(ImportResult.WrongDevice, service.Import(Sign(Trusted, "test-1", Claims("another-device", day)), out _));
        Assert.Equal(ImportResult.Expired, service.Import(Sign(Trusted, "test-1", Claims(device, -day)), out _));
        Assert.Equal(ImportResult.NotTrusted, service.Import(Sign(Stranger, "test-1", Claims(device, day)), out _));
        Assert.Null(new LicenseStore(_folder).ReadToken());

        var token = Sign(Trusted, "test-1", Claims(device, 30 * day));
        // A token wrapped in a JSON object under a token member is accepted, and the store keeps
        // the bare token.
        Assert.Equal(ImportResult.Accepted, service.Import($$"""{"token":"{{token}}"}""", out var info));
        Assert.NotNull(info);
        Assert.Equal(token, new LicenseStore(_folder).ReadToken());
        Assert.Equal(LicenseState.Licensed, service.Evaluate().State);
    }

    /// <summary>
    /// A token whose refreshAfter is five days off needs no refresh. One a day past it sends one
    /// refresh request, which the 404 answers, so the call returns false and records UnknownKey.
    /// </summary>
    [Fact]
    public async Task RefreshAsksOnlyWhenDueAndBacksOffAfterAFailure()
    {
        using var server = new Server();
        var service = Build(server.Address);
        var store = new LicenseStore(_folder);
        store.WriteLicenseKey("KEY-1234");

        store.WriteToken(Sign(Trusted, "test-1", Claims(service.DeviceId, TimeSpan.FromDays(20), TimeSpan.FromDays(5))), null);
        Assert.False(await service.RefreshIfDueAsync());
        Assert.Empty(server.Paths);

        store.WriteToken(Sign(Trusted, "test-1", Claims(service.DeviceId, TimeSpan.FromDays(20), TimeSpan.FromDays(-1))), null);
        Assert.False(await service.RefreshIfDueAsync());
        Assert.Equal("/v1/activations/refresh", Assert.Single(server.Paths));
        Assert.Equal(LicenseError.UnknownKey, service.LastError);

        // Right after that failure no second request goes out, and the token, with 20 days to exp,
        // still licenses.
        Assert.False(await service.RefreshIfDueAsync());
        Assert.Single(server.Paths);
        Assert.Equal(LicenseState.Licensed, service.Evaluate().State);
    }

    /// <summary>
    /// The clock does not go back past the latest time it was anchored to, and keeps that mark in a
    /// file. Anchoring to two days ahead and then to three days before that leaves Now at or after
    /// the later time, also for a new clock reading the same file.
    /// </summary>
    [Fact]
    public void MonotonicClockNeverReadsEarlierThanATimeItHasSeen()
    {
        var clock = new MonotonicClock(_folder.ClockMark);
        Assert.True(clock.Now() <= DateTimeOffset.UtcNow);

        var ahead = DateTimeOffset.UtcNow.AddDays(2);
        clock.AnchorTo(ahead);
        clock.AnchorTo(ahead.AddDays(-5));
        Assert.True(clock.Now() >= ahead);
        Assert.True(new MonotonicClock(_folder.ClockMark).Now() >= ahead);

        // A mark written by hand as round-trip (O) text is honoured in the same way.
        File.WriteAllText(_folder.ClockMark, ahead.AddDays(3).ToString("O"));
        Assert.True(new MonotonicClock(_folder.ClockMark).Now() >= ahead.AddDays(3));
    }

    /// <summary>
    /// Deactivation clears token, key and credentials even when no server answers at the address.
    /// </summary>
    [Fact]
    public async Task DeactivationClearsTheStore()
    {
        var service = Build(new Uri($"http://127.0.0.1:{FreePort()}/"));
        var store = new LicenseStore(_folder);
        store.WriteToken(Sign(Trusted, "test-1", Claims(service.DeviceId, TimeSpan.FromDays(20))), null);
        store.WriteLicenseKey("KEY-1234");
        store.WriteCredentials(new OrderCredentials("A-1001", "buyer@example.org"));
        Assert.Equal(("KEY-1234", "A-1001"), (store.ReadLicenseKey(), store.ReadCredentials()?.OrderNumber));

        await service.DeactivateAsync();

        Assert.Null(store.ReadToken());
        Assert.Null(store.ReadLicenseKey());
        Assert.Null(store.ReadCredentials());
        Assert.Equal(LicenseState.Unlicensed, service.Evaluate().State);
    }

    /// <summary>
    /// Passing info.ExpiresAt as the current time fails, so the expiry moment itself already lies
    /// outside the token's life; a wrong product fails as well.
    /// </summary>
    [Fact]
    public void TokenRulesRefuseTamperingOtherProductsAndTheMomentOfExpiry()
    {
        var keys = new TrustedKeys(TrustedKeys.ParseJwks(TestJwks));
        var now = DateTimeOffset.UtcNow;
        var token = Sign(Trusted, "test-1", Claims("dev", TimeSpan.FromDays(1)));
        Assert.True(LicenseToken.TryValidate(token, keys, "dev", Product, now, out var info));
        Assert.False(LicenseToken.TryValidate(token, keys, "dev", "other-product", now, out _));
        Assert.False(LicenseToken.TryValidate(token, keys, "dev", Product, info!.ExpiresAt, out _));

        // A 900-day payload under the original header and signature must fail the signature check.
        var parts = token.Split('.');
        var forged = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(Claims("dev", TimeSpan.FromDays(900))));
        Assert.False(LicenseToken.TryValidate($"{parts[0]}.{forged}.{parts[2]}", keys, "dev", Product, now, out _));
        // A header declaring alg none with an empty signature is refused, though it names the
        // trusted kid.
        var none = Base64Url.EncodeToString("""{"alg":"none","kid":"test-1"}"""u8);
        Assert.False(LicenseToken.TryValidate($"{none}.{parts[1]}.", keys, "dev", Product, now, out _));

        // A token bound to no device is not compared.
        var unbound = Sign(Trusted, "test-1", new { product = Product, iat = now.ToUnixTimeSeconds(), exp = now.AddDays(1).ToUnixTimeSeconds() });
        Assert.True(LicenseToken.TryValidate(unbound, keys, "any-device", Product, now, out _));
    }

    /// <summary>
    /// Each input must give an empty key list: text that is not JSON, a keys member that is not an
    /// array, an RSA key, and an EC P-256 entry that ParseJwks refuses.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"keys":"none"}""")]
    [InlineData("""{"keys":[{"kty":"RSA","kid":"r","n":"AQAB","e":"AQAB"}]}""")]
    [InlineData("""{"keys":[{"kty":"EC","crv":"P-256","kid":"k","x":"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA","y":"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"}]}""")]
    public void BadKeySetsGiveNoKeys(string json) => Assert.Empty(TrustedKeys.ParseJwks(json));

    /// <summary>
    /// Begin records only the first start, so a second Begin six days later leaves KeyEnteredAt at
    /// start. The runway is Running one day in and Spent eight days in, and after Complete it
    /// reports Completed even at eight days.
    /// </summary>
    [Fact]
    public void RunwayRunsOutAndAStartedOneIsNotRestarted()
    {
        var runway = new OfflineRunway(_folder.Runway);
        var start = DateTimeOffset.UtcNow;
        Assert.Equal(RunwayStatus.NotStarted, runway.Evaluate(start).Status);

        runway.Begin(start);
        runway.Begin(start.AddDays(6));
        Assert.Equal(start, runway.KeyEnteredAt);
        Assert.Equal(RunwayStatus.Running, runway.Evaluate(start.AddDays(1)).Status);
        Assert.Equal(RunwayStatus.Spent, runway.Evaluate(start.AddDays(8)).Status);

        runway.Complete(3);
        Assert.Equal(RunwayStatus.Completed, runway.Evaluate(start.AddDays(8)).Status);
    }

    /// <summary>
    /// Backoff grows with the failure count and tops out at one day even for int.MaxValue. A
    /// retry-after from the server, here five hours, is used as given.
    /// </summary>
    [Fact]
    public void BackoffGrowsAndHonoursTheServersRetryAfter()
    {
        Assert.True(RefreshSchedule.Backoff(1, null) > RefreshSchedule.Backoff(0, null));
        Assert.Equal(TimeSpan.FromDays(1), RefreshSchedule.Backoff(int.MaxValue, null));
        Assert.Equal(TimeSpan.FromHours(5), RefreshSchedule.Backoff(0, TimeSpan.FromHours(5)));
    }

    // Built the way TordavanLicensing.Create builds it, with the tests' key set.
    private LicenseService Build(Uri server)
    {
        // One client serves both the key-set source and LicenseClient, pointed at the fake server
        // or at an unused port.
        var http = new HttpClient { BaseAddress = server, Timeout = TimeSpan.FromSeconds(20) };
        var keys = new JwksCache(new TrustedKeys(TrustedKeys.ParseJwks(TestJwks)), _folder.Jwks,
            JwksCache.HttpSource(http, server, Product));
        // Every part is new but reads and writes the one LicenseFolder, which lets a test's
        // services see each other's files.
        return new LicenseService(new LicenseStore(_folder), new MonotonicClock(_folder.ClockMark),
            new OfflineRunway(_folder.Runway), keys, new LicenseClient(http, Product),
            DeviceFingerprint.Resolve(_folder.FingerprintFallback), Product, LicenseService.PlatformMoniker(), "1.0.0");
    }

    /// <summary>
    /// Payload with iat ten days back and exp expiresIn from now, both in Unix seconds;
    /// refreshAfter is written as null unless refreshIn is given. For example, an expiresIn of
    /// minus one day gives an exp a day past.
    /// </summary>
    private static object Claims(string device, TimeSpan expiresIn, TimeSpan? refreshIn = null)
    {
        var now = DateTimeOffset.UtcNow;
        return new
        {
            product = Product,
            deviceFingerprint = device,
            iat = now.AddDays(-10).ToUnixTimeSeconds(),
            exp = now.Add(expiresIn).ToUnixTimeSeconds(),
            refreshAfter = refreshIn is { } r ? now.Add(r).ToUnixTimeSeconds() : (long?)null,
        };
    }

    /// <summary>
    /// Builds a compact ES256 token: a base64url header with kid, a dot, the base64url claims, a
    /// dot, and the base64url signature over the ASCII text of the first two parts. SignData
    /// returns the fixed-size r and s pair that JWS expects.
    /// </summary>
    private static string Sign(ECDsa key, string kid, object claims)
    {
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        var signed = Part(new { alg = "ES256", typ = "JWT", kid }) + "." + Part(claims);
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// JWKS with one EC P-256 signing key; only the public point is exported, with its X and Y
    /// base64url-encoded.
    /// </summary>
    private static object Jwks(ECDsa key, string kid)
    {
        var q = key.ExportParameters(false).Q;
        return new
        {
            keys = new[] { new { kty = "EC", crv = "P-256", alg = "ES256", use = "sig", kid, x = Base64Url.EncodeToString(q.X), y = Base64Url.EncodeToString(q.Y) } },
        };
    }

    /// <summary>
    /// Asks the system for an unused loopback port by binding to port 0, then frees it; tests use
    /// it either for a server or as an address where nothing listens.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A licence server on this machine that refuses, or serves <see cref="Keys"/> on the key request.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Request paths with query strings, in arrival order; the serve loop writes them and tests
        /// read them, so both go through its lock.
        /// </summary>
        private readonly List<string> _paths = [];

        /// <summary>
        /// Listening starts before the constructor returns, and requests are served on a background
        /// task.
        /// </summary>
        public Server()
        {
            Address = new Uri($"http://127.0.0.1:{FreePort()}/");
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public Uri Address { get; }
        /// <summary>
        /// Read on each request, so a value set in an object initializer after the constructor has
        /// started the loop still applies to every request made later.
        /// </summary>
        public string? Keys { get; init; }
        /// <summary>
        /// Returns a copy, so asserting on it does not race the serve loop.
        /// </summary>
        public List<string> Paths { get { lock (_paths) return [.. _paths]; } }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

                var path = context.Request.Url!.PathAndQuery;
                lock (_paths) _paths.Add(path);
                // Keys go out only for paths starting /v1/jwks and only when set; every other
                // request, key-set requests included when Keys is null, gets the 404 refusal.
                var serve = Keys != null && path.StartsWith("/v1/jwks", StringComparison.Ordinal);
                var body = Encoding.UTF8.GetBytes(serve ? Keys! : Refusal);
                context.Response.StatusCode = serve ? 200 : 404;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }
}
