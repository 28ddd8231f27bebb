// Stand-in for the host, GTA V with ScriptHookVDotNet: loads a script assembly, creates its scripts,
// and every Interval ms raises KeyDown for each key typed, moves the world on and raises Tick.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public static class Host
    {
        private static int cars;

        public static void Main(string[] args)
        {
            NewCar();
            var scripts = Assembly.LoadFrom(args[0]).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)))
                .Select(t => (Script)Activator.CreateInstance(t)).ToList();
            // Every script is ticked at the smallest Interval of them all, unlike
            // ScriptHookVDotNet, which waits each script's own Interval between its ticks.
            var interval = scripts.Min(s => s.Interval);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line.Trim());
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                Thread.Sleep(interval);
                while (lines.TryTake(out var line))
                {
                    if (Enum.TryParse(line, true, out Keys key)) scripts.ForEach(s => s.RaiseKeyDown(key));
                    else if (line == "status") Status();
                    else if (line == "car") NewCar();
                    else Console.WriteLine("Unknown: " + line);
                }
                World.Step(interval / 1000f);
                scripts.ForEach(s => s.RaiseTick());
            }
        }

        private static void NewCar() => Game.Player.Character.CurrentVehicle = World.CreateVehicle(new Vector3(100 * ++cars, 0, 0));

        private static void Status()
        {
            Console.WriteLine("Money: " + Game.Player.Money);
            foreach (var v in World.Entities.Values.OfType<Vehicle>())
            {
                var driver = World.Entities.Values.OfType<Ped>().FirstOrDefault(p => p.CurrentVehicle == v);
                var blip = v.AttachedBlip != null && v.AttachedBlip.Exists() ? $"{v.AttachedBlip.Color} \"{v.AttachedBlip.Name}\"" : "none";
                Console.WriteLine($"Vehicle {v.Handle} at {v.Position}, driver: {driver?.Handle.ToString() ?? "none"}, blip: {blip}");
            }
        }
    }
}
