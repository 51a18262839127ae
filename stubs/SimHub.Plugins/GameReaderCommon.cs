// Stand-in for SimHub's telemetry types: the sample the host hands to DataUpdate.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        /// <summary>The newest telemetry; null while no game sends any.</summary>
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public double Rpms { get; set; }
        public double SpeedKmh { get; set; }
        public double Fuel { get; set; }
        public double FuelPercent { get; set; }
        public double WaterTemperature { get; set; }
        public double OilTemperature { get; set; }
        public double OilPressure { get; set; }
        public double TurboBar { get; set; }
        public double TurboPercent { get; set; }
        public double Throttle { get; set; }
        public double Brake { get; set; }
        public double Clutch { get; set; }
    }
}
