using System.Text.Json.Serialization;

namespace DriverManager;

/// <summary>
/// One device reported healthy to the driver server after an install. The JsonPropertyName
/// attributes fix the wire names.
/// </summary>
public class HealthyDriverReport
{
    [JsonPropertyName("deviceInstanceId")] public string DeviceInstanceId { get; set; } = "";
    [JsonPropertyName("driverName")]       public string DriverName       { get; set; } = "";
    [JsonPropertyName("driverVersion")]    public string DriverVersion    { get; set; } = "";
}
