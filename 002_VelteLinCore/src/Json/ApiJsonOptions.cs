/*
 * Shared System.Text.Json settings: snake_case property names, case-insensitive matching when
 * reading, and null properties left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteLin.Core.Json;

public static class ApiJsonOptions
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
