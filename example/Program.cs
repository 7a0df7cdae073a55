// Example host: registers the permissions client from the "AuthService" section, starts the host
// (the warmup fills and prints the cache), then checks one permission for the user given on the
// command line, invalidates that user's cache entry and checks again.
using Galvinor.Permissions;
using Galvinor.Permissions.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

if (args.Length < 2 || !Guid.TryParse(args[0], out var userId))
{
    Console.WriteLine("Usage: dotnet run --project example -- <user id (GUID)> <permission>");
    return 1;
}
var permission = args[1];

var builder = Host.CreateApplicationBuilder();
builder.Services.AddPermissionService(builder.Configuration.GetSection("AuthService"));

using var host = builder.Build();
await host.StartAsync();

using (var scope = host.Services.CreateScope())
{
    var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
    Console.WriteLine($"HasPermission({userId}, {permission}): {await permissions.HasPermission(userId, permission)}");
    Console.WriteLine($"UserPermissions({userId}): [{string.Join(", ", await permissions.UserPermissions(userId))}]");

    host.Services.GetRequiredService<ICacheInvalidator>().InvalidateCache(userId);
    Console.WriteLine($"After InvalidateCache, HasPermission({userId}, {permission}): " +
                      $"{await permissions.HasPermission(userId, permission)}");
}

await host.StopAsync();
return 0;
