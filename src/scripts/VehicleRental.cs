/*
 * Lets the player rent out the vehicle they are sitting in. A start key opens an offer, and
 * accepting it pays a random sum and spawns a driver who wanders with the car until a random
 * deadline. After the deadline the driver brings the car back to where the rental began. Key
 * bindings and limits come from an ini file, which is created with defaults when missing, and
 * active rentals are written to a JSON file after each add or removal. OnKeyDown handles offers
 * and manual removal, while OnTick starts returns, restarts cruising and drops finished or broken
 * rentals.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using GTA;
using GTA.Math;
using GTA.Native;
using UI = GTA.UI;

public class VehicleRental : Script
{
    /// <summary>
    /// Both paths are relative, so they resolve against the process working directory.
    /// </summary>
    private const string SaveFile = @"scripts\rentals.json";
    private const string ConfigFile = @"scripts\VehicleRental.ini";
    /// <summary>
    /// The start key sets pendingVehicle and pendingOffer, and AcceptRental reads them; pendingEnd
    /// and pendingPay only hold the values of the last accepted rental.
    /// </summary>
    private Vehicle pendingVehicle = null;
    private DateTime pendingEnd;
    private int pendingPay;
    private bool pendingOffer = false;
    /// <summary>
    /// Holds every tracked rental; OnTick walks this list each tick and SaveRentals writes it out
    /// whole.
    /// </summary>
    private List<RentalData> activeRentals = new List<RentalData>();

    // Touches et options chargées
    private Keys keyStart = Keys.L;
    private Keys keyAccept = Keys.Y;
    private Keys keyDecline = Keys.N;
    private Keys keyForceReturn = Keys.K;

    /// <summary>
    /// These are the inclusive upper bounds for the random draws in AcceptRental; driverSpeed is
    /// passed to both driving tasks.
    /// </summary>
    private int maxMinutes = 20;
    private int minPay = 30;
    private int maxPay = 100;
    private float driverSpeed = 20f;
    
    public VehicleRental()
    {
        LoadConfig();
        Tick += OnTick;
        KeyDown += OnKeyDown;
        // Makes OnTick run about once a second, so deadlines and arrival are only checked that
        // often.
        Interval = 1000;
        // Loaded entries carry only the handle, pay, end time and start point, with Driver and
        // Blip left null, so OnTick drops them on its first pass.
        LoadRentals();
    }

    private void LoadConfig()
    {
        try
        {
            // A missing file is first written with the same defaults the fields already hold, then
            // read back like any other file.
            if (!File.Exists(ConfigFile))
            {
                File.WriteAllText(ConfigFile,
                    "[Keys]\r\n" +
                    "StartRental = L\r\n" +
                    "AcceptRental = Y\r\n" +
                    "DeclineRental = N\r\n" +
                    "ForceReturn = K\r\n" +
                    "\r\n" +
                    "[Settings]\r\n" +
                    "MaxMinutes = 20\r\n" +
                    "MinPay = 30\r\n" +
                    "MaxPay = 100\r\n" +
                    "DriverSpeed = 20\r\n"
                );
            }
            var lines = File.ReadAllLines(ConfigFile);
            foreach (var line in lines)
            {
                // Section names are ignored, so a key is recognized under any header.
                if (line.StartsWith("#") || line.StartsWith("[") || string.IsNullOrWhiteSpace(line)) continue;
                var kv = line.Split('=');
                // Lines with no '=' or with more than one are skipped; for example "MaxPay = 100"
                // gives "MaxPay" and "100" after trimming.
                if (kv.Length != 2) continue;
                var k = kv[0].Trim();
                var v = kv[1].Trim();
                // Key names are matched case-insensitively against the Keys enum, and unrecognized
                // setting names fall through every check.
                if (k == "StartRental") keyStart = (Keys)Enum.Parse(typeof(Keys), v, true);
                if (k == "AcceptRental") keyAccept = (Keys)Enum.Parse(typeof(Keys), v, true);
                if (k == "DeclineRental") keyDecline = (Keys)Enum.Parse(typeof(Keys), v, true);
                if (k == "ForceReturn") keyForceReturn = (Keys)Enum.Parse(typeof(Keys), v, true);
                // A value that fails to parse throws into the catch below, which stops reading the
                // remaining lines but keeps the values already set.
                if (k == "MaxMinutes") maxMinutes = int.Parse(v);
                if (k == "MinPay") minPay = int.Parse(v);
                if (k == "MaxPay") maxPay = int.Parse(v);
                if (k == "DriverSpeed") driverSpeed = float.Parse(v);
            }
        }
        catch (Exception ex)
        {
            UI.Notification.Show("Erreur chargement ini: " + ex.Message, false);
        }
    }
    
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var veh = Game.Player.Character.CurrentVehicle;
        // The start key only acts while the player is in a vehicle, and the if/else chain lets one
        // press trigger at most one branch.
        if (e.KeyCode == keyStart && veh != null)
        {
            // Si véhicule loué  suppression location
            var activeRental = activeRentals.Find(r => r.VehicleHandle == veh.Handle);
            // Pressing the start key in a car that is already rented cancels that rental instead
            // of opening a new offer.
            if (activeRental != null)
            {
                RemoveRental(activeRental);
                return;
            }
            // The offer remembers this vehicle, so a later accept applies to it even if the player
            // has changed car.
            pendingVehicle = veh;
            pendingOffer = true;
            UI.Notification.Show("~b~Location disponible. " + keyAccept + "=Accepter, " + keyDecline + "=Refuser", false);
        }
        else if (pendingOffer && e.KeyCode == keyAccept)
        {
            AcceptRental();
        }
        else if (pendingOffer && e.KeyCode == keyDecline)
        {
            pendingOffer = false;
            UI.Notification.Show("~r~Location refusée.", false);
        }
        else if (e.KeyCode == keyForceReturn)
        {
            UI.Notification.Show("~g~Retour forcé activé !", false);
            ForceReturnAll();
        }
    }

    private void AcceptRental()
    {
        // If the offered vehicle no longer exists, the offer stays open and nothing is paid.
        if (pendingVehicle == null || !pendingVehicle.Exists())
            return;

        var rnd = new Random();
        // Both draws include their upper bound, so with the defaults a rental lasts 1 to 20
        // minutes and pays 30 to 100.
        int minutes = rnd.Next(1, maxMinutes + 1);
        pendingEnd = DateTime.Now.AddMinutes(minutes);
        pendingPay = rnd.Next(minPay, maxPay + 1);
        // The player is paid up front, before the driver or blip exist.
        Game.Player.Money += pendingPay;

        UI.Notification.Show($"~g~Location acceptée. Paiement reçu : ${pendingPay} pour {minutes} min.", false);

        // The position recorded here is the point the driver later returns the car to.
        var rentalData = new RentalData(pendingVehicle.Handle, pendingPay, pendingEnd, new SerializableVector3(pendingVehicle.Position));

        // Véhicule persistant et marqué comme entité de mission
        pendingVehicle.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, pendingVehicle, true, true);

        // Créer conducteur près du véhicule
        var driver = World.CreatePed(new Model(2120901815), pendingVehicle.Position.Around(3.0f));
        // These settings keep the spawned ped from dropping its task when it reacts to events
        // around it.
        driver.BlockPermanentEvents = true;
        driver.AlwaysKeepTask = true;

        rentalData.Driver = driver;

        // Blip bleu sur le véhicule loué
        rentalData.Blip = rentalData.Vehicle.AddBlip();
        // The blip turns green in StartReturn once the car is heading back.
        rentalData.Blip.Color = BlipColor.Blue;
        rentalData.Blip.Name = "Véhicule loué";

        // Lancer conducteur pour une balade normale
        MakeDriverCruise(rentalData);

        // The rental is only tracked and saved after MakeDriverCruise returns, which includes its
        // two-second wait.
        activeRentals.Add(rentalData);
        SaveRentals();
        pendingOffer = false;
    }

    private void MakeDriverCruise(RentalData data)
    {
        // If either the driver or the car is missing, no task is issued and IsCruising stays
        // false.
        if (data.Driver == null || !data.Driver.Exists()) return;
        if (data.Vehicle == null || !data.Vehicle.Exists()) return;

        // Si le chauffeur n'est pas encore dans le véhicule, on le fait monter d'abord
        if (data.Driver.CurrentVehicle != data.Vehicle)
        {
            // Script.Wait pauses this script for two seconds, and if the ped is still not seated
            // afterwards, OnTick retries once it is.
            data.Driver.Task.EnterVehicle(data.Vehicle, VehicleSeat.Driver);
            // Attendre un peu pour le temps qu'il monte
            Script.Wait(2000);
        }

        // Je s'assure enfin qu'il soit bien dans le véhicule avant de démarrer la balade
        if (data.Driver.CurrentVehicle == data.Vehicle)
        {
            // Setting IsCruising means the wander task is issued once per rental rather than on
            // every tick.
            data.IsCruising = true;
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER,
                data.Driver.Handle,
                data.Vehicle.Handle,
                driverSpeed,
                786603
            );
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        var toRemove = new List<RentalData>();
        foreach (var rental in activeRentals)
        {
            // The deadline check runs first; if the driver is already gone, StartReturn does
            // nothing and the health check below drops the rental.
            if (DateTime.Now > rental.EndTime && !rental.IsReturning)
            {
                StartReturn(rental);
            }

            if (rental.Driver != null && rental.Driver.Exists() && !rental.Driver.IsDead && rental.Vehicle != null && rental.Vehicle.Exists() && !rental.Vehicle.IsDead)
            {
                if (!rental.IsReturning)
                {
                    // On lance le conducteur en mode balade "wander" une seule fois, quand il est monté
                    if (!rental.IsCruising && rental.Driver.CurrentVehicle == rental.Vehicle)
                        MakeDriverCruise(rental);
                }
                else
                {
                    // Arrival means the car is within 2 units of the saved start point; the driver
                    // is then deleted and the car is left where it stopped.
                    float dist = rental.Vehicle.Position.DistanceTo(rental.StartPosition.ToVector3());
                    if (dist < 2.0f)
                    {
                        // Arrivé près du point initial  véhicule redevient normal
                        if (rental.Driver.Exists())
                            rental.Driver.Delete();
                        rental.IsReturning = false;

                        UI.Notification.Show("~g~Véhicule retourné au point initial.", false);
                        if (rental.Blip != null && rental.Blip.Exists())
                            rental.Blip.Delete();
                        rental.Vehicle.IsPersistent = true;
                        toRemove.Add(rental);
                    }
                }
            }
            else
            {
                // Conducteur ou véhicule disparu : la location prend fin
                if (rental.Blip != null && rental.Blip.Exists())
                    rental.Blip.Delete();
                toRemove.Add(rental);
            }
        }
        // Removal waits until after the loop because changing the list while enumerating it would
        // throw.
        foreach (var r in toRemove) activeRentals.Remove(r);
        // The file is rewritten only when at least one rental ended this tick.
        if (toRemove.Count > 0) SaveRentals();
    }

    private void StartReturn(RentalData r)
    {
        // Without a live driver and car nothing changes here, and the same tick's health check
        // then removes the rental.
        if (r.Driver != null && r.Driver.Exists() && r.Vehicle != null && r.Vehicle.Exists())
        {
            r.IsReturning = true;

            // Véhicule persistant et real
            r.Vehicle.IsPersistent = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, r.Vehicle, true, true);

            // Replaces the wander task with a drive to the saved start point at driverSpeed;
            // ForceReturnAll can reissue it for rentals that are already returning.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                r.Driver.Handle,
                r.Vehicle.Handle,
                r.StartPosition.X, r.StartPosition.Y, r.StartPosition.Z,
                driverSpeed,
                786603
            );
            if (r.Blip != null && r.Blip.Exists())
                r.Blip.Color = BlipColor.Green;
        }
    }

    /// <summary>
    /// Runs when the start key is pressed in a rented car; the car stays where it is and the player
    /// keeps the payment.
    /// </summary>
    private void RemoveRental(RentalData rental)
    {
        if (rental.Driver != null && rental.Driver.Exists())
        {
            rental.Driver.Delete();
        }
        if (rental.Blip != null && rental.Blip.Exists())
            rental.Blip.Delete();

        // Véhicule redevient normal
        rental.Vehicle.IsPersistent = true;

        UI.Notification.Show("~y~Véhicule retiré de la location, redevenu normal.", false);

        activeRentals.Remove(rental);
        SaveRentals();
    }

    private void ForceReturnAll()
    {
        // Sends back every rental, including ones whose deadline has not passed, and leaves
        // EndTime unchanged.
        foreach (var r in activeRentals)
        {
            StartReturn(r);
        }
    }

    private void SaveRentals()
    {
        try
        {
            // Only VehicleHandle, PayRate, EndTime and StartPosition are written, because the
            // other members are marked JsonIgnore.
            string json = JsonConvert.SerializeObject(activeRentals, Formatting.Indented);
            File.WriteAllText(SaveFile, json);
        }
        catch (Exception ex)
        {
            UI.Notification.Show("Erreur sauvegarde location: " + ex.Message, false);
        }
    }

    private void LoadRentals()
    {
        try
        {
            if (File.Exists(SaveFile))
            {
                string json = File.ReadAllText(SaveFile);
                // A file that contains null yields an empty list rather than null.
                activeRentals = JsonConvert.DeserializeObject<List<RentalData>>(json) ?? new List<RentalData>();
            }
        }
        catch (Exception ex)
        {
            UI.Notification.Show("Erreur chargement location: " + ex.Message, false);
            // Any read or parse error starts from an empty list.
            activeRentals = new List<RentalData>();
        }
    }
}

public class SerializableVector3
{
    /// <summary>
    /// The coordinates are public fields so the JSON serializer can write and read them, and
    /// ToVector3 rebuilds the game vector.
    /// </summary>
    public float X, Y, Z;

    /// <summary>
    /// Gives the deserializer a parameterless constructor.
    /// </summary>
    public SerializableVector3() { }

    public SerializableVector3(Vector3 v)
    {
        X = v.X;
        Y = v.Y;
        Z = v.Z;
    }

    public Vector3 ToVector3()
    {
        return new Vector3(X, Y, Z);
    }
}

public class RentalData
{
    /// <summary>
    /// This is the only saved identity of the car; Vehicle resolves it on every access, and the
    /// as-cast gives null when the handle is not a vehicle.
    /// </summary>
    public int VehicleHandle;

    [JsonIgnore]
    public Vehicle Vehicle => Entity.FromHandle(VehicleHandle) as Vehicle;

    public int PayRate;
    public DateTime EndTime;
    public SerializableVector3 StartPosition;

    [JsonIgnore]
    public Ped Driver;

    [JsonIgnore]
    public Blip Blip;

    /// <summary>
    /// These runtime flags are not saved, so a loaded rental starts with both set to false.
    /// </summary>
    [JsonIgnore]
    public bool IsReturning = false;

    [JsonIgnore]
    public bool IsCruising = false;

    public RentalData(int vehicleHandle, int pay, DateTime endTime, SerializableVector3 startPos)
    {
        VehicleHandle = vehicleHandle;
        PayRate = pay;
        EndTime = endTime;
        StartPosition = startPos;
    }
}
