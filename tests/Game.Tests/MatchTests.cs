/*
 * Drives whole local matches of the "Dralalin" scene through StandInRuntime and checks the
 * controller's phases, scores, money, shop, events and scene changes. LoadMatch resets both
 * runtimes, seeds Unity's Random and loads the scene, so each test starts fresh and repeatable.
 * Input goes in only through Tap, Hold, Frame and RunSeconds, which all advance frames. Private
 * state is read and written by field name through the reflection helpers Get, Set and Call, so a
 * renamed field fails at run time rather than at compile time. StartRound and KillDummies chain
 * these into setup, battle and round-end steps.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MatchTests
{
    /// <summary>
    /// Reaches public and private, instance and static members, so the tests can read and write the
    /// controller's internal fields.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private const int Seed = 7;

    /// <summary>
    /// Each call starts over: both runtimes are reset and Random is seeded, so the same seed gives
    /// the same field, spawns and gacha draws.
    /// </summary>
    internal static DralalinLocalModeController LoadMatch(int seed = Seed)
    {
        StandInRuntime.Reset();
        OnlineMatchRuntime.Reset();
        Random.InitState(seed);
        Scenes.Register();
        SceneManager.LoadScene("Dralalin");
        // The load only takes effect on a later frame, so one frame runs before the controller is
        // looked up.
        StandInRuntime.Frame();
        return Object.FindFirstObjectByType<DralalinLocalModeController>();
    }

    // A tap is one frame down and one frame up, so the menus' axis latch sees each press.
    internal static void Tap(KeyCode key, int times = 1)
    {
        // With times 0 or less the loop body never runs, which StartRound relies on when one dummy
        // needs no RightArrow.
        for (int i = 0; i < times; i++)
        {
            StandInRuntime.Press(key);
            StandInRuntime.Frame();
            StandInRuntime.Frame();
        }
    }

    private static void Hold(KeyCode key, float seconds)
    {
        // Holding runs the frames of the given time with the key down, then one more frame after
        // release so the release is seen.
        StandInRuntime.Hold(key, true);
        StandInRuntime.RunSeconds(seconds);
        StandInRuntime.Hold(key, false);
        StandInRuntime.Frame();
    }

    /// <summary>
    /// Joins every drawn text line so Contains checks can search the whole frame at once.
    /// </summary>
    private static string Screen() => string.Join("\n", StandInRuntime.FrameText);

    // The text drawn right of a setup row's label: "x,y: LABEL" and "x',y: VALUE" share y.
    internal static string RowValue(string label)
    {
        // Example: for "120,40: ROUNDS" the comma is at 3 and the colon at 6, so y is "40". The
        // value is the first other line containing ",40: ", cut after its ": ". First throws if
        // the label or value is not drawn.
        string row = StandInRuntime.FrameText.First(line => line.EndsWith(": " + label));
        string y = row.Substring(row.IndexOf(',') + 1, row.IndexOf(':') - row.IndexOf(',') - 1);
        return StandInRuntime.FrameText.Where(line => line.Contains("," + y + ": ") && line != row).Select(line => line.Substring(line.IndexOf(": ") + 2)).First();
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a wrong field name throws
    /// NullReferenceException here.
    /// </summary>
    internal static object Get(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);

    private static void Set(object target, string name, object value) => target.GetType().GetField(name, Any).SetValue(target, value);

    /// <summary>
    /// Picks the first method with that name and parameter count, so overloads are told apart only
    /// by how many arguments are passed.
    /// </summary>
    private static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    /// <summary>
    /// Phases are compared as the enum's name, such as "Battle", "Result", "Shop", "SpawnSelect" or
    /// "FinalResult".
    /// </summary>
    private static string Phase(DralalinLocalModeController controller) => Get(controller, "phase").ToString();

    /// <summary>
    /// The collection is read as untyped IEnumerable because its element type is reached only
    /// through reflection.
    /// </summary>
    private static object[] Participants(DralalinLocalModeController controller) => ((IEnumerable)Get(controller, "participants")).Cast<object>().ToArray();

    private static object Player(DralalinLocalModeController controller) => Get(controller, "localPlayer");

    private static TankHealth2D Health(object participant) => (TankHealth2D)Get(participant, "Health");

    /// <summary>
    /// The unboxing cast needs the field to be exactly int.
    /// </summary>
    private static int Int(object participant, string name) => (int)Get(participant, name);

    /// <summary>
    /// The first DownArrow moves from row 0 to row 1, where each RightArrow adds a dummy beyond the
    /// first. Then each listed row is reached with DownArrow taps counted from the last row and
    /// toggled with one RightArrow, so rows must be given in rising order above 1. Example: (1, 5,
    /// 6) taps down 4, right, down 1, right, then Return.
    /// </summary>
    private static DralalinLocalModeController StartRound(int dummies = 1, params int[] toggledRows)
    {
        DralalinLocalModeController controller = LoadMatch();
        Tap(KeyCode.DownArrow);
        Tap(KeyCode.RightArrow, dummies - 1);
        int row = 1;
        foreach (int toggled in toggledRows)
        {
            Tap(KeyCode.DownArrow, toggled - row);
            Tap(KeyCode.RightArrow);
            row = toggled;
        }

        Tap(KeyCode.Return);
        return controller;
    }

    private static void KillDummies(DralalinLocalModeController controller)
    {
        TankHealth2D player = Health(Player(controller));
        // Each dummy takes 1000 damage credited to the player's health, so the kills count as the
        // player's.
        foreach (object participant in Participants(controller).Where(p => (bool)Get(p, "IsStationaryDummy")))
        {
            Health(participant).TakeDamage(1000, player);
        }
    }

    [Fact]
    public void SetupRowsMoveAndChangeThenEnterStartsTheFirstRound()
    {
        DralalinLocalModeController controller = LoadMatch();
        Assert.Contains("DRALALIN LOCAL MATCH", Screen());
        Assert.Equal("1", RowValue("ROUNDS"));

        // Two RightArrows on the first row raise ROUNDS from 1 to 3, checked after the cursor
        // comes back to it.
        Tap(KeyCode.RightArrow, 2);
        Tap(KeyCode.DownArrow);
        // Another dummy recolours the tanks; each tank's old generated sprite is released.
        Sprite playerSprite = GameObject.Find("PLAYER").GetComponent<SpriteRenderer>().sprite;
        Tap(KeyCode.LeftShift);
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(playerSprite == null);
        Tap(KeyCode.UpArrow, 2);
        Tap(KeyCode.RightArrow);
        Assert.Equal("3", RowValue("ROUNDS"));
        Assert.Equal("2", RowValue("DUMMIES"));
        Assert.Equal("ON", RowValue("TIME BOMB MY SELF"));

        Tap(KeyCode.DownArrow, 3);
        Tap(KeyCode.RightArrow);
        Assert.Equal("ON", RowValue("SUPPLY PLANE 100%"));
        Tap(KeyCode.DownArrow);
        Tap(KeyCode.RightArrow);
        // The two asserts show that turning FORCE UFO on turns SUPPLY PLANE off.
        Assert.Equal("OFF", RowValue("SUPPLY PLANE 100%"));
        Assert.Equal("ON", RowValue("FORCE UFO 100%"));

        Tap(KeyCode.Return);
        Assert.Equal("Battle", Phase(controller));
        Assert.Contains("ROUND 1 / 3", Screen());
        // Two dummies plus the player make three participants.
        Assert.Equal(3, Participants(controller).Length);
        Assert.Contains("DUMMY 2", Screen());
    }

    [Fact]
    public void ThePlayerDropsOnItsSlotFiresEveryWeaponShieldsAimsAndJets()
    {
        // One dummy, with rows 5 to 9 toggled on before Return.
        DralalinLocalModeController controller = StartRound(1, 5, 6, 7, 8, 9);
        object player = Player(controller);
        GameObject tank = (GameObject)Get(player, "Actor");
        PlayerCannon2D cannon = tank.GetComponent<PlayerCannon2D>();
        PlayerShield2D shield = tank.GetComponent<PlayerShield2D>();
        Assert.Equal(2, Int(player, "SpawnSlot"));
        Assert.Equal(-3.51f, tank.transform.position.x, 0.05f);
        StandInRuntime.RunSeconds(1.5f);
        // A large health pool keeps the player alive through its own shots in the loop below.
        Health(player).SetMaxHealth(100000, true);
        float aim = cannon.AimAngle;
        Hold(KeyCode.D, 0.4f);
        // Holding D lowers the aim angle.
        Assert.True(cannon.AimAngle < aim);

        for (int weapon = 0; weapon < 13; weapon++)
        {
            // Each pass ends with a tap of E, so this checks that E steps through the weapons in
            // enum order from 0 to 12.
            Assert.Equal((PlayerCannon2D.WeaponType)weapon, cannon.EquippedWeapon);
            float before = HudAmmoLeft(weapon);
            if (weapon == 0)
            {
                // One pressed frame fires one shell, which is then moved onto the dummy so the hit
                // does not depend on aim.
                StandInRuntime.Press(KeyCode.Space);
                StandInRuntime.Frame();
                TerrainProjectile2D shell = Object.FindFirstObjectByType<TerrainProjectile2D>();
                Assert.NotNull(shell);
                object dummy = Get(controller, "dummyEnemy");
                shell.transform.position = ((GameObject)Get(dummy, "Actor")).transform.position;
                StandInRuntime.Frame();
                Assert.True(Health(dummy).CurrentHp < Health(dummy).MaxHp);
                // The hit raises the player's money to 510.
                Assert.Equal(510, Int(player, "Money"));
                // The dummy is given a large health pool so later weapons cannot end the round
                // early.
                Health(dummy).SetMaxHealth(100000, true);
            }
            else
            {
                Hold(KeyCode.Space, 0.3f);
                // One shot of a weapon with ammo; the machine gun and the laser burn energy while held.
                if (weapon > 2)
                {
                    Assert.Equal(before - 1f, HudAmmoLeft(weapon));
                }
                else
                {
                    Assert.True(HudAmmoLeft(weapon) < before, $"{(PlayerCannon2D.WeaponType)weapon}: {before}");
                }
            }

            // The wait before switching lets the held shot finish before E is tapped.
            StandInRuntime.RunSeconds(0.4f);
            Tap(KeyCode.E);
        }

        Hold(KeyCode.S, 0.3f);
        // Holding S for 0.3 seconds draws on shield energy.
        Assert.True(shield.ShieldEnergy < shield.MaxShieldEnergy);
        StandInRuntime.RunSeconds(2.5f);
        Vector3 start = tank.transform.position;
        // The highest point is tracked because the tank may drop back after jetting, so only its
        // peak is compared.
        float highest = start.y;
        StandInRuntime.Hold(KeyCode.UpArrow, true);
        for (int frame = 0; frame < 30; frame++)
        {
            StandInRuntime.Frame();
            highest = Mathf.Max(highest, tank.transform.position.y);
        }
        StandInRuntime.Hold(KeyCode.UpArrow, false);
        Assert.True(highest > start.y + 0.02f, $"jet {start} {highest}");
        Assert.True(tank.GetComponent<PlayerFieldMover2D>().JetEnergy < tank.GetComponent<PlayerFieldMover2D>().MaxJetEnergy);
    }

    [Fact]
    public void TheTankDrivesOverTheGeneratedGroundFromWhereTheDropLeftItToTheFieldsEdge()
    {
        // Seed 20 with the default setup, started straight away with Return.
        LoadMatch(20);
        Tap(KeyCode.Return);
        GameObject tank = (GameObject)Get(Player(Object.FindFirstObjectByType<DralalinLocalModeController>()), "Actor");
        StandInRuntime.RunSeconds(4f);
        // After four seconds the drop has left the tank near x = -3.5.
        Assert.Equal(-3.5f, tank.transform.position.x, 0.1f);

        Hold(KeyCode.LeftArrow, 14f);
        // Fourteen seconds of LeftArrow is enough to reach the field's edge, and the tight
        // tolerance shows the tank stops there.
        Assert.Equal(-8.7f, tank.transform.position.x, 0.01f);
    }

    [Fact]
    public void TheDropLandsTheTankAlikeWhenTheFieldIsNestedUnderAParent()
    {
        // Each call reloads the match, so the two landings start from the same seeded state.
        float Landing(bool nested)
        {
            LoadMatch();
            if (nested)
            {
                // SetParent with true keeps the terrain's world position, so only its parenting
                // differs between the two runs.
                Object.FindFirstObjectByType<DestructibleTerrain2D>().transform.SetParent(new GameObject("Stage").transform, true);
            }
            Tap(KeyCode.Return);
            StandInRuntime.RunSeconds(3f);
            return GameObject.Find("PLAYER").transform.position.y;
        }

        // The landing heights must agree to three decimal places.
        Assert.Equal(Landing(false), Landing(true), 3);
    }

    // What the HUD shows left of a weapon for the local tank: its ammo, or its energy for the machine gun and laser.
    private static float HudAmmoLeft(int weapon)
    {
        // The local participant's state is taken from the controller's private HUD capture, the
        // same data the HUD draws from.
        DralalinLocalModeController.HudParticipantState state = ((DralalinLocalModeController.HudParticipantState[])Call(
            Object.FindFirstObjectByType<DralalinLocalModeController>(), "CaptureHudParticipants")).First(participant => participant.isLocal);
        // Index 0 is a fixed 0 because the first weapon is checked by its hit in the test above,
        // not by ammo.
        return new[]
        {
            0f, state.machineGunEnergyNormalized, state.laserEnergyNormalized, state.missileAmmo, state.nukeAmmo, state.nukeMissileAmmo, state.hideNukeAmmo,
            state.deathDroneAmmo, state.jammerDroneAmmo, state.marvAmmo, state.airStrikeAmmo, state.deathsHeadAmmo, state.rollingMinesAmmo
        }[weapon];
    }

    [Fact]
    public void KillsScoreWithLeaderAndAllPlayerBonusesAndTheBattleEndsFourSecondsAfterOneTankIsLeft()
    {
        DralalinLocalModeController controller = StartRound(4);
        object player = Player(controller);
        object[] dummies = Participants(controller).Where(p => (bool)Get(p, "IsStationaryDummy")).ToArray();
        foreach (object participant in Participants(controller))
        {
            // Only the first dummy is marked as the round-start leader, replacing whatever the
            // controller chose.
            Set(participant, "WasLeaderAtRoundStart", participant == dummies[0]);
        }

        Health(dummies[0]).TakeDamage(1000, Health(player));
        // Killing the marked leader alone gives 75.
        Assert.Equal(75, Int(player, "RoundScore"));
        Health(dummies[1]).TakeDamage(1000, Health(player));
        Health(dummies[2]).TakeDamage(1000, Health(player));
        // The second and third kills together add 100 more, for a total of 175.
        Assert.Equal(175, Int(player, "TotalScore"));
        // Three of the four dummies are down, so the all-player kill bonus is not applied yet.
        Assert.False((bool)Get(player, "RoundAllPlayerKillBonusApplied"));
        Health(dummies[3]).TakeDamage(1000, Health(player));
        // The fourth kill brings the round score to 225, and the all-player bonus adds 113.
        Assert.Equal(225 + 113, Int(player, "RoundScore"));
        Assert.Equal(500 + 200 + 100, Int(player, "Money"));

        // Still in Battle at 3.9 seconds but in Result by 4.1, so the battle ends four seconds
        // after the last kill.
        StandInRuntime.RunSeconds(3.9f);
        Assert.Equal("Battle", Phase(controller));
        StandInRuntime.RunSeconds(0.2f);
        Assert.Equal("Result", Phase(controller));
        // Round end adds 25 to the 338, giving the 363 that the result screen shows.
        Assert.Equal(338 + 25, Int(player, "TotalScore"));
        Assert.Contains("FINAL ROUNDS", Screen());
        Assert.Contains("+50%", Screen());
        Assert.Contains("363", Screen());
    }

    [Fact]
    public void ASelfDestructCostsPointsAndARoundWithNoSurvivorGivesNoBonus()
    {
        DralalinLocalModeController controller = StartRound(1);
        object player = Player(controller);
        object dummy = Get(controller, "dummyEnemy");
        // With no attacker given, the dummy's death is credited to no one.
        Health(dummy).TakeDamage(1000);
        // The player names itself as attacker, which costs 25 points.
        Health(player).TakeDamage(1000, Health(player));
        Assert.Equal(-25, Int(player, "TotalScore"));
        Assert.Equal(0, Int(dummy, "TotalScore"));

        // Both tanks are down, so after the round ends the totals stay unchanged and no survival
        // bonus is added.
        StandInRuntime.RunSeconds(4.1f);
        Assert.Equal("Result", Phase(controller));
        Assert.Equal(-25, Int(player, "TotalScore"));
        Assert.Equal(0, Int(dummy, "TotalScore"));
    }

    /// <summary>
    /// Prices of the shop rows from top to bottom. They sum to 1150, the money set before the
    /// buying loop, so buying each row once ends at MONEY 0.
    /// </summary>
    private static readonly int[] ShopCosts = { 25, 50, 50, 100, 100, 50, 50, 200, 250, 25, 50, 100, 100 };

    [Fact]
    public void ResultLeadsToTheShopWhereEachItemAndTheGachaAreBoughtThenSpawnSelectStartsTheNextRound()
    {
        DralalinLocalModeController controller = LoadMatch();
        Tap(KeyCode.RightArrow, 2);
        Tap(KeyCode.Return);
        object player = Player(controller);
        PlayerCannon2D cannon = ((GameObject)Get(player, "Actor")).GetComponent<PlayerCannon2D>();
        // The missile ammo at round end shows up as MissilePurchaseCount 2 in the shop.
        cannon.SetMissileAmmo(2);
        KillDummies(controller);
        StandInRuntime.RunSeconds(4.1f);
        Assert.Contains("ROUND 1 RESULT", Screen());
        Tap(KeyCode.Return);
        // The first Return on the result screen is ignored; after one more second a second Return
        // opens the shop.
        Assert.Equal("Result", Phase(controller));
        StandInRuntime.RunSeconds(1f);
        Tap(KeyCode.Return);
        Assert.Equal("Shop", Phase(controller));
        Assert.Contains("MONEY 575", Screen());
        Assert.Contains("ROUND 2 / 3", Screen());
        Assert.Equal(2, Int(player, "MissilePurchaseCount"));

        // Gives exactly the 1150 the loop below spends.
        Set(player, "Money", 1150);
        for (int row = 0; row < ShopCosts.Length; row++)
        {
            int money = Int(player, "Money");
            Tap(KeyCode.Return);
            Assert.Equal(money - ShopCosts[row], Int(player, "Money"));
            Tap(KeyCode.DownArrow);
        }

        Assert.Contains("MONEY 0", Screen());
        // The shop purchases raise MissilePurchaseCount from 2 to 7.
        Assert.Equal(7, Int(player, "MissilePurchaseCount"));
        // One row bought a gacha reward, which waits in PendingGachaRewards until the next round
        // starts.
        Assert.Single((IEnumerable)Get(player, "PendingGachaRewards"));
        Set(player, "Money", 99);
        // UpArrow goes back to the last row, which costs 100, so 99 cannot pay and neither money
        // nor the pending rewards change.
        Tap(KeyCode.UpArrow);
        Tap(KeyCode.Return);
        Assert.Equal(99, Int(player, "Money"));
        Assert.Single((IEnumerable)Get(player, "PendingGachaRewards"));

        // The row below the items leaves the shop for spawn selection.
        Tap(KeyCode.DownArrow);
        Tap(KeyCode.Return);
        Assert.Equal("SpawnSelect", Phase(controller));
        // LeftArrow picks another slot, which must still hold after Return.
        Tap(KeyCode.LeftArrow);
        int slot = Int(player, "SpawnSlot");
        Tap(KeyCode.Return);
        Assert.Equal("Battle", Phase(controller));
        Assert.Contains("ROUND 2 / 3", Screen());
        Assert.Equal(slot, Int(player, "SpawnSlot"));
        // The round start applies the purchases and the pending reward, then empties the queue.
        Assert.Equal(7, cannon.MissileAmmo);
        Assert.Empty((IEnumerable)Get(player, "PendingGachaRewards"));

        KillDummies(controller);
        StandInRuntime.RunSeconds(4.1f);
        // Ten seconds with no input take the game from the kill through the result screen to the
        // shop.
        StandInRuntime.RunSeconds(6f);
        Assert.Equal("Shop", Phase(controller));
        // With the shop timer at 29.5, the shop closes itself within the next 0.6 seconds and
        // starts round 3.
        Set(controller, "phaseTimer", 29.5f);
        StandInRuntime.RunSeconds(0.6f);
        Assert.Equal("Battle", Phase(controller));
        Assert.Contains("ROUND 3 / 3", Screen());
    }

    private static T RunUntilFound<T>(float seconds) where T : Object
    {
        // The search counts 60 frames per second of waiting. It looks before each frame, so an
        // object already present is returned at once, and null means it never appeared in time.
        for (int frame = 0; frame < seconds * 60f; frame++)
        {
            T found = Object.FindFirstObjectByType<T>();
            if (found != null)
            {
                return found;
            }
            StandInRuntime.Frame();
        }
        return null;
    }

    [Fact]
    public void TheForcedSupplyPlaneDropsMoneyCratesAndShootingItDownPays()
    {
        DralalinLocalModeController controller = StartRound(1, 2);
        object player = Player(controller);
        GameObject tank = (GameObject)Get(player, "Actor");
        // A large health pool keeps the player alive while the events play out.
        Health(player).SetMaxHealth(100000, true);
        // No plane exists at the start of the round; one appears within 2.5 seconds.
        Assert.Null(Object.FindFirstObjectByType<SupplyPlane2D>());
        SupplyPlane2D plane = RunUntilFound<SupplyPlane2D>(2.5f);
        Assert.NotNull(plane);

        SupplyMoneyDrop2D crate = RunUntilFound<SupplyMoneyDrop2D>(10f);
        Assert.NotNull(crate);
        // The crate is moved onto the tank, and its collection destroys it.
        crate.transform.position = tank.transform.position;
        StandInRuntime.RunSeconds(0.2f);
        Assert.True(crate == null);
        // Between one and three crates may have been collected, so the money check is worked out
        // from the counted pickups at 100 each on top of 500.
        Assert.InRange(Int(player, "RoundSupplyMoneyPickups"), 1, 3);
        Assert.Equal(500 + 100 * Int(player, "RoundSupplyMoneyPickups"), Int(player, "Money"));

        StandInRuntime.RunSeconds(1.2f);
        Tap(KeyCode.Space);
        TerrainProjectile2D shell = Object.FindFirstObjectByType<TerrainProjectile2D>();
        // A shell moved onto the plane shoots it down, adding 50 money and one plane kill.
        shell.transform.position = plane.transform.position;
        StandInRuntime.RunSeconds(0.1f);
        Assert.Equal(550 + 100 * Int(player, "RoundSupplyMoneyPickups"), Int(player, "Money"));
        Assert.Equal(1, Int(player, "RoundSupplyPlaneKills"));
    }

    [Fact]
    public void AShotDownForcedUfoComesBackAndAbductsTheLeader()
    {
        DralalinLocalModeController controller = StartRound(1, 3);
        object player = Player(controller);
        object dummy = Get(controller, "dummyEnemy");
        // A score of 10 puts the player ahead of the dummy, so the player is the leader.
        Set(player, "TotalScore", 10);
        // Fixes which UFO event this round uses, so the abduction path below is the one that
        // follows the shot.
        Set(controller, "roundUfoEventKind", 0);
        UfoEvent2D ufo = RunUntilFound<UfoEvent2D>(2.5f);
        Assert.NotNull(ufo);
        // These waits run without a frame limit, so the test hangs if the UFO never reaches the
        // state.
        while (Get(ufo, "state").ToString() != "Patrol")
        {
            StandInRuntime.Frame();
        }

        Tap(KeyCode.Space);
        Object.FindFirstObjectByType<TerrainProjectile2D>().transform.position = ufo.transform.position;
        GameObject tank = (GameObject)Get(player, "Actor");
        while (Get(ufo, "abductionPhase").ToString() != "Attach")
        {
            StandInRuntime.Frame();
        }

        // The beam lifts the leader from where it stood into a saucer that holds its hover.
        Vector2 hover = ufo.transform.position;
        while (Get(ufo, "abductionPhase").ToString() == "Attach")
        {
            StandInRuntime.Frame();
            // The saucer may drift at most 0.06 from its hover point while the beam is attached.
            Assert.InRange(Vector2.Distance(hover, ufo.transform.position), 0f, 0.06f);
        }

        // At the end of the attachment the tank hangs 0.1 to 0.14 below the saucer.
        Assert.InRange(ufo.transform.position.y - tank.transform.position.y, 0.1f, 0.14f);
        // Up to 900 frames are allowed for the battle to end after the abduction.
        for (int frame = 0; frame < 900 && Phase(controller) == "Battle"; frame++)
        {
            StandInRuntime.Frame();
        }

        Assert.Equal("Result", Phase(controller));
        Assert.True((bool)Get(player, "UfoAbductedThisRound"));
        // The abducted player ends the round with no money, its score stays at 10, and the dummy
        // counts as a survivor.
        Assert.Equal(0, Int(player, "Money"));
        Assert.Equal(10, Int(player, "TotalScore"));
        Assert.True((bool)Get(dummy, "SurvivedRound"));
        Assert.Contains("FINAL ROUNDS", Screen());
    }

    [Fact]
    public void AShotDownForcedUfoComesBackAndSweepsItsSatelliteLaserDown()
    {
        DralalinLocalModeController controller = StartRound(1, 3);
        // Fixes the event kind so the satellite laser is what follows the shot.
        Set(controller, "roundUfoEventKind", 3);
        UfoEvent2D ufo = RunUntilFound<UfoEvent2D>(2.5f);
        while (Get(ufo, "state").ToString() != "Patrol")
        {
            StandInRuntime.Frame();
        }

        Tap(KeyCode.Space);
        Object.FindFirstObjectByType<TerrainProjectile2D>().transform.position = ufo.transform.position;
        while (Get(ufo, "state").ToString() != "Event")
        {
            StandInRuntime.Frame();
        }

        StandInRuntime.RunSeconds(0.5f);
        // Exactly one child line renderer must be enabled, and that one is the beam.
        LineRenderer beam = Assert.Single(ufo.GetComponentsInChildren<LineRenderer>(), line => line.enabled);
        // The beam's private positions field holds its two ends.
        Vector3[] ends = (Vector3[])Get(beam, "positions");
        Assert.Equal(ufo.transform.position.x, ends[0].x, 3);
        // The beam runs straight down from the UFO's x, its end 12 units below its start.
        Assert.Equal(ends[0].y - 12f, ends[1].y, 3);
    }

    [Fact]
    public void ForcedBuriedItemsAreDugUpAndPickedUpAndDropAgainOnDeath()
    {
        DralalinLocalModeController controller = StartRound(1, 4);
        object player = Player(controller);
        GameObject tank = (GameObject)Get(player, "Actor");
        HiddenEquipmentDrop2D[] items = Object.FindObjectsByType<HiddenEquipmentDrop2D>(FindObjectsSortMode.None);
        // One to three buried items spawn, each of a different kind.
        Assert.InRange(items.Length, 1, 3);
        Assert.Equal(items.Length, items.Select(item => item.Kind).Distinct().Count());

        StandInRuntime.RunSeconds(0.5f);
        foreach (HiddenEquipmentDrop2D item in items)
        {
            HiddenEquipmentKind kind = item.Kind;
            // A 0.6-radius hole is carved at each item so it can be reached before it is moved
            // onto the tank.
            Object.FindFirstObjectByType<DestructibleTerrain2D>().CarveCircle(item.transform.position, 0.6f);
            StandInRuntime.Frame();
            item.transform.position = tank.transform.position;
            StandInRuntime.RunSeconds(0.2f);
            Assert.True(item == null, kind.ToString());
            // The flag name is built from the kind's name, such as "Has" plus the enum value.
            Assert.True((bool)Get(player, "Has" + kind), kind.ToString());
        }

        // The player dies without an attacker, and its picked-up items appear as drops again and
        // their flags clear.
        Health(player).TakeDamage(1000);
        StandInRuntime.Frame();
        Assert.NotEmpty(Object.FindObjectsByType<HiddenEquipmentDrop2D>(FindObjectsSortMode.None));
        Assert.False((bool)Get(player, "HasCardboardArmor") || (bool)Get(player, "HasWhiteHole") || (bool)Get(player, "HasBlackHole"));
    }

    [Fact]
    public void FinalResultsFollowTheLastRoundAndEnterThenReturnsToTheTitle()
    {
        DralalinLocalModeController controller = StartRound(1);
        KillDummies(controller);
        // One round only, so after the battle delay and one second the result leads straight to
        // the final results.
        StandInRuntime.RunSeconds(4.1f + 1f);
        Tap(KeyCode.Return);
        Assert.Equal("FinalResult", Phase(controller));
        Assert.Contains("FINAL RESULTS", Screen());
        Assert.Contains("WINNER", Screen());
        Assert.Contains("PLAYER", Screen());
        // The first Return on the final results does not leave the scene; after three more seconds
        // a Return goes to the title.
        Tap(KeyCode.Return);
        Assert.Equal("Dralalin", SceneManager.GetActiveScene().name);
        StandInRuntime.RunSeconds(3f);
        Tap(KeyCode.Return);
        Assert.Equal("Top", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void HoldingEscapeTwoSecondsInAMatchReturnsToTheTitle()
    {
        StartRound(1);
        StandInRuntime.Hold(KeyCode.Escape, true);
        // After 1.8 seconds held the match is still running; by 2.1 seconds the title scene is
        // loaded.
        StandInRuntime.RunSeconds(1.8f);
        Assert.Equal("Dralalin", SceneManager.GetActiveScene().name);
        StandInRuntime.RunSeconds(0.3f);
        StandInRuntime.Hold(KeyCode.Escape, false);
        Assert.Equal("Top", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void TheGachaDrawsFromTheWholePoolAndGivesTheTimeBombOnlyOnce()
    {
        // Draws happen during setup, and the seeded Random makes the 400 draws repeatable.
        DralalinLocalModeController controller = LoadMatch();
        object player = Player(controller);
        IList pending = (IList)Get(player, "PendingGachaRewards");
        for (int draw = 0; draw < 400; draw++)
        {
            Call(controller, "QueueGachaReward", player);
        }

        string[] drawn = pending.Cast<object>().Select(reward => reward.ToString()).ToArray();
        // 400 draws hit 21 different rewards, while the time bomb comes up exactly once.
        Assert.Equal(21, drawn.Distinct().Count());
        Assert.Single(drawn, reward => reward == "TimeBombMySelf");

        pending.Clear();
        // With the time bomb already owned, 200 more draws never give it.
        Set(player, "HasTimeBombMySelf", true);
        for (int draw = 0; draw < 200; draw++)
        {
            Call(controller, "QueueGachaReward", player);
        }
        Assert.DoesNotContain("TimeBombMySelf", pending.Cast<object>().Select(reward => reward.ToString()));
    }

    [Fact]
    public void TheGroundDoesNotSinkOnTheResultScreen()
    {
        DralalinLocalModeController controller = StartRound(1);
        DestructibleTerrain2D terrain = Object.FindFirstObjectByType<DestructibleTerrain2D>();
        KillDummies(controller);
        StandInRuntime.RunSeconds(4.2f);
        Assert.Equal("Result", Phase(controller));
        // With the sink timer set to 59.5, one second on the result screen would pass its
        // threshold if it still ran, yet no sink step completes.
        Set(terrain, "sinkTimer", 59.5f);
        StandInRuntime.RunSeconds(1f);
        Assert.Equal(0, (int)Get(terrain, "completedSinkSteps"));
    }
}
