// Local stand-in for the National Weather Service (api.weather.gov): /points/{lat},{lon} and the
// gridpoint forecast, answered from weather.json in the data folder.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Signage.Stubs;

/// <summary>Maps the two NWS endpoints the player's weather provider calls.</summary>
public static class WeatherStub
{
    /// <summary>Host name this stand-in answers for.</summary>
    public const string Host = "api.weather.gov";

    /// <summary>
    /// Maps the endpoints. weather.json is read on every request:
    /// {"points":[{"latitude":..,"longitude":..,"office":"OKX","gridX":33,"gridY":37,"periods":[NWS forecast periods]}]}.
    /// </summary>
    public static void Map(WebApplication app, DataFolder data)
    {
        string file = Path.Combine(data.Root, "weather.json");

        app.MapGet("/points/{latitude},{longitude}", (double latitude, double longitude) =>
            Points(file).FirstOrDefault(p => Math.Round((double)p["latitude"]!, 4) == Math.Round(latitude, 4)
                                             && Math.Round((double)p["longitude"]!, 4) == Math.Round(longitude, 4)) is { } point
                ? GeoJson(new JsonObject
                {
                    ["gridId"] = (string?)point["office"],
                    ["gridX"] = (int)point["gridX"]!,
                    ["gridY"] = (int)point["gridY"]!,
                    ["forecast"] = string.Create(CultureInfo.InvariantCulture, $"https://{Host}/gridpoints/{point["office"]}/{point["gridX"]},{point["gridY"]}/forecast"),
                })
                : Problem("Invalid Point", string.Create(CultureInfo.InvariantCulture, $"Unable to provide data for requested point {latitude},{longitude}")))
            .RequireHost(Host);

        // The units query parameter is ignored and the stored periods come back labelled us,
        // whereas api.weather.gov gives SI values when units=si is asked for.
        app.MapGet("/gridpoints/{office}/{x:int},{y:int}/forecast", (string office, int x, int y) =>
            Points(file).FirstOrDefault(p => (string?)p["office"] == office && (int)p["gridX"]! == x && (int)p["gridY"]! == y) is { } point
                ? GeoJson(new JsonObject { ["units"] = "us", ["periods"] = point["periods"]?.DeepClone() ?? new JsonArray() })
                : Problem("Not Found", $"Unknown grid point {office}/{x},{y}"))
            .RequireHost(Host);
    }

    private static IEnumerable<JsonNode> Points(string file) =>
        File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["points"] is JsonArray points ? points.OfType<JsonNode>() : [];

    private static IResult GeoJson(JsonObject properties) =>
        Results.Text(new JsonObject { ["type"] = "Feature", ["properties"] = properties }.ToJsonString(), "application/geo+json");

    private static IResult Problem(string title, string detail) =>
        Results.Text(new JsonObject { ["type"] = "https://api.weather.gov/problems/" + title.Replace(" ", ""), ["title"] = title, ["status"] = 404, ["detail"] = detail }.ToJsonString(), "application/problem+json", statusCode: 404);
}
