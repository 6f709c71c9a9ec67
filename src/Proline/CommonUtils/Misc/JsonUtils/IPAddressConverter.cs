using System.Net;
using Newtonsoft.Json;

namespace Proline.CommonUtils.Misc.JsonUtils;

/// <summary>Writes an IPAddress as its string and reads such a string back.</summary>
public class IPAddressConverter : JsonConverter<IPAddress>
{
	public override void WriteJson(JsonWriter writer, IPAddress? value, JsonSerializer serializer)
	{
		writer.WriteValue(value?.ToString());
	}

	public override IPAddress? ReadJson(JsonReader reader, Type objectType, IPAddress? existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		return reader.Value is string text ? IPAddress.Parse(text) : null;
	}
}
