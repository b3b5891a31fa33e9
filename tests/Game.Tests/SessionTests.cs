/*
 * Runs the Dralalin scene as one side of an online match over a relay allocation, with a second
 * NetworkManager, "other", playing the opposite side. StartMatch connects both managers and
 * registers handlers on "other" that log every "OnlineBattle." message into heard. It then fills
 * OnlineMatchRuntime and loads the scene. Send puts JSON on the wire from "other", Heard decodes
 * the log, and Until pumps frames until an assertion's condition holds. Dispose clears the static
 * runtimes after each test and is also called mid-test before a second scene load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using NetworkState = DralalinLocalModeController.ParticipantNetworkState;
using PhaseState = DralalinLocalModeController.PhaseNetworkState;

/// <summary>
/// The online battle: the game plays one side of the match; the other side is a second NetworkManager
/// in this process that the test drives with the named messages the other game would send.
/// </summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// These ids must match the PlayerInfo entries StartMatch gives OnlineMatchRuntime: the host
    /// uses colour 0 and the guest colour 1.
    /// </summary>
    private const string HostId = "host-player";
    private const string GuestId = "guest-player";
    /// <summary>
    /// Each name is registered with the "OnlineBattle." prefix, and a message the game sends under
    /// any other name is not logged.
    /// </summary>
    private static readonly string[] Names =
    {
        "State", "Phase", "Command", "Tank", "Shot", "Projectile", "DroneDestroyed", "Damage", "Carve", "SupplyMoney",
        "SupplyPlane", "UfoHit", "Corbomite", "GachaSound", "HiddenEquipment", "GameStart", "ReturnToTitle"
    };

    /// <summary>
    /// Every message "other" receives, in arrival order, as raw JSON; Heard decodes it again each
    /// time it is enumerated.
    /// </summary>
    private readonly List<(string Name, string Json)> heard = new List<(string, string)>();
    private NetworkManager other;
    private DralalinLocalModeController controller;

    /// <summary>
    /// xUnit creates a new instance for each test and calls this afterwards, so no static match
    /// state carries into the next test.
    /// </summary>
    public void Dispose()
    {
        StandInRuntime.Reset();
        OnlineMatchRuntime.Reset();
    }

    [Fact]
    public void GuestIsReadyThenLeavesTheBlackScreenOnTheHostsRelease()
    {
        StartMatch(gameIsHost: false);

        // The game here is the guest, so it reports itself ready with intValue 1 and keeps its
        // input off until the host's GameStart arrives.
        Assert.True(Until(() => Commands().Any(c => c.type == (int)OnlineBattleCommandType.GameStartBlackoutReady && c.intValue == 1)));
        Assert.False(Input(GuestId).HasLocalInput);

        Send("GameStart", new OnlineBattleSession.BattleEvent());

        Assert.True(Until(() => Input(GuestId).HasLocalInput));
    }

    [Fact]
    public void EachSideDrivesAndFiresItsOwnTankAndTheHostAppliesTheGuestsHitsAndCraters()
    {
        StartMatch(gameIsHost: true);
        PassBlackScreen();
        float hostX = Tank(HostId).transform.position.x;
        StandInRuntime.Hold(KeyCode.RightArrow, true);
        StandInRuntime.RunSeconds(0.5f);
        StandInRuntime.Hold(KeyCode.RightArrow, false);
        StandInRuntime.RunSeconds(0.6f);
        StandInRuntime.Press(KeyCode.Space);
        // The 0.05 margin needs the host tank to have moved right, not only jittered, by the time
        // its state is broadcast.
        Assert.True(Until(() => Heard<OnlineBattleSession.TankState>("Tank").Any(t => t.id == HostId && t.x > hostX + 0.05f)));
        Assert.True(Until(() => Heard<OnlineBattleSession.ProjectileEvent>("Shot").Any(s => s.ownerId == HostId)));

        Vector3 guest = Tank(GuestId).transform.position;
        Send("Tank", new OnlineBattleSession.TankState { id = GuestId, x = guest.x - 1f, y = guest.y, aimAngle = 120f, shotPower = 9f });
        Send("Shot", new OnlineBattleSession.ProjectileEvent { ownerId = GuestId, syncId = 7, x = guest.x, y = guest.y + 2f, velocityX = -3f, velocityY = 4f });
        Assert.True(Until(() => Tank(GuestId).transform.position.x < guest.x - 0.3f));
        Assert.True(Until(() => UnityEngine.Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None).Any(p => p.OwnerParticipantId == GuestId && p.IsOnlineRemoteControlled)));

        // A 40-point hit from the guest on the host: 100 − 40 = 60, both on the tank and in the
        // host's next broadcast state.
        Send("Damage", new OnlineBattleSession.BattleEvent { participantId = GuestId, targetId = HostId, value = 40 });
        Assert.True(Until(() => Tank(HostId).GetComponent<TankHealth2D>().CurrentHp == 60));
        Assert.True(Until(() => LastState(HostId).hp == 60));

        DestructibleTerrain2D terrain = UnityEngine.Object.FindFirstObjectByType<DestructibleTerrain2D>();
        // Ground returns a point 0.2 below the surface, so it is inside solid terrain before the
        // carve.
        Vector2 ground = Ground(terrain, 0f);
        Assert.True(terrain.IsSolidAtWorldPoint(ground));
        Send("Carve", new OnlineBattleSession.BattleEvent { participantId = GuestId, x = ground.x, y = ground.y, radius = 1f });
        Assert.True(Until(() => !terrain.IsSolidAtWorldPoint(ground)));
        // After applying the guest's carve, the host sends it back out with the same centre and
        // radius.
        Assert.True(Until(() => Heard<OnlineBattleSession.BattleEvent>("Carve").Any(c => c.x == ground.x && c.radius == 1f)));
    }

    [Fact]
    public void RoundsGoThroughResultShopWithTheGuestsPurchaseSpawnNextRoundFinalResultAndTitle()
    {
        OnlineMatchRuntime.IsDebugLoadoutEnabled = true;
        StartMatch(gameIsHost: true, rounds: 2);
        PassBlackScreen();

        KillGuest();
        // Phase 2 is the result screen. Reaching it after a kill can take longer than the default
        // 200 frames, hence 400.
        Assert.True(Until(() => LastPhase().phase == 2, 400));
        StandInRuntime.RunSeconds(1.1f);
        Tap(KeyCode.Return);
        Assert.True(Until(() => LastPhase().phase == 3));
        NetworkState before = LastState(GuestId);
        // Guest commands in the shop (phase 3): a purchase has to lower money and raise missile
        // ammo in the host's state before the shop is completed.
        Command(OnlineBattleCommandType.PurchaseMissile, 0);
        Assert.True(Until(() => LastState(GuestId).money < before.money && LastState(GuestId).missileAmmo > before.missileAmmo));
        Command(OnlineBattleCommandType.ShopComplete, 0);
        Command(OnlineBattleCommandType.SpawnConfirm, 7);
        Assert.True(Until(() => LastState(GuestId).spawnConfirmed));
        Tap(KeyCode.UpArrow);
        Tap(KeyCode.Return);
        Tap(KeyCode.Return);
        Assert.True(Until(() => LastPhase().phase == 1 && LastPhase().currentRound == 2));

        StandInRuntime.RunSeconds(2f);
        KillGuest();
        Assert.True(Until(() => LastPhase().phase == 2, 400));
        StandInRuntime.RunSeconds(1.1f);
        Tap(KeyCode.Return);
        // With rounds = 2, ending the second round leads to phase 5 instead of back to the shop.
        Assert.True(Until(() => LastPhase().phase == 5));
        StandInRuntime.RunSeconds(3.2f);
        Tap(KeyCode.Return);
        // Both are needed: the host must tell the guest to go back, and then load the "Top" scene
        // itself.
        Assert.True(Until(() => heard.Any(h => h.Name == "ReturnToTitle") && SceneManager.GetActiveScene().name == "Top"));
    }

    [Fact]
    public void AGuestThatDropsIsMarkedDisconnectedAndTheHostsBattleGoesOnToTheResult()
    {
        StartMatch(gameIsHost: true);
        PassBlackScreen();

        GameObject guest = Tank(GuestId);

        // Shutting down the guest's manager drops its connection while the host's battle is
        // running.
        other.Shutdown();

        Assert.True(Until(() => !guest.activeInHierarchy));
        Assert.Equal(0, guest.GetComponent<TankHealth2D>().CurrentHp);
        // Reads the controller's "phase" field by name, since the test can't reach it otherwise.
        Assert.True(Until(() => MatchTests.Get(controller, "phase").ToString() == "Result", 400));
    }

    [Fact]
    public void HostDroppingSendsTheGuestBackToTheTitle()
    {
        StartMatch(gameIsHost: false);

        // Here "other" is the host, so this drops the guest game's server.
        other.Shutdown();

        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Top"));
        // The pending-match flag is cleared so the title screen does not start the dropped match
        // again.
        Assert.False(OnlineMatchRuntime.HasPendingOnlineMatch);
    }

    [Fact]
    public void OnlyTheAttackersPeerClaimsAndOnlyTheHostAppliesWithNoSessionTheCallerApplies()
    {
        StartMatch(gameIsHost: false);
        Send("GameStart", new OnlineBattleSession.BattleEvent());
        Assert.True(Until(() => Input(GuestId).HasLocalInput));
        // Holding A for 1.1 s turns the barrel before the shot, so the shell lands away from the
        // guest's own tank.
        StandInRuntime.Hold(KeyCode.A, true);
        StandInRuntime.RunSeconds(1.1f);
        StandInRuntime.Hold(KeyCode.A, false);
        StandInRuntime.Press(KeyCode.Space);
        Assert.True(Until(() => heard.Any(h => h.Name == "Carve")));
        OnlineBattleSession.BattleEvent carve = Heard<OnlineBattleSession.BattleEvent>("Carve").Single();
        // A point 0.15 below the crater centre stays solid because the guest only claims the
        // carve; the host has not applied it yet.
        Vector2 crater = new Vector2(carve.x, carve.y - 0.15f);
        DestructibleTerrain2D terrain = UnityEngine.Object.FindFirstObjectByType<DestructibleTerrain2D>();
        Assert.Equal(GuestId, carve.participantId);
        Assert.True(terrain.IsSolidAtWorldPoint(crater));

        TankHealth2D hostTank = Tank(HostId).GetComponent<TankHealth2D>();
        TankHealth2D guestTank = Tank(GuestId).GetComponent<TankHealth2D>();
        Assert.True(OnlineBattleSession.TryReportProjectileDamage(GuestId, hostTank, 30, true));
        Assert.True(OnlineBattleSession.TryReportProjectileDamage(HostId, guestTank, 30));
        Assert.True(Until(() => Heard<OnlineBattleSession.BattleEvent>("Damage").Any(d => d.targetId == HostId)));
        Assert.True(Heard<OnlineBattleSession.BattleEvent>("Damage").Single(d => d.targetId == HostId).flag);
        Assert.DoesNotContain(Heard<OnlineBattleSession.BattleEvent>("Damage"), d => d.participantId == HostId);
        // Neither tank loses HP: on the guest, claimed damage waits for the host's own state.
        Assert.Equal(100, hostTank.CurrentHp);
        Assert.Equal(100, guestTank.CurrentHp);

        // Sending the carve back as the host would makes the guest apply it.
        Send("Carve", carve);
        Assert.True(Until(() => !terrain.IsSolidAtWorldPoint(crater)));

        // Clears the online state and reloads the scene with no session, so the next calls run as
        // in a local match.
        Dispose();
        Scenes.Register();
        SceneManager.LoadScene("Dralalin");
        StandInRuntime.Frame();
        TankHealth2D localTank = UnityEngine.Object.FindObjectsByType<TankHealth2D>(FindObjectsSortMode.None).First();
        // With no session both calls return false, leaving the caller to apply the damage and the
        // pickup itself.
        Assert.False(OnlineBattleSession.TryReportProjectileDamage("local", localTank, 30));
        Assert.False(OnlineBattleSession.TryClaimSupplyMoneyPickup("local", 1));
    }

    [Fact]
    public void TheHostsStateAndPhaseAppliedOnAGuestGiveTheSameMatch()
    {
        OnlineMatchRuntime.IsDebugLoadoutEnabled = true;
        StartMatch(gameIsHost: true);
        PassBlackScreen();
        int nukes = LastState(GuestId).nukeAmmo;
        // A nuke shot from the guest is meant to use up one of its nuke rounds in the host's
        // state. Debug loadout is turned on, likely so the guest starts with nukes.
        Send("Shot", new OnlineBattleSession.ProjectileEvent { ownerId = GuestId, weapon = (int)PlayerCannon2D.WeaponType.Nuke, y = 30f, velocityY = 5f });
        Send("Damage", new OnlineBattleSession.BattleEvent { participantId = HostId, targetId = GuestId, value = 25, flag = true });
        Assert.True(Until(() => LastState(GuestId).hp == 75 && LastState(GuestId).nukeAmmo == nukes - 1));
        // The raw JSON is kept so Send can replay it unchanged on the guest side.
        string state = heard.Last(h => h.Name == "State").Json;
        PhaseState phase = LastPhase();
        // Forces the recorded phase to 2, the result phase, which the guest must take on.
        phase.phase = 2;

        Dispose();
        heard.Clear();
        OnlineMatchRuntime.IsDebugLoadoutEnabled = true;
        StartMatch(gameIsHost: false);
        Send("State", state);
        Send("Phase", phase);

        Assert.True(Until(() => MatchTests.Get(controller, "phase").ToString() == "Result"));
        Assert.Equal(75, Tank(GuestId).GetComponent<TankHealth2D>().CurrentHp);
        NetworkState[] states = controller.CaptureNetworkStates();
        Send("State", state);
        Assert.True(Until(() => controller.CaptureNetworkStates().Single(s => s.id == GuestId).nukeAmmo == nukes - 1));
        Assert.Equal(510, states.Single(s => s.id == HostId).money);
        Assert.Equal(1, states.Single(s => s.id == HostId).normalProjectileDirectHits);
    }

    // As the lobby leaves it: the service, and the game's NetworkManager made last, so it is the
    // Singleton the game finds.
    private void StartMatch(bool gameIsHost, int rounds = 1)
    {
        StandInRuntime.Reset();
        // Reading Instance makes sure the multiplayer service exists before the managers and the
        // scene look for it.
        _ = OnlineMultiplayerService.Instance;
        // One connection is enough for the single peer; .Result blocks the test until the
        // allocation is made.
        Allocation allocation = RelayService.Instance.CreateAllocationAsync(1).Result;
        other = Manager("Other", allocation);
        NetworkManager game = Manager("OnlineNetworkManager", allocation);
        Assert.True((gameIsHost ? game : other).StartHost());
        Assert.True((gameIsHost ? other : game).StartClient());
        // The client has an id other than 0 (the server's id) only once it is connected, and
        // handlers are registered only after that.
        Assert.True(Until(() => (gameIsHost ? other : game).LocalClientId != 0));
        foreach (string name in Names)
        {
            other.CustomMessagingManager.RegisterNamedMessageHandler("OnlineBattle." + name, (sender, payload) =>
            {
                payload.ReadValueSafe(out string json);
                heard.Add((name, json));
            });
        }

        // All of these are set before the scene loads, because the scene reads them at load time
        // to set up the online match.
        OnlineMatchRuntime.HasPendingOnlineMatch = true;
        OnlineMatchRuntime.IsHost = gameIsHost;
        OnlineMatchRuntime.LobbyId = "lobby-1";
        OnlineMatchRuntime.RoundCount = rounds;
        OnlineMatchRuntime.SetPlayers(
            new[] { new OnlineMatchRuntime.PlayerInfo(HostId, "DUKE1", 0), new OnlineMatchRuntime.PlayerInfo(GuestId, "DUKE2", 1) },
            gameIsHost ? HostId : GuestId);
        Scenes.Register();
        SceneManager.LoadScene("Dralalin");
        StandInRuntime.Frame();
        controller = UnityEngine.Object.FindFirstObjectByType<DralalinLocalModeController>();
    }

    private static NetworkManager Manager(string name, Allocation allocation)
    {
        var managerObject = new GameObject(name);
        // Both managers must survive the LoadScene of the match scene and of Top.
        UnityEngine.Object.DontDestroyOnLoad(managerObject);
        // Both sides use the same allocation with DTLS relay data.
        managerObject.AddComponent<UnityTransport>().SetRelayServerData(AllocationUtils.ToRelayServerData(allocation, "dtls"));
        return managerObject.AddComponent<NetworkManager>();
    }

    private void PassBlackScreen()
    {
        // Only the host game waits for the guest's ready command before it sends GameStart and
        // turns on input.
        Command(OnlineBattleCommandType.GameStartBlackoutReady, 1);
        Assert.True(Until(() => heard.Any(h => h.Name == "GameStart") && Input(HostId).HasLocalInput));
    }

    private void KillGuest()
    {
        // 100 damage is the tanks' full starting HP in these tests, so one message kills the
        // guest.
        Send("Damage", new OnlineBattleSession.BattleEvent { participantId = HostId, targetId = GuestId, value = 100 });
    }

    private void Command(OnlineBattleCommandType type, int value)
    {
        Send("Command", new OnlineBattleCommand { playerId = GuestId, type = (int)type, intValue = value });
    }

    private void Send(string name, object message)
    {
        // A string is sent as it is, so recorded JSON can be replayed; any other value goes
        // through JsonUtility.
        string json = message as string ?? JsonUtility.ToJson(message);
        using var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(json), Allocator.Temp);
        writer.WriteValueSafe(json);
        // As host, "other" sends to every client. As a client it can only send to the server, so
        // the message must go to ServerClientId.
        if (other.IsHost)
        {
            other.CustomMessagingManager.SendNamedMessageToAll("OnlineBattle." + name, writer);
        }
        else
        {
            other.CustomMessagingManager.SendNamedMessage("OnlineBattle." + name, NetworkManager.ServerClientId, writer);
        }
    }

    private IEnumerable<T> Heard<T>(string name) => heard.Where(h => h.Name == name).Select(h => JsonUtility.FromJson<T>(h.Json));

    private IEnumerable<OnlineBattleCommand> Commands() => Heard<OnlineBattleCommand>("Command");

    /// <summary>
    /// Returns a default state before any "State" message arrives, so Until conditions see zeros
    /// instead of an exception. Single still throws if the id is missing from a state list.
    /// </summary>
    private NetworkState LastState(string id) => heard.Any(h => h.Name == "State")
        ? Heard<OnlineBattleSession.StateList>("State").Last().states.Single(s => s.id == id)
        : default;

    /// <summary>
    /// Before any "Phase" message this is the default, with phase 0, so checks for 1, 2, 3 or 5
    /// stay false.
    /// </summary>
    private PhaseState LastPhase() => Heard<PhaseState>("Phase").LastOrDefault();

    private static GameObject Tank(string id)
    {
        // Single fails the test unless exactly one tank has this participant id.
        return UnityEngine.Object.FindObjectsByType<PlayerInputAuthority2D>(FindObjectsSortMode.None).Single(input => input.ParticipantId == id).gameObject;
    }

    private static Vector2 Ground(DestructibleTerrain2D terrain, float x)
    {
        Assert.True(terrain.TryGetSurfacePoint(x, out Vector2 surface));
        return surface + Vector2.down * 0.2f;
    }

    private static PlayerInputAuthority2D Input(string id) => Tank(id).GetComponent<PlayerInputAuthority2D>();

    private static void Tap(KeyCode key)
    {
        StandInRuntime.Press(key);
        // Two frames let the press be read and its effect run before the next step.
        StandInRuntime.Frame();
        StandInRuntime.Frame();
    }

    // Runs frames until the condition holds; the other side's messages cross a real connection.
    private static bool Until(Func<bool> condition, int frames = 200)
    {
        for (int i = 0; i < frames; i++)
        {
            if (condition())
            {
                return true;
            }

            // The sleep gives the transport time to move messages between the two managers. Each
            // check runs before the frame, so a condition that already holds costs no frame, and
            // the condition is checked one last time after the loop.
            Thread.Sleep(1);
            StandInRuntime.Frame();
        }

        return condition();
    }
}
