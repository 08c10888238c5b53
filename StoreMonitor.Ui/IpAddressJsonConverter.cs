using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoreMonitor.Ui;

/// <summary>
/// Writes an IPAddress as its text ("192.168.0.10") and reads it back, so scan reports pass
/// through JSON.
/// </summary>
internal sealed class IpAddressJsonConverter : JsonConverter<IPAddress>
{
    public override IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : IPAddress.Parse(text!.Trim());
    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
