/*
 * Shared JSON settings: web defaults with camelCase names, enums written as strings, and nesting
 * capped at 32 levels.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TellaDex.Contracts;

public static class ContractJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 32
    };
}
