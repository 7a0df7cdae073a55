/*
 * Tests the permissions library through a real service collection in which only the HTTP transport
 * is swapped for a handler that answers by path and logs every request. Build registers the
 * library, by default with short endpoint paths under a test base URL, and Permissions resolves
 * the service from a fresh scope, so a repeated answer without a new request must come from the
 * cache shared across scopes. The request counts on the handler tell cached answers apart from
 * fetched ones. The tests cover configuration binding, case-sensitive matching, falling back to no
 * permissions on failure, invalidation and warmup.
 */
using System.Net;
using System.Text;
using Galvinor.Permissions.Abstractions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Galvinor.Permissions.Tests;

public class PermissionServiceTests
{
    /// <summary>
    /// Fixed ids keep the request paths predictable, and the warmup test needs two distinct users.
    /// </summary>
    private static readonly Guid Alice = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
    private static readonly Guid Bob = Guid.Parse("9b2c7d4e-1a3f-4e5b-8c6d-7e8f9a0b1c2d");

    /// <summary>Stands in for the network: answers by request path (404 for an unknown one) and records each request.</summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        public Dictionary<string, Func<HttpResponseMessage>> Responses { get; } = new();
        public List<Uri> Requests { get; } = new();

        /// <summary>
        /// Each URI is logged before matching, so a 404 answer still counts as a request. Only
        /// AbsolutePath is matched, so a query string is ignored. Responses are factories, so each
        /// request gets a new message and a factory can throw to act as a refused connection.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(Responses.TryGetValue(request.RequestUri!.AbsolutePath, out var respond)
                ? respond()
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>Registers the library as a host does, with only the HTTP transport replaced.</summary>
    private static (IServiceProvider Services, FakeHandler Handler) Build(Action<IServiceCollection>? register = null)
    {
        var services = new ServiceCollection();
        (register ?? (s => s.AddPermissionService(o =>
        {
            o.BaseUrl = "http://permissions.test";
            o.Endpoints.UserPermissions = "/users";
            o.Endpoints.AllPermissions = "/all";
        })))(services);
        var handler = new FakeHandler();
        // The lambda returns one handler instance, so the request log covers every call made
        // through this provider.
        services.AddHttpClient<AuthorizationHttpClient>().ConfigurePrimaryHttpMessageHandler(() => handler);
        return (services.BuildServiceProvider(), handler);
    }

    /// <summary>
    /// The scope is new on every call and never disposed, so scoped state cannot carry results from
    /// one call to the next.
    /// </summary>
    private static IPermissionService Permissions(IServiceProvider services) =>
        services.CreateScope().ServiceProvider.GetRequiredService<IPermissionService>();

    [Fact]
    public async Task RegistrationFromSectionUsesConfiguredAddressAndRequiresBaseUrl()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AuthService:BaseUrl"] = "http://permissions.test",
            ["AuthService:Endpoints:UserPermissions"] = "/api/users",
        }).Build();

        var (services, handler) = Build(s => s.AddPermissionService(configuration.GetSection("AuthService")));
        await Permissions(services).UserPermissions(Alice);
        Assert.Equal(new Uri($"http://permissions.test/api/users/{Alice}"), Assert.Single(handler.Requests));

        var (unconfigured, _) = Build(s => s.AddPermissionService(configuration.GetSection("Missing")));
        // Registering from a section without BaseUrl does not throw; the error appears only when
        // the service is resolved.
        Assert.Throws<InvalidOperationException>(() => Permissions(unconfigured));
    }

    [Fact]
    public async Task HasPermissionIsCaseSensitiveAndServedFromCache()
    {
        var (services, handler) = Build();
        handler.Responses[$"/users/{Alice}"] = () => Json("""["Orders.Read"]""");

        var permissions = Permissions(services);
        Assert.True(await permissions.HasPermission(Alice, "Orders.Read"));
        Assert.False(await permissions.HasPermission(Alice, "Orders.Write"));
        // This call uses a second scope and a lower-case name; the Single assertion below shows
        // that all three checks were served by one fetch.
        Assert.False(await Permissions(services).HasPermission(Alice, "orders.read"));
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// The four answers are an error status, a JSON null body, truncated JSON and a thrown
    /// transport exception.
    /// </summary>
    [Theory]
    [InlineData("500")]
    [InlineData("null")]
    [InlineData("""["Orders.Read" """)]
    [InlineData("refused")]
    public async Task ServiceFailureDegradesToNoPermissions(string answer)
    {
        var (services, handler) = Build();
        handler.Responses[$"/users/{Alice}"] = answer switch
        {
            "500" => () => new HttpResponseMessage(HttpStatusCode.InternalServerError),
            "refused" => () => throw new HttpRequestException("Connection refused"),
            _ => () => Json(answer),
        };

        Assert.Empty(await Permissions(services).UserPermissions(Alice));

        // The failure is not cached: once the service recovers, the next call gets the real answer.
        handler.Responses[$"/users/{Alice}"] = () => Json("""["Orders.Read"]""");
        Assert.True(await Permissions(services).HasPermission(Alice, "Orders.Read"));
    }

    [Fact]
    public async Task InvalidateCacheMakesNextCallFetchChangedList()
    {
        var (services, handler) = Build();
        var body = """["Orders.Read"]""";
        handler.Responses[$"/users/{Alice}"] = () => Json(body);
        Assert.True(await Permissions(services).HasPermission(Alice, "Orders.Read"));

        body = """["Orders.Write"]""";
        services.GetRequiredService<ICacheInvalidator>().InvalidateCache(Alice);

        Assert.Equal(new[] { "Orders.Write" }, await Permissions(services).UserPermissions(Alice));
        // The two requests are the first fetch and the refetch that follows the invalidation.
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task WarmupFillsCacheFromBatchAndSurvivesFailedBatch()
    {
        var (services, handler) = Build();
        handler.Responses["/all"] = () => Json($$"""{"{{Alice}}": ["Orders.Read"], "{{Bob}}": []}""");
        // Starting the hosted service runs the warmup, which makes one request to /all.
        await services.GetRequiredService<IHostedService>().StartAsync(CancellationToken.None);

        Assert.True(await Permissions(services).HasPermission(Alice, "Orders.Read"));
        Assert.False(await Permissions(services).HasPermission(Bob, "Orders.Read"));
        // That single request is the batch, so both lookups, including Bob's empty list, come from
        // the cache.
        Assert.Single(handler.Requests);

        // This provider has no /all response, so the handler answers 404; StartAsync must complete
        // without throwing and leave the cache empty.
        var (failed, _) = Build();
        await failed.GetRequiredService<IHostedService>().StartAsync(CancellationToken.None);
        Assert.Equal(0, ((MemoryCache)failed.GetRequiredService<IMemoryCache>()).Count);
    }
}
