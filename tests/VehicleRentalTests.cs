/*
 * Tests VehicleRental through the host-side members of the stubs: keys are pressed with
 * RaiseKeyDown, time is moved with World.Step, and the script is ticked with RaiseTick. Results
 * are read back from the player's money, car positions and blips, the notification list, the
 * rentals.json file, and the script's private rental list. Each test first builds a fresh world
 * and can then start a second script instance to check that settings and rentals are read back.
 * Car positions are checked exactly because the stub moves entities in straight lines at fixed
 * speeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using Newtonsoft.Json.Linq;
using Xunit;

// Each test runs the script in a fresh working directory and world, with the player in a car at (10, 20, 30).
public class VehicleRentalTests
{
    private const string Ini = @"scripts\VehicleRental.ini";
    private const string Removed = "~y~Véhicule retiré de la location, redevenu normal.";
    private const string Returned = "~g~Véhicule retourné au point initial.";
    private readonly Vehicle car;

    public VehicleRentalTests()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // A random temporary directory per test keeps the ini and rentals.json written under
        // scripts\ from leaking between tests.
        Directory.SetCurrentDirectory(dir);
        // The world, the notification list and Game.Player are static, so they are reset here; a
        // new Player has Money 0 and a fresh Ped.
        World.Entities.Clear();
        Notification.Shown.Clear();
        Game.Player = new Player();
        car = Car(new Vector3(10, 20, 30));
    }

    /// <summary>
    /// Seats the player in the new car, because the start key only offers a rental when the player
    /// is in a vehicle.
    /// </summary>
    private static Vehicle Car(Vector3 at) => Game.Player.Character.CurrentVehicle = World.CreateVehicle(at);

    private static VehicleRental Start(params Keys[] keys) => Press(new VehicleRental(), keys);

    private static VehicleRental Press(VehicleRental script, params Keys[] keys)
    {
        foreach (var key in keys) script.RaiseKeyDown(key);
        return script;
    }

    // Lets the driver walk to the car (2 s at most) and set off on the next tick.
    private static VehicleRental Drive(VehicleRental script)
    {
        World.Step(2);
        script.RaiseTick();
        return script;
    }

    /// <summary>
    /// Reads the private activeRentals field by reflection, so renaming that field breaks every
    /// test that uses this.
    /// </summary>
    private static List<RentalData> Rentals(VehicleRental script) =>
        (List<RentalData>)typeof(VehicleRental).GetField("activeRentals", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);

    private static JArray Saved() => JArray.Parse(File.ReadAllText(@"scripts\rentals.json"));

    [Fact]
    public void Settings_DefaultIniIsWritten_OtherValuesAreObeyed_BadNumberIsReported()
    {
        new VehicleRental();
        Assert.Equal("[Keys]|StartRental = L|AcceptRental = Y|DeclineRental = N|ForceReturn = K||[Settings]|MaxMinutes = 20|MinPay = 30|MaxPay = 100|DriverSpeed = 20",
            string.Join("|", File.ReadAllLines(Ini)));

        // Lower-case o is accepted as a key, and the MinPay = 50 line is the one applied, not the
        // one starting with #. Because MinPay and MaxPay are both 50, the pay is fixed at 50.
        File.WriteAllText(Ini, "[Keys]\nStartRental = o\nAcceptRental = P\n# MinPay = 1\n[Settings]\nMinPay = 50\nMaxPay = 50\nDriverSpeed = 5\n");
        Drive(Start(Keys.O, Keys.P));
        Assert.Equal(50, Game.Player.Money);
        // At DriverSpeed 5, two seconds move the wandering car 5 × 2 = 10 m along X, from 10 to
        // 20.
        World.Step(2);
        Assert.Equal(20f, car.Position.X);

        // The bad MaxMinutes value is reported, but the offer still follows, so the error is the
        // second-to-last notification.
        File.WriteAllText(Ini, "MaxMinutes = x\n");
        Car(new Vector3());
        Start(Keys.L);
        Assert.StartsWith("Erreur chargement ini", Notification.Shown[Notification.Shown.Count - 2]);
        Assert.StartsWith("~b~Location disponible.", Notification.Shown.Last());
    }

    [Fact]
    public void Offer_NamesItsKeys_DeclineCancelsIt_AcceptWithoutOfferDoesNothing()
    {
        // Y with no offer pending must show nothing, which the empty list below also confirms.
        var script = Start(Keys.Y);
        Game.Player.Character.CurrentVehicle = null;
        Press(script, Keys.L);
        Assert.Empty(Notification.Shown);

        Car(new Vector3());
        Press(script, Keys.L);
        Assert.Equal("~b~Location disponible. Y=Accepter, N=Refuser", Notification.Shown.Last());
        // The Y after N finds no offer, so the money stays 0 and no driver ped is created.
        Press(script, Keys.N, Keys.Y);
        Assert.Equal("~r~Location refusée.", Notification.Shown.Last());
        Assert.Equal(0, Game.Player.Money);
        Assert.Empty(World.Entities.Values.OfType<Ped>());
    }

    [Fact]
    public void Accept_PaysTheDriverTakesTheCarAndTheRentalIsSaved()
    {
        var script = Start(Keys.L, Keys.Y);
        script.RaiseTick(); // while the driver walks to the car
        var rental = Assert.Single(Rentals(Drive(script)));
        Assert.InRange(Game.Player.Money, 30, 100);
        Assert.Same(car, rental.Driver.CurrentVehicle);
        Assert.True(car.IsPersistent);
        Assert.Equal(BlipColor.Blue, car.AttachedBlip.Color);
        Assert.Equal("Véhicule loué", car.AttachedBlip.Name);
        // At the default DriverSpeed of 20, one second moves the car from X 10 to 30.
        World.Step(1);
        Assert.Equal(30f, car.Position.X);

        var saved = Assert.Single(Saved());
        Assert.Equal(car.Handle, (int)saved["VehicleHandle"]);
        // The money the player got on accepting equals the saved PayRate.
        Assert.Equal(Game.Player.Money, (int)saved["PayRate"]);
        // The end time lies between about a minute and the default MaxMinutes of 20 from now.
        Assert.InRange((DateTime)saved["EndTime"], DateTime.Now.AddSeconds(59), DateTime.Now.AddMinutes(20));
        Assert.Equal("{\"X\":10.0,\"Y\":20.0,\"Z\":30.0}", saved["StartPosition"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void Rental_EndsOnStartKeyInTheCar_OrWhenItsDriverIsKilled()
    {
        var script = Start(Keys.L, Keys.Y);
        var rental = Rentals(script)[0];
        // L while the player is still in the rented car ends the rental at once, even before the
        // driver has reached the car.
        Press(script, Keys.L);
        Assert.False(rental.Driver.Exists());
        Assert.False(rental.Blip.Exists());
        Assert.Equal(Removed, Notification.Shown.Last());
        Assert.Empty(Saved());

        Car(new Vector3(500, 0, 0));
        rental = Rentals(Drive(Press(script, Keys.L, Keys.Y)))[0];
        // A dead driver is enough for the next tick to end the rental, with no key pressed.
        rental.Driver.IsDead = true;
        script.RaiseTick();
        Assert.False(rental.Blip.Exists());
        Assert.Empty(Saved());
    }

    [Fact]
    public void TimeUp_DriverBringsTheCarBackToItsStart()
    {
        var script = Drive(Start(Keys.L, Keys.Y));
        var rental = Rentals(script)[0];
        // Ten seconds at 20 m/s take the car 200 m out, and before EndTime the blip stays blue.
        World.Step(10);
        script.RaiseTick();
        Assert.Equal(BlipColor.Blue, rental.Blip.Color);

        // Moving EndTime into the past makes the next tick start the return, which turns the blip
        // green.
        rental.EndTime = DateTime.Now.AddSeconds(-1);
        script.RaiseTick();
        Assert.Equal(BlipColor.Green, rental.Blip.Color);
        // After 9.85 s the rental is still saved, and 0.1 s more ends it. So the script counts the
        // car as back only once it is within a short distance of its start.
        World.Step(9.85f);
        script.RaiseTick();
        Assert.Single(Saved());
        Assert.True(rental.Driver.Exists());

        World.Step(0.1f);
        script.RaiseTick();
        Assert.False(rental.Driver.Exists());
        Assert.False(rental.Blip.Exists());
        Assert.Equal(Returned, Notification.Shown.Last());
        Assert.Empty(Saved());
    }

    [Fact]
    public void ForceReturn_BringsEveryRentedCarBack()
    {
        var script = Drive(Start(Keys.L, Keys.Y));
        var second = Car(new Vector3(500, 0, 0));
        // The first car is already wandering during this Drive, so both cars are away from their
        // starts when K is pressed.
        Drive(Press(script, Keys.L, Keys.Y));
        World.Step(5);
        Press(script, Keys.K);
        Assert.Equal("~g~Retour forcé activé !", Notification.Shown.Last());
        // Seven seconds bring both cars back, and the stub's Toward never overshoots its target,
        // so the cars end exactly at X 10 and 500.
        World.Step(7);
        script.RaiseTick();
        Assert.Equal(2, Notification.Shown.Count(m => m == Returned));
        Assert.Equal(10f, car.Position.X);
        Assert.Equal(500f, second.Position.X);
        Assert.Empty(Saved());
    }

    [Fact]
    public void Rentals_AreReadBackOnStart_CorruptFileStartsEmpty()
    {
        Start(Keys.L, Keys.Y);
        // A second instance reads back the rental that the first instance saved to rentals.json.
        var script = new VehicleRental();
        var loaded = Assert.Single(Rentals(script));
        Assert.Equal(Game.Player.Money, loaded.PayRate);
        Assert.Equal(20f, loaded.StartPosition.Y);
        // The player still sits in the original car, so L ends the loaded rental and empties the
        // file.
        Press(script, Keys.L);
        Assert.Equal(Removed, Notification.Shown.Last());
        Assert.Empty(Saved());

        // Unparsable JSON is reported and the script starts with no rentals, yet it can still
        // offer one.
        File.WriteAllText(@"scripts\rentals.json", "{corrupt");
        Start(Keys.L);
        Assert.StartsWith("Erreur chargement location", Notification.Shown[Notification.Shown.Count - 2]);
        Assert.StartsWith("~b~Location disponible.", Notification.Shown.Last());
    }
}
