/*
 * Declares enums for gauge kind, relay mode and small-gauge data source. The last two are written
 * to JSON by name through StringEnumConverter, while ProGaugeKind, if serialized, uses Json.NET's
 * default numeric form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SimHubProGauge
{
    public enum ProGaugeKind
    {
        Rpm,
        Speed
    }

    [JsonConverter (typeof (StringEnumConverter))]
    public enum RelayMode
    {
        Off,
        WithSimHub,
        WhileGameRunning,
        Property
    }

    [JsonConverter (typeof (StringEnumConverter))]
    public enum SmallGaugeSource
    {
        FuelLevel,
        FuelPercent,
        WaterTemperature,
        OilTemperature,
        OilPressure,
        TurboBar,
        TurboPercent,
        Throttle,
        Brake,
        Clutch,
        CustomProperty
    }
}
