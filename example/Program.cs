using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using ProGaugeBoard;
using SimHub.Plugins;
using SimHubProGauge;

namespace ProGaugeExample
{
    /// <summary>
    /// Does what SimHub does with the plug-in: starts it, feeds it telemetry with the RPM and speed
    /// given on the command line for a second, and ends it. The board is the stand-in.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: ProGaugeExample RPM SPEED_KMH");
                return 2;
            }
            var rpm = double.Parse(args[0], CultureInfo.InvariantCulture);
            var speed = double.Parse(args[1], CultureInfo.InvariantCulture);

            var board = new BoardDevice("PG-EXAMPLE", "/dev/pro-gauge-example", 3);
            BoardList.Install().Plug(board);

            var pluginManager = new PluginManager();
            var plugin = new ProGaugePlugin { PluginManager = pluginManager };
            plugin.Init(pluginManager);

            // The board connects on the plug-in's own rescan; its profile then appears.
            var clock = Stopwatch.StartNew();
            ProGaugeControllerSettings controller;
            while ((controller = plugin.Controllers.FirstOrDefault(c => c.IsConnected)) == null && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            if (controller == null)
            {
                Console.WriteLine("The board did not connect.");
                plugin.End(pluginManager);
                return 1;
            }

            // Gauges start disabled; a user enables them on the settings screen.
            controller.Rpm.Enabled = true;
            controller.Speed.Enabled = true;

            var data = new GameData { GameRunning = true, NewData = new StatusDataBase { Rpms = rpm, SpeedKmh = speed } };
            clock.Restart();
            while (clock.ElapsedMilliseconds < 1000)
            {
                plugin.DataUpdate(pluginManager, ref data);
                Thread.Sleep(16);
            }

            Console.WriteLine($"Rev counter: {board.RpmPpm} ppm, speedometer: {board.SpeedPpm} ppm, relay: {(board.RelayOn ? "on" : "off")}");
            Console.WriteLine("Small gauges (DAC): " + string.Join(", ", Enumerable.Range(1, 6).Select(board.Dac)));
            plugin.End(pluginManager);
            return 0;
        }
    }
}
