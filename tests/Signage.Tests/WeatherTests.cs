/*
 * Tests the weather components against canned input. The forecast provider runs through a fake
 * HTTP handler that answers by request path, the ZIP resolver loads a one-row CSV file, and
 * temperature conversion is checked across units and rounding.
 */
using Signage.Core.Models;
using Signage.Weather;
using Xunit;

namespace Signage.Tests;

public sealed class WeatherTests
{
    private static readonly ResolvedLocation Charleston = new("Charleston, SC", 32.7842, -79.9311, "test", false);

    [Fact]
    public async Task PointsThenForecastFoldsPeriodsIntoDays()
    {
        // Routes by path only: the points lookup returns a forecast URL, and that URL's path
        // returns two periods, listed with the night first.
        var web = new FakeWebHandler(uri => uri.AbsolutePath switch
        {
            "/points/32.7842,-79.9311" => FakeWebHandler.Text("""{"properties":{"forecast":"https://api.weather.gov/gridpoints/CHS/33,60/forecast"}}"""),
            "/gridpoints/CHS/33,60/forecast" => FakeWebHandler.Text("""
                {"properties":{"periods":[
                  {"name":"Tonight","startTime":"2026-06-01T18:00:00-04:00","isDaytime":false,"temperature":60,"temperatureUnit":"F","shortForecast":"Clear"},
                  {"name":"Today","startTime":"2026-06-01T06:00:00-04:00","isDaytime":true,"temperature":75,"temperatureUnit":"F","shortForecast":"Sunny",
                   "icon":"https://api.weather.gov/icons/land/day/few?size=medium","windSpeed":"5 to 10 mph","windDirection":"SW","probabilityOfPrecipitation":{"value":20}}]}}
                """),
            _ => null,
        });
        var clock = new TestClock();
        var snapshot = await new NwsWeatherProvider(new HttpClient(web), clock).GetForecastAsync(Charleston, TemperatureUnit.Celsius, default);

        Assert.NotNull(snapshot);
        Assert.Equal(7, snapshot.Days.Count);
        // Today's 75°F is 23.9°C, shown as 24, and Tonight's 60°F is 15.6°C, shown as 16 for the
        // low. The icon keeps only the path after /icons/ without the query, and the wind joins
        // the direction with the speed range.
        Assert.Equal(new DailyForecast(new DateOnly(2026, 6, 1), "Sunny", "land/day/few", 24, 16, "SW 5-10", 20), snapshot.Days[0]);
        Assert.Equal(clock.UtcNow, snapshot.FetchedUtc);
    }

    [Fact]
    public async Task ForecastUrlOffTheWeatherServiceIsNotFollowed()
    {
        // Every request gets a points reply whose forecast URL sits on a different host, and the
        // provider returns null after that single request.
        var web = new FakeWebHandler(_ => FakeWebHandler.Text("""{"properties":{"forecast":"https://weather.gov.evil.example/forecast"}}"""));
        Assert.Null(await new NwsWeatherProvider(new HttpClient(web), new TestClock()).GetForecastAsync(Charleston, TemperatureUnit.Fahrenheit, default));
        Assert.Single(web.Requests);
    }

    [Fact]
    public async Task ZipResolvesToItsPlaceAndUnknownZipToNull()
    {
        using var dir = new TempDir();
        // The one row has a lowercase state, which the resolver shows as "SC"; the padding around
        // the queried ZIP is trimmed before the lookup.
        File.WriteAllText(dir.File("places.csv"), "zip,city,state,latitude,longitude\n29401,Charleston,sc,32.78,-79.93\n");
        var resolver = await UsZipCityLocationResolver.LoadAsync(dir.File("places.csv"), "GeoNames", default);

        Assert.Equal(new ResolvedLocation("Charleston, SC", 32.78, -79.93, "GeoNames", false), await resolver.ResolveAsync(" 29401 ", default));
        Assert.Null(await resolver.ResolveAsync("99999", default));
    }

    /// <summary>
    /// 71°F is 21.7°C, which rounds to 22, and 22°C is 71.6°F, which rounds to 72. 27.5°F is
    /// exactly -2.5°C and gives -3, so midpoints round away from zero. A value already in the
    /// target unit passes through unrounded, and an unknown unit string or a null value gives null.
    /// </summary>
    [Theory]
    [InlineData(71.0, "F", TemperatureUnit.Celsius, 22.0)]
    [InlineData(22.0, "C", TemperatureUnit.Fahrenheit, 72.0)]
    [InlineData(27.5, "F", TemperatureUnit.Celsius, -3.0)]
    [InlineData(71.6, "F", TemperatureUnit.Fahrenheit, 71.6)]
    [InlineData(71.0, "°F", TemperatureUnit.Celsius, null)]
    [InlineData(null, "F", TemperatureUnit.Celsius, null)]
    public void TemperatureConvertsAndRounds(double? value, string unit, TemperatureUnit target, double? expected) =>
        Assert.Equal(expected, TemperatureConversion.Convert(value, unit, target));
}
