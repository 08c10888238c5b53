using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoreMonitor.Ui;

/// <summary>
/// Writes TimeOnly as "HH:mm:ss" and reads "HH:mm" or "HH:mm:ss"; like DateOnly, the backported
/// type is unknown to System.Text.Json on net48.
/// </summary>
internal sealed class TimeOnlyJsonConverter : JsonConverter<TimeOnly>
{
    private static readonly string[] ReadFormats = ["HH:mm:ss", "HH:mm"];

    public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => TimeOnly.FromDateTime(DateTime.ParseExact(reader.GetString()!, ReadFormats, CultureInfo.InvariantCulture, DateTimeStyles.None));

    public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
}
