namespace QuietPad.Core.Updates;

using System.Text.Json.Serialization;

/// <summary>Reads the update manifest; a missing or null field that the records require is an error.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true)]
[JsonSerializable(typeof(UpdateManifest))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}
