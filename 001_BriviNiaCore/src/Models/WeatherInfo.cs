/*
 * Immutable record of an integer temperature with its unit and description.
 */
namespace BriviNia.Core.Models;

public record WeatherInfo(
    int Temperature,
    string Unit,
    string Description
);
