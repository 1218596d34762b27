using System.Text.Json.Serialization;

namespace Evrilia.Core.Flash;

/// <summary>The wire between the launcher and the flash helper, generated so neither side reflects.</summary>
[JsonSourceGenerationOptions(UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(FlashEvent))]
[JsonSerializable(typeof(FlashRequest))]
internal sealed partial class FlashJson : JsonSerializerContext;
