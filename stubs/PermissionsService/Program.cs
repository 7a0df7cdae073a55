// Stand-in for the permissions microservice, which can't be had here: a small web app that serves
// only the two GETs that AuthorizationHttpClient calls, from a JSON data file mapping user ids to
// arrays of permissions. The file is read on every request, so an edit shows without a restart.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

// Setting DataFile points at another data file; a relative path is taken from the content root.
var dataFile = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFile"] ?? "permissions.json");

Dictionary<Guid, string[]> ReadPermissions() =>
    JsonSerializer.Deserialize<Dictionary<Guid, string[]>>(File.ReadAllText(dataFile)) ?? new();

app.MapGet("/api/permissions/users/{userId:guid}", (Guid userId) =>
    ReadPermissions().TryGetValue(userId, out var permissions) ? Results.Ok(permissions) : Results.NotFound());

app.MapGet("/api/permissions", () => Results.Ok(ReadPermissions()));

app.Run();
