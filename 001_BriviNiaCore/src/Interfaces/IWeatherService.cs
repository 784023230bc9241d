/*
 * Fetches current weather, or returns null when none is available.
 */
using BriviNia.Core.Models;

namespace BriviNia.Core.Interfaces;

public interface IWeatherService
{
    Task<WeatherInfo?> GetCurrentWeatherAsync(CancellationToken ct = default);
}
