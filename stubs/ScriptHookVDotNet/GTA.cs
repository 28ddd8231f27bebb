// Stand-in for GTA V and ScriptHookVDotNet: only what VehicleRental.cs calls, in a plain world kept in memory.
// Members marked "host side" are for the host (Host.cs) and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public int Interval { get; set; }
        /// <summary>
        /// Returns at once here, whereas ScriptHookVDotNet's Script.Wait pauses the script for the
        /// given milliseconds.
        /// </summary>
        public static void Wait(int ms) { }

        // host side
        public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
    }

    public class Player
    {
        public int Money;
        public Ped Character = new Ped();
    }

    public static class Game
    {
        public static Player Player = new Player();
    }

    public class Entity
    {
        public int Handle;
        public Vector3 Position;
        public bool IsPersistent, IsMissionEntity, IsDead;
        public Blip AttachedBlip; // host side
        public bool Exists() => FromHandle(Handle) == this;
        public void Delete() => World.Entities.Remove(Handle);
        public Blip AddBlip() => AttachedBlip = new Blip();
        public static Entity FromHandle(int handle) => World.Entities.TryGetValue(handle, out var e) ? e : null;
    }

    public class Vehicle : Entity { }

    public class Ped : Entity
    {
        public Vehicle CurrentVehicle;
        public bool BlockPermanentEvents, AlwaysKeepTask;
        public float DriveSpeed; // host side: the driving task given by Function.Call
        public Vector3? DriveTarget;
        public Vehicle EnteringVehicle; // host side: the enter task, done once the ped has walked to the vehicle
        public Tasks Task => new Tasks(this);
    }

    public class Tasks
    {
        private readonly Ped ped;
        public Tasks(Ped ped) { this.ped = ped; }
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat) => ped.EnteringVehicle = vehicle;
    }

    public enum VehicleSeat { Driver = -1 }

    public enum BlipColor { Green = 2, Blue = 3 }

    public class Blip
    {
        private bool deleted;
        public BlipColor Color;
        public string Name;
        public bool Exists() => !deleted;
        public void Delete() => deleted = true;
    }

    public struct Model
    {
        /// <summary>
        /// The hash is dropped, so every Model is alike here; the real Model keeps its hash to pick
        /// the model.
        /// </summary>
        public Model(int hash) { }
    }

    public static class World
    {
        public static readonly Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
        private static int lastHandle;

        public static Ped CreatePed(Model model, Vector3 position) => Add(new Ped { Position = position });

        // host side
        public static Vehicle CreateVehicle(Vector3 position) => Add(new Vehicle { Position = position });

        private static T Add<T>(T entity) where T : Entity
        {
            entity.Handle = ++lastHandle;
            Entities[entity.Handle] = entity;
            return entity;
        }

        // host side: each ped entering a vehicle walks to it at 1.5 m/s and gets in;
        // each driving ped moves its vehicle, wandering along X or straight to its target.
        public static void Step(float seconds)
        {
            foreach (var ped in Entities.Values.OfType<Ped>().Where(p => p.EnteringVehicle != null))
            {
                ped.Position = Toward(ped.Position, ped.EnteringVehicle.Position, 1.5f * seconds);
                if (ped.Position.DistanceTo(ped.EnteringVehicle.Position) == 0)
                {
                    ped.CurrentVehicle = ped.EnteringVehicle;
                    ped.EnteringVehicle = null;
                }
            }
            foreach (var ped in Entities.Values.OfType<Ped>().Where(p => p.DriveSpeed > 0 && p.CurrentVehicle != null))
            {
                var p = ped.CurrentVehicle.Position;
                var d = ped.DriveSpeed * seconds;
                ped.CurrentVehicle.Position = Toward(p, ped.DriveTarget ?? new Vector3(p.X + d, p.Y, p.Z), d);
            }
        }

        private static Vector3 Toward(Vector3 p, Vector3 t, float d)
        {
            var f = System.Math.Min(1, d / System.Math.Max(p.DistanceTo(t), d));
            return new Vector3(p.X + (t.X - p.X) * f, p.Y + (t.Y - p.Y) * f, p.Z + (t.Z - p.Z) * f);
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        private static readonly Random random = new Random();
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float DistanceTo(Vector3 v) => (float)System.Math.Sqrt((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));

        public Vector3 Around(float distance)
        {
            var a = random.NextDouble() * 2 * System.Math.PI;
            return new Vector3(X + distance * (float)System.Math.Cos(a), Y + distance * (float)System.Math.Sin(a), Z);
        }

        public override string ToString() => $"({X:0.#}, {Y:0.#}, {Z:0.#})";
    }
}

namespace GTA.Native
{
    public enum Hash { SET_ENTITY_AS_MISSION_ENTITY, TASK_VEHICLE_DRIVE_WANDER, TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE }

    public static class Function
    {
        // Drive tasks take (ped, vehicle, speed, style) or (ped, vehicle, x, y, z, speed, style).
        public static void Call(Hash hash, params object[] args)
        {
            // Only these three natives do anything in this stub, and the drive tasks only record a
            // speed and target; the real call runs whichever native the hash names.
            if (hash == Hash.SET_ENTITY_AS_MISSION_ENTITY)
            {
                ((Entity)args[0]).IsMissionEntity = true;
                return;
            }
            var ped = (Ped)Entity.FromHandle((int)args[0]);
            ped.EnteringVehicle = null; // a new task replaces the enter task
            var wander = hash == Hash.TASK_VEHICLE_DRIVE_WANDER;
            ped.DriveSpeed = (float)args[wander ? 2 : 5];
            ped.DriveTarget = wander ? (Vector3?)null : new Vector3((float)args[2], (float)args[3], (float)args[4]);
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static readonly List<string> Shown = new List<string>(); // host side

        /// <summary>
        /// The blinking argument is ignored here; in ScriptHookVDotNet it makes the notification
        /// blink.
        /// </summary>
        public static void Show(string message, bool blinking)
        {
            Shown.Add(message);
            Console.WriteLine(message);
        }
    }
}
