using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLia.Core;

/// <summary>The one JSON shape of the catalog, the recipe and the journal: camelCase, nulls left out.</summary>
public static class CatalogLoader
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
