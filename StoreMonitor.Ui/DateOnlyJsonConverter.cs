using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoreMonitor.Ui;

/// <summary>
/// Reads and writes DateOnly as "yyyy-MM-dd"; System.Text.Json on net48 does not know the
/// backported type and would otherwise write it as an object.
/// </summary>
internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.FromDateTime(DateTime.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
