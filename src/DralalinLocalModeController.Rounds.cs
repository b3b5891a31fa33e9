/*
 * Runs the round lifecycle of the match controller: the setup menu, local rounds and online
 * matches, per-round terrain and scores, the round's aircraft event (supply plane or UFO), buried
 * hidden items, supply money awards, and events reported from the network. Local play goes
 * EnterSetupPhase, then HandleSetupInput, then StartRound; online play goes straight to
 * EnterOnlineMatchPhase. Both paths reset state, rebuild the terrain, choose and schedule the
 * aircraft, and start the drop coroutine. Online, the host alone chooses the aircraft and pays out
 * money, then broadcasts. Terrain, UFO events and buried items use a seed built from the lobby id
 * and round number, so every peer rolls the same values; the previous Random state is restored
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// Replays a shot reported for another participant. It acts only in online mode and only for a
    /// known, non-local participant that has a cannon. Any rejected call returns quietly, apart
    /// from optional debug logging.
    /// </summary>
    public void ApplyRemoteShot(string participantId, int weapon, int projectileSyncId, Vector2 spawnPosition, Vector2 velocity)
    {
        if (!onlineMatchMode || string.IsNullOrEmpty(participantId))
        {
            if (ShotSyncDebugLogging)
            {
                Debug.LogWarning($"[ShotSync] apply skipped online={onlineMatchMode} player={participantId} sync={projectileSyncId}");
            }
            return;
        }

        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        // Shots for the local participant are never spawned again here, and a participant without
        // a cannon has nothing to fire from.
        if (participant == null || participant.IsLocal || participant.Cannon == null)
        {
            if (ShotSyncDebugLogging)
            {
                Debug.LogWarning($"[ShotSync] apply skipped player={participantId} sync={projectileSyncId} found={participant != null} isLocal={participant != null && participant.IsLocal} hasCannon={(participant != null ? participant.Cannon : null) != null}");
            }
            return;
        }

        if (ShotSyncDebugLogging)
        {
            Debug.Log($"[ShotSync] apply player={participantId} weapon={weapon} sync={projectileSyncId} pos=({spawnPosition.x:F2},{spawnPosition.y:F2}) velocity=({velocity.x:F2},{velocity.y:F2})");
        }
        // The weapon number is cast straight to WeaponType, so sender and receiver must use the
        // same enum numbering.
        participant.Cannon.SpawnNetworkShot((PlayerCannon2D.WeaponType)weapon, projectileSyncId, spawnPosition, velocity);
    }

    /// <summary>
    /// Returns to the setup menu with a fresh match state and both menu cursors at the top. Battle
    /// input and simulation are switched off and leftovers from any earlier battle are cleared. The
    /// spawn cursor starts at slot 3.
    /// </summary>
    private void EnterSetupPhase()
    {
        ResetMatchState();
        phase = Phase.Setup;
        setupIndex = 0;
        shopIndex = 0;
        spawnIndex = 3;
        spawnSelectionUnlocked = false;
        localSpawnConfirmed = false;
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
    }

    /// <summary>
    /// Starts an online match without the setup menu. It follows the same sequence as StartRound,
    /// but uses online spawn slots and always calls TrySpawnRoundAircraft. On round 1
    /// PrepareRoundAircraft leaves roundAircraftSpawnNetworkTime at -1, so that call spawns nothing
    /// in online mode.
    /// </summary>
    private void EnterOnlineMatchPhase()
    {
        ResetMatchState();
        // The lobby's round count is clamped, so 0 becomes 1 and 80 becomes 50.
        totalRounds = Mathf.Clamp(OnlineMatchRuntime.RoundCount, 1, 50);
        phase = Phase.Battle;
        currentRound = 1;
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
        roundAircraftSpawnScheduled = false;
        roundSupplyPlaneShotDown = false;
        claimedSupplyMoneyDropIds.Clear();
        PrepareTerrain();
        ResetRoundScores();
        MarkRoundLeaders();
        AssignOnlineMatchSpawnSlots();
        ApplyLoadouts();
        ApplyOnlineSharedCamera();
        ScheduleBattleDropRelease();
        PrepareRoundAircraft();
        TrySpawnRoundAircraft();
        TrySpawnBuriedHiddenItems();
        dropParticipantsRoutine = StartCoroutine(DropParticipantsIntoBattle());

        // Only the host pushes state and phase. Clients get them through the session.
        if (IsOnlineHostAuthority())
        {
            onlineBattleSession?.BroadcastStateNow();
            onlineBattleSession?.BroadcastPhaseNow();
        }
    }

    /// <summary>
    /// Clears every per-match counter, timer and flag, and resets each participant for a new match.
    /// Training loadouts are applied offline, or online when the debug loadout is on.
    /// </summary>
    private void ResetMatchState()
    {
        totalRounds = Mathf.Clamp(totalRounds, 1, 50);
        currentRound = 1;
        killEvents.Clear();
        battleResolved = false;
        battleEndCountdownStarted = false;
        battleEndTimer = 0f;
        finalResultSoundPlayed = false;
        gameStartOverlayActive = false;
        gameStartWhiteoutActive = false;
        onlineGameStartReleaseReceived = false;
        onlineGameStartBlackoutReadyIds.Clear();
        gameStartOverlayTimer = 0f;
        localEscapeHoldTimer = 0f;
        // -1 means "not scheduled". ScheduleBattleDropRelease and WaitForRoundAircraftSpawnTime
        // test for a negative value, and PrepareRoundAircraft only uses a drop time above 0.
        battleDropReleaseNetworkTime = -1f;
        roundAircraftSpawnNetworkTime = -1f;
        roundAircraftSpawnScheduled = false;
        roundSupplyPlaneShotDown = false;
        claimedSupplyMoneyDropIds.Clear();

        for (int i = 0; i < participants.Count; i++)
        {
            participants[i].ResetForNewMatch();
        }

        if (!onlineMatchMode || OnlineMatchRuntime.IsDebugLoadoutEnabled)
        {
            ApplyInitialTrainingLoadouts();
        }
    }

    /// <summary>
    /// Gives every participant StartingMoney and a fixed stock of items. Hidden items depend on the
    /// setup toggles. Each Has flag comes from its count or energy, so the flags always match the
    /// stock.
    /// </summary>
    private void ApplyInitialTrainingLoadouts()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            participant.Money = StartingMoney;
            participant.JumpJetPurchaseCount = 1;
            participant.HoverCoilPurchaseCount = 0;
            participant.TargetCompPurchaseCount = 1;
            // Without a cannon the energy falls back to 1, so HasMachineGun below is true in both
            // cases.
            participant.MachineGunStoredEnergy = participant.Cannon != null ? participant.Cannon.MaxMachineGunEnergy : 1f;
            participant.LaserStoredEnergy = enableHiddenLaser ? 8f : 0f;
            participant.MissilePurchaseCount = 5;
            participant.NukePurchaseCount = 3;
            participant.NukeMissilePurchaseCount = enableHiddenNukeMissile ? 3 : 0;
            participant.HideNukePurchaseCount = enableHiddenHideNuke ? 2 : 0;
            participant.DeathDronePurchaseCount = enableHiddenDeathDrone ? 2 : 0;
            participant.JammerDronePurchaseCount = enableHiddenJammerDrone ? 2 : 0;
            participant.MarvPurchaseCount = 3;
            participant.AirStrikePurchaseCount = 3;
            participant.DeathsHeadPurchaseCount = 3;
            participant.RollingMinesPurchaseCount = 5;
            participant.CorbomitePurchaseCount = 1;
            participant.BailoutCorbomiteActive = false;
            participant.ShieldPurchaseCount = 1;
            participant.HasJumpJet = true;
            participant.HasHoverCoil = false;
            participant.HasTargetComp = true;
            participant.HasMachineGun = participant.MachineGunStoredEnergy > 0f;
            participant.HasLaser = participant.LaserStoredEnergy > 0f;
            participant.HasMissile = true;
            participant.HasNuke = true;
            participant.HasNukeMissile = participant.NukeMissilePurchaseCount > 0;
            participant.HasHideNuke = participant.HideNukePurchaseCount > 0;
            participant.HasDeathDrone = participant.DeathDronePurchaseCount > 0;
            participant.HasJammerDrone = participant.JammerDronePurchaseCount > 0;
            participant.HasMarv = true;
            participant.HasAirStrike = true;
            participant.HasDeathsHead = true;
            participant.HasRollingMines = true;
            participant.HasCorbomite = true;
            participant.HasShield = true;
            // A white hole is given only when the black hole is off. The setup toggles already
            // keep the two apart, and this line keeps them apart even if both flags end up set.
            participant.HasWhiteHole = enableHiddenWhiteHole && !enableHiddenBlackHole;
            participant.HasBlackHole = enableHiddenBlackHole;
            participant.HasCardboardArmor = enableHiddenCardboardArmor;
            participant.HasTimeBombMySelf = enableHiddenTimeBombMySelf;
            // The self time bomb is restarted only when it is both enabled and present.
            if (participant.HasTimeBombMySelf && participant.TimeBombMySelf != null)
            {
                participant.TimeBombMySelf.Restart();
            }
            // Jet and shield energy start full when the component exists, and at 0 otherwise.
            participant.JumpJetStoredEnergy = participant.Mover != null ? participant.Mover.MaxJetEnergy : 0f;
            participant.ShieldStoredEnergy = participant.Shield != null ? participant.Shield.MaxShieldEnergy : 0f;
        }
    }

    /// <summary>
    /// Drives the 14-row setup menu. Vertical steps move the cursor with wrap-around. Any
    /// horizontal step changes the selected row: rounds and dummy count change by the step, while
    /// every other row flips its flag whichever way is pressed.
    /// </summary>
    private void HandleSetupInput()
    {
        int vertical = ReadVerticalStep();
        if (vertical != 0)
        {
            // Adding 14 keeps the result non-negative, because C# % keeps the sign. For example,
            // row 0 with a step of -1 gives (0 - 1 + 14) % 14 = 13, the last row.
            setupIndex = (setupIndex + vertical + 14) % 14;
        }

        int horizontal = ReadHorizontalStep();
        if (horizontal != 0)
        {
            if (setupIndex == 0)
            {
                // Clamped to 1–50, so stepping past 50 stays at 50.
                totalRounds = Mathf.Clamp(totalRounds + horizontal, 1, 50);
            }
            else if (setupIndex == 1)
            {
                SetLocalDummyCount(localDummyCount + horizontal);
            }
            else if (setupIndex == 2)
            {
                // Forcing the supply plane and forcing the UFO exclude each other: turning one on
                // clears the other, but turning one off leaves the other as it is.
                forceSupplyPlaneEveryRound = !forceSupplyPlaneEveryRound;
                if (forceSupplyPlaneEveryRound)
                {
                    forceUfoEveryRound = false;
                }
            }
            else if (setupIndex == 3)
            {
                forceUfoEveryRound = !forceUfoEveryRound;
                if (forceUfoEveryRound)
                {
                    forceSupplyPlaneEveryRound = false;
                }
            }
            else if (setupIndex == 4)
            {
                forceBuriedHiddenItemsEveryRound = !forceBuriedHiddenItemsEveryRound;
            }
            else if (setupIndex == 5)
            {
                enableHiddenNukeMissile = !enableHiddenNukeMissile;
            }
            else if (setupIndex == 6)
            {
                enableHiddenHideNuke = !enableHiddenHideNuke;
            }
            else if (setupIndex == 7)
            {
                enableHiddenLaser = !enableHiddenLaser;
            }
            else if (setupIndex == 8)
            {
                enableHiddenDeathDrone = !enableHiddenDeathDrone;
            }
            else if (setupIndex == 9)
            {
                enableHiddenJammerDrone = !enableHiddenJammerDrone;
            }
            else if (setupIndex == 10)
            {
                // White hole and black hole are mutually exclusive in the same way as the two
                // aircraft rows.
                enableHiddenWhiteHole = !enableHiddenWhiteHole;
                if (enableHiddenWhiteHole)
                {
                    enableHiddenBlackHole = false;
                }
            }
            else if (setupIndex == 11)
            {
                enableHiddenBlackHole = !enableHiddenBlackHole;
                if (enableHiddenBlackHole)
                {
                    enableHiddenWhiteHole = false;
                }
            }
            else if (setupIndex == 12)
            {
                enableHiddenCardboardArmor = !enableHiddenCardboardArmor;
            }
            else if (setupIndex == 13)
            {
                enableHiddenTimeBombMySelf = !enableHiddenTimeBombMySelf;
            }
        }

        // Submit starts the match with the local player in slot 2 and the enemy in slot 5.
        if (UiInput.SubmitDown())
        {
            totalRounds = Mathf.Clamp(totalRounds, 1, 50);
            // The match state is reset again here so the training loadouts pick up any hidden-item
            // toggles changed on the menu.
            ResetMatchState();
            StartRound(2, 5);
        }
    }

    /// <summary>
    /// Starts a round in order. It clears the last round's artifacts and aircraft flags, rebuilds
    /// the terrain, and resets the scores before MarkRoundLeaders runs. ResetRoundScores clears
    /// WasLeaderAtRoundStart, so that order matters. Then it places participants, equips them,
    /// schedules the drop and the aircraft, and starts the drop coroutine.
    /// </summary>
    private void StartRound(int localSpawnSlot, int enemySpawnSlot)
    {
        // Keeps currentRound within 1..totalRounds.
        currentRound = Mathf.Clamp(currentRound, 1, totalRounds);
        phase = Phase.Battle;
        phaseTimer = 0f;
        battleResolved = false;
        battleEndCountdownStarted = false;
        battleEndTimer = 0f;
        killEvents.Clear();
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
        roundAircraftSpawnScheduled = false;
        roundSupplyPlaneShotDown = false;
        claimedSupplyMoneyDropIds.Clear();
        PrepareTerrain();
        ResetRoundScores();
        MarkRoundLeaders();
        AssignSpawnSlots(localSpawnSlot, enemySpawnSlot);
        ApplyLoadouts();
        ApplyOnlineSharedCamera();
        ScheduleBattleDropRelease();
        PrepareRoundAircraft();
        // The aircraft spawn is skipped only for the online host on round 1. For that round the
        // spawn time is never set, as in EnterOnlineMatchPhase.
        if (!onlineMatchMode || !IsOnlineHostAuthority() || currentRound > 1)
        {
            TrySpawnRoundAircraft();
        }
        TrySpawnBuriedHiddenItems();
        dropParticipantsRoutine = StartCoroutine(DropParticipantsIntoBattle());

        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            onlineBattleSession?.BroadcastStateNow();
            onlineBattleSession?.BroadcastPhaseNow();
        }
    }

    /// <summary>
    /// Sets when the participants drop in. Offline, both network times are cleared. Online clients
    /// keep whatever times they already have. The host sets release to server time plus the
    /// black-screen time: GameStartBlackDuration on round 1, then 1 s. For example, server time 100
    /// on round 3 gives 101.
    /// </summary>
    private void ScheduleBattleDropRelease()
    {
        if (!onlineMatchMode)
        {
            battleDropReleaseNetworkTime = -1f;
            roundAircraftSpawnNetworkTime = -1f;
            return;
        }

        if (!IsOnlineHostAuthority())
        {
            return;
        }

        float serverTime = GetOnlineServerTime();
        float blackDuration = currentRound == 1 ? GameStartBlackDuration : 1f;
        battleDropReleaseNetworkTime = serverTime + blackDuration;
    }

    /// <summary>
    /// Resets an orthographic main camera to size 5, centred on the origin, and keeps its z. A
    /// perspective camera, or no main camera, is left alone. The aircraft spawns below use the same
    /// half-height of 5.
    /// </summary>
    private void ApplyOnlineSharedCamera()
    {
        Camera camera = Camera.main;
        if (camera == null || !camera.orthographic)
        {
            return;
        }

        camera.orthographicSize = 5f;
        Vector3 position = camera.transform.position;
        camera.transform.position = new Vector3(0f, 0f, position.z);
    }

    /// <summary>
    /// Online, the terrain is built from a seed that every peer computes the same way. Offline, it
    /// is generated fresh each round.
    /// </summary>
    private void PrepareTerrain()
    {
        if (terrain != null)
        {
            if (onlineMatchMode)
            {
                terrain.SetSeed(BuildOnlineTerrainSeed(), true);
                return;
            }

            terrain.Regenerate();
        }
    }

    /// <summary>
    /// Hashes the lobby id's characters with a multiplier of 31, then mixes in the round number, so
    /// each round in a lobby gets its own but repeatable value. A null lobby id counts as empty,
    /// giving 17 * 31 + 2 = 529 on round 2. The int arithmetic wraps on overflow in C#'s default
    /// unchecked context.
    /// </summary>
    private int BuildOnlineTerrainSeed()
    {
        int hash = 17;
        string lobbyId = OnlineMatchRuntime.LobbyId ?? string.Empty;
        for (int i = 0; i < lobbyId.Length; i++)
        {
            hash = hash * 31 + lobbyId[i];
        }

        hash = hash * 31 + currentRound;
        return hash;
    }

    /// <summary>
    /// Clears every per-round score, counter and flag on each participant, including the leader and
    /// survival markers.
    /// </summary>
    private void ResetRoundScores()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            participant.RoundScore = 0;
            participant.RoundMoneyEarned = 0;
            participant.RoundSupplyMoneyPickups = 0;
            participant.RoundUfoMarks = 0;
            participant.RoundNormalProjectileDirectHits = 0;
            participant.RoundSupplyPlaneKills = 0;
            participant.RoundAllPlayerKillBonusApplied = false;
            participant.UfoAbductedThisRound = false;
            participant.WasLeaderAtRoundStart = false;
            participant.SurvivedRound = false;
        }
    }

    /// <summary>
    /// Online, it spawns only when no spawn is scheduled yet, an aircraft was chosen, a spawn time
    /// is set, and the plane has not been shot down. Offline, it calls PrepareRoundAircraft again,
    /// so the choice made just before in StartRound is rolled again before spawning.
    /// </summary>
    private void TrySpawnRoundAircraft()
    {
        if (onlineMatchMode)
        {
            if (roundAircraftSpawnScheduled ||
                roundAircraftKind == RoundAircraftKind.None ||
                roundAircraftSpawnNetworkTime < 0f ||
                roundSupplyPlaneShotDown)
            {
                return;
            }

            SpawnChosenRoundAircraft();
            return;
        }

        PrepareRoundAircraft();
        SpawnChosenRoundAircraft();
    }

    /// <summary>
    /// Online clients return at once and leave the choice to the host. Otherwise it picks the
    /// aircraft and clears the shot-down flag and the claimed drop ids. Online spawn times are only
    /// set from round 2 on.
    /// </summary>
    private void PrepareRoundAircraft()
    {
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return;
        }

        ChooseRoundAircraft();
        roundSupplyPlaneShotDown = false;
        claimedSupplyMoneyDropIds.Clear();

        if (!onlineMatchMode)
        {
            roundAircraftSpawnNetworkTime = -1f;
            return;
        }

        roundAircraftSpawnNetworkTime = -1f;
        if (roundAircraftKind == RoundAircraftKind.None)
        {
            return;
        }

        if (currentRound > 1)
        {
            // Spawn time is the later of now and the drop release, plus 2 s. For example, now 100
            // with release 101 gives 103. If no release is set, now is used.
            float releaseTime = battleDropReleaseNetworkTime > 0f
                ? Mathf.Max(GetOnlineServerTime(), battleDropReleaseNetworkTime)
                : GetOnlineServerTime();
            roundAircraftSpawnNetworkTime = releaseTime + 2f;
        }
    }

    /// <summary>
    /// Rolls the round's aircraft after clearing the previous choice. The seed comes from
    /// Random.Range(1, int.MaxValue), whose upper bound is exclusive for ints. The entry side is a
    /// coin flip.
    /// </summary>
    private void ChooseRoundAircraft()
    {
        roundAircraftKind = RoundAircraftKind.None;
        roundSupplyPlaneDropsRollingMines = false;
        roundUfoEventKind = 0;
        roundUfoSatelliteEntryX = 0f;
        roundAircraftSeed = UnityEngine.Random.Range(1, int.MaxValue);
        roundAircraftFromRight = UnityEngine.Random.value < 0.5f;

        if (onlineMatchMode && OnlineMatchRuntime.IsDebugLoadoutEnabled)
        {
            // With the online debug loadout, odd rounds get a supply plane and even rounds a UFO.
            roundAircraftKind = (currentRound & 1) == 1 ? RoundAircraftKind.SupplyPlane : RoundAircraftKind.Ufo;
            if (roundAircraftKind == RoundAircraftKind.SupplyPlane)
            {
                roundSupplyPlaneDropsRollingMines = UnityEngine.Random.value < RollingMineSupplyPlaneChance;
            }
            else
            {
                ChooseRoundUfoEvent();
            }
            return;
        }

        // Forcing the UFO is checked before the supply plane chance. The setup menu keeps the two
        // force flags from both being on.
        if (forceUfoEveryRound)
        {
            roundAircraftKind = RoundAircraftKind.Ufo;
            ChooseRoundUfoEvent();
            return;
        }

        float supplyPlaneChance = forceSupplyPlaneEveryRound ? 1f : SupplyPlaneRoundChance;
        // Random.value can be exactly 1, so the <= comparison makes a forced chance of 1 always
        // succeed. When no supply plane is rolled, there is an 8% chance of a UFO; otherwise the
        // round has no aircraft.
        if (UnityEngine.Random.value <= supplyPlaneChance)
        {
            roundAircraftKind = RoundAircraftKind.SupplyPlane;
            roundSupplyPlaneDropsRollingMines = UnityEngine.Random.value < RollingMineSupplyPlaneChance;
            return;
        }

        if (UnityEngine.Random.value <= 0.08f)
        {
            roundAircraftKind = RoundAircraftKind.Ufo;
            ChooseRoundUfoEvent();
        }
    }

    /// <summary>
    /// Picks a UFO event kind from 0 to 3 and a satellite entry x between -5.5 and 5.5. Online,
    /// Random is seeded from the terrain seed XOR a salt, so all peers get the same values, and the
    /// previous Random state is restored afterwards so other random rolls are not affected.
    /// </summary>
    private void ChooseRoundUfoEvent()
    {
        UnityEngine.Random.State previousState = UnityEngine.Random.state;
        if (onlineMatchMode)
        {
            UnityEngine.Random.InitState(BuildOnlineTerrainSeed() ^ UfoEventSeedSalt);
        }

        roundUfoEventKind = UnityEngine.Random.Range(0, 4);
        roundUfoSatelliteEntryX = UnityEngine.Random.Range(-5.5f, 5.5f);

        if (onlineMatchMode)
        {
            UnityEngine.Random.state = previousState;
        }
    }

    /// <summary>
    /// Starts at most one spawn coroutine per round, guarded by roundAircraftSpawnScheduled. Any
    /// pending coroutine of the same kind is stopped first. With no aircraft, nothing starts and
    /// the flag stays false.
    /// </summary>
    private void SpawnChosenRoundAircraft()
    {
        if (roundAircraftSpawnScheduled)
        {
            return;
        }

        switch (roundAircraftKind)
        {
            case RoundAircraftKind.SupplyPlane:
                roundAircraftSpawnScheduled = true;
                if (supplyPlaneSpawnRoutine != null)
                {
                    StopCoroutine(supplyPlaneSpawnRoutine);
                }
                supplyPlaneSpawnRoutine = StartCoroutine(SpawnSupplyPlaneAfterDelay(currentRound));
                break;

            case RoundAircraftKind.Ufo:
                roundAircraftSpawnScheduled = true;
                if (ufoSpawnRoutine != null)
                {
                    StopCoroutine(ufoSpawnRoutine);
                }
                ufoSpawnRoutine = StartCoroutine(SpawnUfoAfterDelay(currentRound));
                break;
        }
    }

    /// <summary>
    /// Online, the roll and the positions are seeded, so every peer buries the same items in the
    /// same places; the Random state is restored on both exits. On a successful roll, all
    /// HiddenEquipmentKind values are shuffled and up to three distinct kinds are buried, one in
    /// each third of the spawn range. A kind whose position search fails is skipped.
    /// </summary>
    private void TrySpawnBuriedHiddenItems()
    {
        float chance = onlineMatchMode && OnlineMatchRuntime.IsDebugLoadoutEnabled
            ? OnlineDebugBuriedHiddenItemsRoundChance
            : forceBuriedHiddenItemsEveryRound
                ? 1f
                : 0.08f;
        if (terrain == null)
        {
            return;
        }

        UnityEngine.Random.State previousState = UnityEngine.Random.state;
        if (onlineMatchMode)
        {
            UnityEngine.Random.InitState(BuildOnlineTerrainSeed() ^ BuriedHiddenItemSeedSalt);
        }

        // The roll fails when the value is above the chance, so a chance of 1 always buries items.
        if (UnityEngine.Random.value > chance)
        {
            if (onlineMatchMode)
            {
                UnityEngine.Random.state = previousState;
            }
            return;
        }

        List<HiddenEquipmentKind> kinds = new List<HiddenEquipmentKind>((HiddenEquipmentKind[])Enum.GetValues(typeof(HiddenEquipmentKind)));
        for (int i = 0; i < kinds.Count; i++)
        {
            // A Fisher–Yates shuffle: Range(i, count) takes an index from i to count - 1, because
            // the int upper bound is exclusive.
            int swapIndex = UnityEngine.Random.Range(i, kinds.Count);
            HiddenEquipmentKind swap = kinds[i];
            kinds[i] = kinds[swapIndex];
            kinds[swapIndex] = swap;
        }

        int count = Mathf.Min(3, kinds.Count);
        for (int i = 0; i < count; i++)
        {
            if (TryFindBuriedHiddenItemPosition(i, out Vector2 position))
            {
                HiddenEquipmentDrop2D item = HiddenEquipmentDrop2D.SpawnBuried(kinds[i], position, this, terrain);
                if (item != null && battleRoot != null)
                {
                    item.transform.SetParent(battleRoot, true);
                }
            }
        }

        if (onlineMatchMode)
        {
            UnityEngine.Random.state = previousState;
        }
    }

    /// <summary>
    /// Splits the spawn range into three equal segments and keeps 0.35 away from their edges. For
    /// example, a range of -6..6 gives segments 4 wide; for index 1, x runs from -1.65 to 1.65. It
    /// tries up to 24 x values, places each 0.45–1.5 below the surface, and accepts the first point
    /// inside solid terrain.
    /// </summary>
    private bool TryFindBuriedHiddenItemPosition(int index, out Vector2 position)
    {
        position = Vector2.zero;
        float segmentWidth = (SpawnRangeMaxX - SpawnRangeMinX) / 3f;
        float minX = SpawnRangeMinX + (segmentWidth * index) + 0.35f;
        float maxX = SpawnRangeMinX + (segmentWidth * (index + 1)) - 0.35f;

        for (int attempt = 0; attempt < 24; attempt++)
        {
            float x = UnityEngine.Random.Range(minX, maxX);
            if (!terrain.TryGetSurfacePoint(x, out Vector2 surface))
            {
                continue;
            }

            Vector2 candidate = new Vector2(x, surface.y - UnityEngine.Random.Range(0.45f, 1.5f));
            if (terrain.IsSolidAtWorldPoint(candidate))
            {
                position = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Waits for the spawn time, then clears its handle. It gives up if the battle ended, the round
    /// changed, or the plane was already shot down. The plane crosses from one edge just off-screen
    /// to the other, dropping slightly from 5.12 to 5.05 in height.
    /// </summary>
    private IEnumerator SpawnSupplyPlaneAfterDelay(int round)
    {
        yield return WaitForRoundAircraftSpawnTime();
        supplyPlaneSpawnRoutine = null;

        if (phase != Phase.Battle || currentRound != round || roundSupplyPlaneShotDown)
        {
            yield break;
        }

        Camera camera = Camera.main;
        // The half-width is 5 * aspect + 1 for an orthographic size of 5. With no camera, 16:9 is
        // assumed, giving about 9.89.
        float cameraHalfWidth = 5f * (camera != null ? camera.aspect : 16f / 9f) + 1f;
        float cameraHalfHeight = 5f;
        float halfEdge = Mathf.Max(cameraHalfWidth, cameraHalfHeight);
        bool fromRight = roundAircraftFromRight;
        Vector2 start = new Vector2(fromRight ? halfEdge : -halfEdge, 5.12f);
        Vector2 end = new Vector2(fromRight ? -halfEdge : halfEdge, 5.05f);
        bool dropRollingMines = roundSupplyPlaneDropsRollingMines;
        // Cargo ids start from the round's base, so drops from different rounds fall in different
        // ranges.
        SupplyPlane2D plane = SupplyPlane2D.Spawn(start, end, this, terrain, dropRollingMines, roundAircraftSeed, BuildRoundSupplyCargoIdBase());
        if (plane != null && battleRoot != null)
        {
            plane.transform.SetParent(battleRoot, true);
        }
    }

    /// <summary>
    /// Spawns the UFO along the same edge-to-edge path at a fixed height of 3.9. It passes in the
    /// event kind and satellite x chosen earlier, so online peers stage the same event.
    /// </summary>
    private void SpawnUfo()
    {
        if (phase != Phase.Battle)
        {
            return;
        }

        Camera camera = Camera.main;
        float cameraHalfWidth = 5f * (camera != null ? camera.aspect : 16f / 9f) + 1f;
        float cameraHalfHeight = 5f;
        float halfEdge = Mathf.Max(cameraHalfWidth, cameraHalfHeight);
        bool fromRight = roundAircraftFromRight;
        Vector2 start = new Vector2(fromRight ? halfEdge : -halfEdge, 3.9f);
        Vector2 end = new Vector2(fromRight ? -halfEdge : halfEdge, 3.9f);
        UfoEvent2D ufo = UfoEvent2D.Spawn(
            start,
            end,
            this,
            terrain,
            roundUfoEventKind,
            roundUfoSatelliteEntryX);
        if (ufo != null && battleRoot != null)
        {
            ufo.transform.SetParent(battleRoot, true);
        }
    }

    /// <summary>
    /// Same waiting and round check as the supply plane, without the shot-down test.
    /// </summary>
    private IEnumerator SpawnUfoAfterDelay(int round)
    {
        yield return WaitForRoundAircraftSpawnTime();
        ufoSpawnRoutine = null;

        if (phase != Phase.Battle || currentRound != round)
        {
            yield break;
        }

        SpawnUfo();
    }

    /// <summary>
    /// Offline, or with no network spawn time set, it waits 2 s of local time. Otherwise it polls
    /// every frame until server time reaches the scheduled time, so peers spawn together.
    /// </summary>
    private IEnumerator WaitForRoundAircraftSpawnTime()
    {
        if (!onlineMatchMode || roundAircraftSpawnNetworkTime < 0f)
        {
            yield return new WaitForSeconds(2f);
            yield break;
        }

        while (GetOnlineServerTime() < roundAircraftSpawnNetworkTime)
        {
            yield return null;
        }
    }

    /// <summary>
    /// A drop id of -1 turns off the once-per-drop check.
    /// </summary>
    public bool TryAwardSupplyMoney(TankHealth2D collectorHealth)
    {
        return TryAwardSupplyMoney(collectorHealth, -1);
    }

    /// <summary>
    /// Rejects dead or missing collectors, online clients, and participants that are unknown or
    /// disconnected.
    /// </summary>
    public bool TryAwardSupplyMoney(TankHealth2D collectorHealth, int dropId)
    {
        if (collectorHealth == null || collectorHealth.IsDead)
        {
            return false;
        }

        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return false;
        }

        ParticipantState participant = participants.FirstOrDefault(entry => entry.Health == collectorHealth);
        if (participant == null || participant.IsDisconnected)
        {
            return false;
        }

        return TryAwardSupplyMoney(participant, dropId);
    }

    /// <summary>
    /// Also requires the battle phase and a living participant.
    /// </summary>
    public bool TryAwardSupplyMoneyByParticipantId(string collectorId, int dropId)
    {
        if (phase != Phase.Battle || string.IsNullOrEmpty(collectorId))
        {
            return false;
        }

        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return false;
        }

        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == collectorId);
        if (participant == null || participant.IsDisconnected || participant.Health == null || participant.Health.IsDead)
        {
            return false;
        }

        return TryAwardSupplyMoney(participant, dropId);
    }

    private bool TryAwardSupplyMoney(ParticipantState participant, int dropId)
    {
        if (participant == null)
        {
            return false;
        }

        // Online, each drop id of 0 or more pays out once per round: Add returns false for an id
        // already claimed, and the set is cleared when a round starts. Offline there is no such
        // check.
        if (onlineMatchMode && dropId >= 0 && !claimedSupplyMoneyDropIds.Add(dropId))
        {
            return false;
        }

        participant.Money += 100;
        participant.RoundMoneyEarned += 100;
        participant.RoundSupplyMoneyPickups++;
        return true;
    }

    /// <summary>
    /// The flag is set first, so a pending spawn coroutine for the plane gives up; any plane
    /// already flying is exploded at the hit point.
    /// </summary>
    public void ApplyRemoteSupplyPlaneShotDown(Vector2 hitPosition)
    {
        roundSupplyPlaneShotDown = true;
        ExplodeActiveSupplyPlane(hitPosition);
    }

    /// <summary>
    /// Offers the hit to each UFO in the scene and stops at the first one that accepts it.
    /// </summary>
    public bool ApplyUfoHitClaim(string attackerId, Vector2 hitPosition)
    {
        if (phase != Phase.Battle || string.IsNullOrEmpty(attackerId))
        {
            return false;
        }

        UfoEvent2D[] ufos = FindObjectsByType<UfoEvent2D>(FindObjectsSortMode.None);
        for (int i = 0; i < ufos.Length; i++)
        {
            if (ufos[i] != null && ufos[i].ApplyNetworkHit(attackerId, hitPosition))
            {
                return true;
            }
        }

        return false;
    }

    public void ApplyRemoteUfoHit(string attackerId, Vector2 hitPosition)
    {
        ApplyUfoHitClaim(attackerId, hitPosition);
    }

    /// <summary>
    /// Destroys every money drop carrying the given id.
    /// </summary>
    public void RemoveSupplyMoneyDrop(int dropId)
    {
        SupplyMoneyDrop2D[] drops = FindObjectsByType<SupplyMoneyDrop2D>(FindObjectsSortMode.None);
        for (int i = 0; i < drops.Length; i++)
        {
            SupplyMoneyDrop2D drop = drops[i];
            if (drop != null && drop.DropId == dropId)
            {
                Destroy(drop.gameObject);
            }
        }
    }

    private void ExplodeActiveSupplyPlane(Vector2 hitPosition)
    {
        SupplyPlane2D[] planes = FindObjectsByType<SupplyPlane2D>(FindObjectsSortMode.None);
        for (int i = 0; i < planes.Length; i++)
        {
            if (planes[i] != null)
            {
                planes[i].ExplodeFromNetwork(hitPosition);
            }
        }
    }

    /// <summary>
    /// Round 3 gives 30000. Rounds below 1 are treated as round 1, giving 10000.
    /// </summary>
    private int BuildRoundSupplyCargoIdBase()
    {
        return Mathf.Max(1, currentRound) * 10000;
    }

    /// <summary>
    /// Targets the living, connected participant with the highest total score, with ties broken by
    /// round score. Remaining ties keep list order, because LINQ ordering is stable. The position
    /// falls back to the origin when there is no actor.
    /// </summary>
    public bool TryGetUfoLeaderAbductionTarget(out string participantId, out Vector2 position)
    {
        participantId = string.Empty;
        position = Vector2.zero;

        ParticipantState target = participants
            .Where(participant => !participant.IsDisconnected && participant.Health != null && !participant.Health.IsDead)
            .OrderByDescending(participant => participant.TotalScore)
            .ThenByDescending(participant => participant.RoundScore)
            .FirstOrDefault();

        if (target == null)
        {
            return false;
        }

        participantId = target.Id;
        position = target.Actor != null ? (Vector2)target.Actor.transform.position : Vector2.zero;
        return true;
    }

    /// <summary>
    /// Takes away the participant's round kills except self-destructs, strips items and money, and
    /// records the UFO mark. It then kills the tank with burn-on-death switched off only for that
    /// moment, and hides the actor.
    /// </summary>
    public bool CompleteUfoLeaderAbduction(string participantId)
    {
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.IsDisconnected)
        {
            return false;
        }

        ConfiscateNonSelfDestructRoundKills(participant);
        StripAllItemsAndMoney(participant);
        participant.RoundUfoMarks++;
        participant.UfoAbductedThisRound = true;
        participant.SurvivedRound = false;

        if (participant.Health != null)
        {
            participant.Health.SetBurnOnDeath(false);
            participant.Health.ForceHealth(0);
            participant.Health.SetBurnOnDeath(true);
        }

        if (participant.Actor != null)
        {
            participant.Actor.SetActive(false);
        }

        return true;
    }
}
