// Stand-in for the booking API, for runs and tests on this machine. It serves under /api/v2 the
// three calls that Elvatia.cs makes, with its state in memory. Start it with any number of
// invite=CODE arguments and bookings=PATH, a JSON array of bookings.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var invites = new HashSet<string>();
var refreshTokens = new HashSet<string>();
var accessTokens = new HashSet<string>();
var bookings = new JsonArray();
var hostArgs = new List<string>();
foreach (var arg in args)
{
    if (arg.StartsWith("invite=")) invites.Add(arg.Substring("invite=".Length));
    else if (arg.StartsWith("bookings=")) bookings = JsonNode.Parse(File.ReadAllText(arg.Substring("bookings=".Length))).AsArray();
    else hostArgs.Add(arg);
}

var app = WebApplication.Create(hostArgs.ToArray());

IResult Error(int code, string reason) =>
    Results.Json(new { success = false, type = "error", code, error = reason }, statusCode: code);

string NewToken(HashSet<string> issued)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    issued.Add(token);
    return token;
}

DateTime Moment(string text) =>
    DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

app.MapGet("/api/v2/authentication/setup", (HttpRequest request) =>
{
    lock (invites)
    {
        if (!invites.Remove(request.Headers["code"].ToString())) return Error(400, "Invite code not valid or already used");
        return Results.Json(new { token = NewToken(accessTokens), expiresIn = 86400, refreshToken = NewToken(refreshTokens) });
    }
});

app.MapGet("/api/v2/authentication/token", (HttpRequest request) =>
{
    lock (invites)
    {
        if (!refreshTokens.Contains(request.Headers["refreshToken"].ToString())) return Error(401, "Refresh token not valid");
        return Results.Json(new { token = NewToken(accessTokens), expiresIn = 86400 });
    }
});

app.MapGet("/api/v2/bookings", (HttpRequest request, string modifiedFrom, int? page) =>
{
    lock (invites)
    {
        if (!accessTokens.Contains(request.Headers["token"].ToString())) return Error(401, "Token not valid");
    }
    var from = Moment(modifiedFrom);
    var matching = bookings.Where(b => Moment((string)b["modifiedTime"]) >= from).ToList();
    var number = page ?? 1;
    var nextPageExists = matching.Count > number * 2;
    var nextPageLink = nextPageExists
        ? request.Scheme + "://" + request.Host + request.Path + "?modifiedFrom=" + Uri.EscapeDataString(modifiedFrom) + "&page=" + (number + 1)
        : null;
    var data = matching.Skip((number - 1) * 2).Take(2).ToList();
    return Results.Json(new { success = true, type = "booking", count = data.Count, pages = new { nextPageExists, nextPageLink }, data });
});

app.Run();
