/*
 * Resolves or synthesizes the spawn-phase sound effects, runs spawn-slot selection for local and
 * online matches, tears a battle down for the final result or the return to the title scene, and
 * keeps participant colors and name labels in step with the actors. During spawn selection,
 * EnterSpawnSelectPhase resets the selection state, HandleSpawnInput moves the cursor through
 * MoveLocalSpawnIndex, and a submit either starts the next round directly or goes through
 * ConfirmOnlineSpawn on the host. Slot ranges come from the length of spawnSlotsTaken, while
 * occupancy comes from the confirmed slots in participants. Every exit path disables input, then
 * simulation, then clears world objects and participant visuals before loading "Top".
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// Uses three tiers: the cached field, then the resource clip (cached when found), then a tone
    /// synthesized once. The synthesized fallback is not stored in shopConfirmSound, so a later
    /// call retries the resource load before falling back again.
    /// </summary>
    private AudioClip ResolveShopConfirmSound()
    {
        if (shopConfirmSound != null)
        {
            return shopConfirmSound;
        }

        shopConfirmSound = BattleSoundEffect2D.LoadResourceClip("SE/買い物_決定");
        if (shopConfirmSound != null)
        {
            return shopConfirmSound;
        }

        return GeneratedShopConfirmSound();
    }

    /// <summary>
    /// Has no fallback. If the resource is missing, the field stays null, every call repeats the
    /// load, and the caller receives whatever the load returned.
    /// </summary>
    private AudioClip ResolveWinnerSound()
    {
        if (winnerSound != null)
        {
            return winnerSound;
        }

        winnerSound = BattleSoundEffect2D.LoadResourceClip("SE/WINNER");
        return winnerSound;
    }

    /// <summary>
    /// The blackout and whiteout clips both fall back to the shared GAMESTART clip, so a missing
    /// variant still plays the generic start sound, which may itself be absent.
    /// </summary>
    private AudioClip ResolveGameStartBlackoutSound()
    {
        if (gameStartBlackoutSound != null)
        {
            return gameStartBlackoutSound;
        }

        gameStartBlackoutSound = BattleSoundEffect2D.LoadResourceClip("SE/GAMESTART1");
        if (gameStartBlackoutSound != null)
        {
            return gameStartBlackoutSound;
        }

        return ResolveGameStartSound();
    }

    private AudioClip ResolveGameStartWhiteoutSound()
    {
        if (gameStartWhiteoutSound != null)
        {
            return gameStartWhiteoutSound;
        }

        gameStartWhiteoutSound = BattleSoundEffect2D.LoadResourceClip("SE/GAMESTART2");
        if (gameStartWhiteoutSound != null)
        {
            return gameStartWhiteoutSound;
        }

        return ResolveGameStartSound();
    }

    private AudioClip ResolveGameStartSound()
    {
        if (gameStartSound != null)
        {
            return gameStartSound;
        }

        gameStartSound = BattleSoundEffect2D.LoadResourceClip("SE/GAMESTART");
        return gameStartSound;
    }

    /// <summary>
    /// Builds the clip once and keeps it in a static field, so every controller instance shares the
    /// same clip.
    /// </summary>
    private static AudioClip GeneratedGachaSound()
    {
        if (generatedGachaSound != null)
        {
            return generatedGachaSound;
        }

        const int sampleRate = 44100;
        const float duration = 0.55f;
        // This is 0.55 s of mono audio at 44.1 kHz, about 24,255 samples.
        int length = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[length];
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)sampleRate;
            // Exponential decay to roughly exp(-2.42) ≈ 0.09 of full level by the last sample.
            float envelope = Mathf.Exp(-4.4f * t);
            // A half-wave-rectified 36 Hz sine that pulses the gain between 0.35 and 1.0 and gives
            // the rattling ticks.
            float tick = Mathf.Max(0f, Mathf.Sin(t * 72f * Mathf.PI));
            // A 620 Hz square wave at 0.22. The shimmer below is a 935 Hz sine and the body a 130
            // Hz sine.
            float click = Mathf.Sign(Mathf.Sin(t * 1240f * Mathf.PI)) * 0.22f;
            float shimmer = Mathf.Sin(t * 1870f * Mathf.PI) * 0.13f;
            float body = Mathf.Sin(t * 260f * Mathf.PI) * 0.08f;
            // With these constants the mix peaks at 0.22 + 0.13 + 0.08 = 0.43 before the envelope,
            // which stays inside the ±0.8 clamp.
            samples[i] = Mathf.Clamp((click + shimmer + body) * envelope * (0.35f + tick * 0.65f), -0.8f, 0.8f);
        }

        generatedGachaSound = AudioClip.Create("Generated Gacha", length, 1, sampleRate, false);
        generatedGachaSound.SetData(samples, 0);
        return generatedGachaSound;
    }

    /// <summary>
    /// Synthesizes the clip once and caches it statically. At 0.05 s and 44.1 kHz that is 2205
    /// samples.
    /// </summary>
    private static AudioClip GeneratedShopCursorSound()
    {
        if (generatedShopCursorSound != null)
        {
            return generatedShopCursorSound;
        }

        const int sampleRate = 44100;
        const float duration = 0.05f;
        int length = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[length];
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)sampleRate;
            // Linear fade from 1 at the first sample toward 0 at the last, which avoids a click at
            // the cut-off.
            float envelope = 1f - i / (float)length;
            // A pure 780 Hz sine scaled to a 0.25 peak.
            float tone = Mathf.Sin(Mathf.PI * 2f * 780f * t);
            samples[i] = tone * envelope * 0.25f;
        }

        generatedShopCursorSound = AudioClip.Create("Generated Shop Cursor", length, 1, sampleRate, false);
        generatedShopCursorSound.SetData(samples, 0);
        return generatedShopCursorSound;
    }

    /// <summary>
    /// Synthesized once and cached statically, like the cursor tone, but longer at 0.08 s.
    /// </summary>
    private static AudioClip GeneratedShopConfirmSound()
    {
        if (generatedShopConfirmSound != null)
        {
            return generatedShopConfirmSound;
        }

        const int sampleRate = 44100;
        const float duration = 0.08f;
        int length = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[length];
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)sampleRate;
            float envelope = 1f - i / (float)length;
            // A 520 Hz fundamental plus its octave at half amplitude, so the peak is at most 1.5 ×
            // 0.22 = 0.33 after scaling.
            float tone = Mathf.Sin(Mathf.PI * 2f * 520f * t) + Mathf.Sin(Mathf.PI * 2f * 1040f * t) * 0.5f;
            samples[i] = tone * envelope * 0.22f;
        }

        generatedShopConfirmSound = AudioClip.Create("Generated Shop Confirm", length, 1, sampleRate, false);
        generatedShopConfirmSound.SetData(samples, 0);
        return generatedShopConfirmSound;
    }

    /// <summary>
    /// Commits the previewed slot, bumps the round counter before StartRound so the new round sees
    /// the incremented number, and places the dummy enemy in a slot other than the player's.
    /// </summary>
    private void ConfirmShopAndStartRound()
    {
        localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(spawnIndex);
        localPlayer.SpawnConfirmed = true;
        currentRound++;
        StartRound(localPlayer.SpawnSlot, ChooseDummyEnemySpawn(localPlayer.SpawnSlot));
    }

    /// <summary>
    /// Offline, the preview needs the dummy enemy to exist. Online, only the local player is
    /// required. The only effect is writing the clamped cursor slot to the local player.
    /// </summary>
    private void UpdateShopSpawnPreview()
    {
        if (localPlayer == null || (!onlineMatchMode && dummyEnemy == null))
        {
            return;
        }

        localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(spawnIndex);
    }

    /// <summary>
    /// Simulation is stopped before any state changes. The cursor is seeded from the player's
    /// previous slot, so the choice carries over between rounds. A pendingSpawnConfirmSlot of -1
    /// marks that no confirmation is outstanding.
    /// </summary>
    private void EnterSpawnSelectPhase()
    {
        phase = Phase.SpawnSelect;
        SetBattleSimulationEnabled(false);
        spawnIndex = NormalizeLocalSpawnSlot(localPlayer.SpawnSlot);
        spawnSelectionUnlocked = true;
        localSpawnConfirmed = false;
        pendingSpawnConfirmSlot = -1;
        UpdateShopSpawnPreview();
        // Every taken flag is cleared, so selection always starts with all slots open.
        for (int i = 0; i < spawnSlotsTaken.Length; i++)
        {
            spawnSlotsTaken[i] = false;
        }
    }

    private void HandleSpawnInput()
    {
        // Cancel backs out to the shop and drops any confirmation, so a later return to spawn
        // selection starts unconfirmed.
        if (UiInput.CancelDown())
        {
            phase = Phase.Shop;
            SetBattleSimulationEnabled(false);
            spawnSelectionUnlocked = false;
            localSpawnConfirmed = false;
            pendingSpawnConfirmSlot = -1;
            return;
        }

        int dir = ReadHorizontalStep();
        if (dir != 0)
        {
            // Any move invalidates an earlier local confirmation, so the player must submit again
            // for the new slot.
            spawnIndex = MoveLocalSpawnIndex(spawnIndex, dir);
            localSpawnConfirmed = false;
            UpdateShopSpawnPreview();
            PlayShopCursorSound();
        }

        if (!UiInput.SubmitDown())
        {
            return;
        }

        PlayShopConfirmSound();
        localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(spawnIndex);
        localSpawnConfirmed = true;

        // Online clients only send the request and wait for the host's broadcast state. The host
        // validates its own choice through the same path it uses for remote requests. Offline play
        // starts the round at once.
        if (onlineMatchMode)
        {
            if (!IsOnlineHostAuthority())
            {
                SendRemoteCommand(OnlineBattleCommandType.SpawnConfirm, localPlayer.SpawnSlot);
                return;
            }

            ConfirmOnlineSpawn(localPlayer, localPlayer.SpawnSlot);
            return;
        }

        currentRound++;
        StartRound(localPlayer.SpawnSlot, ChooseDummyEnemySpawn(localPlayer.SpawnSlot));
    }

    /// <summary>
    /// Host-side validation of one participant's request. It fails when the participant is null or
    /// has not finished the shop. A request for an occupied slot is still recorded, but left
    /// unconfirmed, and the state is broadcast so the requester sees the rejection. The return
    /// value reports only whether this request was accepted, not whether the round started.
    /// </summary>
    private bool ConfirmOnlineSpawn(ParticipantState participant, int requestedSlot)
    {
        if (participant == null || !participant.ShopReady)
        {
            return false;
        }

        int candidateSlot = NormalizeLocalSpawnSlot(requestedSlot);
        if (!IsSpawnSlotAvailableFor(participant, candidateSlot))
        {
            participant.SpawnSlot = candidateSlot;
            participant.SpawnConfirmed = false;
            onlineBattleSession?.BroadcastStateNow();
            return false;
        }

        participant.SpawnSlot = candidateSlot;
        participant.SpawnConfirmed = true;
        MarkOnlineSpawnSlotsTaken();

        // The round starts only once every participant, remote ones included, has confirmed. A
        // single confirmation starts it only when it is the last outstanding one.
        if (participants.All(entry => entry.SpawnConfirmed))
        {
            currentRound++;
            StartRound(localPlayer.SpawnSlot, 5);
        }

        // The state is broadcast on success too, so clients learn about the new confirmation even
        // when the round has not started yet.
        onlineBattleSession?.BroadcastStateNow();
        return true;
    }

    /// <summary>
    /// Returns the lowest index other than the clamped reserved slot. With four slots, reserved 0
    /// gives 1 and reserved 2 gives 0. With a single slot, the reserved slot itself comes back.
    /// </summary>
    private int ChooseDummyEnemySpawn(int reservedSlot)
    {
        int clampedReserved = Mathf.Clamp(reservedSlot, 0, spawnSlotsTaken.Length - 1);
        for (int i = 0; i < spawnSlotsTaken.Length; i++)
        {
            if (i != clampedReserved)
            {
                return i;
            }
        }

        return clampedReserved;
    }

    /// <summary>
    /// Clamps into [0, Length - 1]. With four slots, 7 becomes 3 and -2 becomes 0.
    /// </summary>
    private int NormalizeLocalSpawnSlot(int slot)
    {
        return Mathf.Clamp(slot, 0, spawnSlotsTaken.Length - 1);
    }

    /// <summary>
    /// Steps one slot at a time in the sign of direction, with 0 counted as positive. It skips
    /// slots that other participants have confirmed and never wraps. If it reaches an edge without
    /// finding a free slot, it returns the original clamped index. Example with four slots, current
    /// 1 and direction +1: if slot 2 is taken it tries 3; if 3 is also taken, the next clamp stays
    /// at 3, equal to the current index, so it returns 1.
    /// </summary>
    private int MoveLocalSpawnIndex(int currentIndex, int direction)
    {
        int clampedCurrent = Mathf.Clamp(currentIndex, 0, spawnSlotsTaken.Length - 1);
        int result = clampedCurrent;
        int step = direction >= 0 ? 1 : -1;
        while (true)
        {
            int next = Mathf.Clamp(clampedCurrent + step, 0, spawnSlotsTaken.Length - 1);
            if (next == clampedCurrent)
            {
                return result;
            }

            clampedCurrent = next;
            // Because clampedCurrent is already clamped, this range check passes for every index
            // reached here.
            if (!IsSpawnSlotSelectable(clampedCurrent))
            {
                continue;
            }

            if (IsSpawnSlotAvailableFor(localPlayer, clampedCurrent))
            {
                return clampedCurrent;
            }
        }
    }

    /// <summary>
    /// A null participant means no one is excluded, so every confirmed participant counts as
    /// occupying its slot.
    /// </summary>
    private int FindFirstFreeSpawnSlot()
    {
        return FindFirstFreeSpawnSlot(null);
    }

    /// <summary>
    /// Scans from slot 0 upward. When every slot is occupied it falls back to slot 0 instead of
    /// signalling failure.
    /// </summary>
    private int FindFirstFreeSpawnSlot(ParticipantState participant)
    {
        for (int i = 0; i < spawnSlotsTaken.Length; i++)
        {
            if (IsSpawnSlotAvailableFor(participant, i))
            {
                return i;
            }
        }

        return NormalizeLocalSpawnSlot(0);
    }

    /// <summary>
    /// Occupancy comes from the participants' confirmed slots, not from the spawnSlotsTaken flags.
    /// The participant being checked is excluded, so re-confirming its own slot passes. Unconfirmed
    /// participants never block. Both sides are clamped, so an out-of-range slot collides with the
    /// nearest edge slot.
    /// </summary>
    private bool IsSpawnSlotAvailableFor(ParticipantState participant, int slot)
    {
        int clampedSlot = NormalizeLocalSpawnSlot(slot);
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState other = participants[i];
            if (other == null || ReferenceEquals(other, participant) || !other.SpawnConfirmed)
            {
                continue;
            }

            if (NormalizeLocalSpawnSlot(other.SpawnSlot) == clampedSlot)
            {
                return false;
            }
        }

        return true;
    }

    private bool IsSpawnSlotSelectable(int slot)
    {
        return slot >= 0 && slot < spawnSlotsTaken.Length;
    }

    /// <summary>
    /// Tears down in a fixed order: stop the drop routine, disable input and then simulation,
    /// remove battle objects, reset visuals, then play the winner sound. Only the online host
    /// broadcasts, sending state before phase so clients have the final state when they switch
    /// phase.
    /// </summary>
    private void EnterFinalResultPhase()
    {
        phase = Phase.FinalResult;
        finalResultInputTimer = 0f;
        StopDropParticipantsRoutine();
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
        ResetParticipantEffects();
        PlayWinnerSoundOnce();
        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            onlineBattleSession?.BroadcastStateNow();
            onlineBattleSession?.BroadcastPhaseNow();
        }
    }

    private void HandleFinalResultInput()
    {
        // Scaled deltaTime means the 3-second guard does not advance while Time.timeScale is 0.
        finalResultInputTimer += Time.deltaTime;
        if (finalResultInputTimer < 3f)
        {
            return;
        }

        if (UiInput.SubmitDown() || UiInput.CancelDown())
        {
            ReturnFinalResultToTitle();
        }
    }

    /// <summary>
    /// Only the online path sets returningToTitle, inside the coroutine. The offline path loads the
    /// scene directly.
    /// </summary>
    private void ReturnFinalResultToTitle()
    {
        if (returningToTitle)
        {
            return;
        }

        if (onlineMatchMode)
        {
            StartCoroutine(ReturnOnlineMatchToTitle());
            return;
        }

        SceneManager.LoadScene("Top");
    }

    /// <summary>
    /// The flag is set first so repeated presses during the yields below are ignored. The host
    /// broadcasts the return and waits one frame before forgetting the match locally. Without the
    /// service instance, the runtime is reset and a listening NetworkManager is shut down instead.
    /// Both blocking calls are timed in real time, and anything over 0.5 s is logged.
    /// </summary>
    private IEnumerator ReturnOnlineMatchToTitle()
    {
        returningToTitle = true;
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);

        if (OnlineMultiplayerService.HasInstance)
        {
            if (IsOnlineHostAuthority())
            {
                onlineBattleSession?.BroadcastReturnToTitleNow();
                yield return null;
            }
            float beforeShutdown = Time.realtimeSinceStartup;
            OnlineMultiplayerService.Instance.ForgetCompletedMatchLocally();
            float shutdownGap = Time.realtimeSinceStartup - beforeShutdown;
            if (shutdownGap > 0.5f)
            {
                Debug.LogWarning($"[OnlineReturn] Local shutdown request took {shutdownGap:F2}s");
            }
        }
        else
        {
            OnlineMatchRuntime.Reset();
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
            {
                NetworkManager.Singleton.Shutdown(true);
            }
        }

        // A frame passes between the local shutdown and the scene load.
        yield return null;
        float beforeSceneLoad = Time.realtimeSinceStartup;
        SceneManager.LoadScene("Top");
        float loadGap = Time.realtimeSinceStartup - beforeSceneLoad;
        if (loadGap > 0.5f)
        {
            Debug.LogWarning($"[OnlineReturn] Top scene request took {loadGap:F2}s");
        }
    }

    /// <summary>
    /// Local input goes only to localPlayer, and network input only to non-local participants in
    /// online mode. A UFO-captured participant gets neither. Local dummy enemies always have local
    /// input turned off, whatever enabled is.
    /// </summary>
    private void SetBattleInputEnabled(bool enabled)
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant?.InputAuthority == null)
            {
                continue;
            }

            bool isLocalParticipant = ReferenceEquals(participant, localPlayer);
            participant.InputAuthority.SetLocalInput(enabled && isLocalParticipant && !participant.UfoCaptured);
            participant.InputAuthority.SetAcceptsNetworkInput(enabled && onlineMatchMode && !isLocalParticipant && !participant.UfoCaptured);
        }

        for (int i = 0; i < localDummyEnemies.Count; i++)
        {
            if (localDummyEnemies[i]?.InputAuthority != null)
            {
                localDummyEnemies[i].InputAuthority.SetLocalInput(false);
            }
        }
    }

    /// <summary>
    /// The terrain follows the flag. Disconnected participants bypass the flag entirely and get
    /// their disconnected state reapplied. Movers, cannons and shields stay off while captured by a
    /// UFO, and shields also stay off for stationary dummies.
    /// </summary>
    private void SetBattleSimulationEnabled(bool enabled)
    {
        if (terrain != null)
        {
            terrain.SetRuntimeSimulationEnabled(enabled);
        }

        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant == null)
            {
                continue;
            }

            if (participant.IsDisconnected)
            {
                ApplyDisconnectedParticipantState(participant);
                continue;
            }

            if (participant.Mover != null)
            {
                participant.Mover.SetSimulationEnabled(enabled && !participant.UfoCaptured);
            }

            if (participant.Cannon != null)
            {
                participant.Cannon.enabled = enabled && !participant.UfoCaptured;
            }

            if (participant.Shield != null)
            {
                participant.Shield.enabled = enabled && !participant.IsStationaryDummy && !participant.UfoCaptured;
            }
        }
    }

    /// <summary>
    /// The spawn coroutines are stopped first, so no new supply planes or UFOs appear while the
    /// scene is being cleared.
    /// </summary>
    private void ClearBattleArtifacts()
    {
        StopDropParticipantsRoutine();
        DeathsHeadImpactQueue2D.Clear();
        if (supplyPlaneSpawnRoutine != null)
        {
            StopCoroutine(supplyPlaneSpawnRoutine);
            supplyPlaneSpawnRoutine = null;
        }

        if (ufoSpawnRoutine != null)
        {
            StopCoroutine(ufoSpawnRoutine);
            ufoSpawnRoutine = null;
        }

        // FindObjectsByType without a FindObjectsInactive argument returns only active objects.
        // FindObjectsSortMode.None skips sorting because order does not matter here.
        TerrainProjectile2D[] projectiles = FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None);
        for (int i = 0; i < projectiles.Length; i++)
        {
            if (projectiles[i] != null)
            {
                projectiles[i].Despawn();
            }
        }

        SmokeEffect2D[] smokeEffects = FindObjectsByType<SmokeEffect2D>(FindObjectsSortMode.None);
        for (int i = 0; i < smokeEffects.Length; i++)
        {
            if (smokeEffects[i] != null)
            {
                smokeEffects[i].DespawnImmediate();
            }
        }

        TankExplosionEffect2D[] explosions = FindObjectsByType<TankExplosionEffect2D>(FindObjectsSortMode.None);
        for (int i = 0; i < explosions.Length; i++)
        {
            if (explosions[i] != null)
            {
                explosions[i].DespawnImmediate();
            }
        }

        DeathsHeadFragment2D[] deathsHeadFragments = FindObjectsByType<DeathsHeadFragment2D>(FindObjectsSortMode.None);
        for (int i = 0; i < deathsHeadFragments.Length; i++)
        {
            if (deathsHeadFragments[i] != null)
            {
                deathsHeadFragments[i].DespawnImmediate();
            }
        }

        DeathDrone2D[] drones = FindObjectsByType<DeathDrone2D>(FindObjectsSortMode.None);
        for (int i = 0; i < drones.Length; i++)
        {
            if (drones[i] != null)
            {
                drones[i].DespawnImmediate();
            }
        }

        JammerDrone2D[] jammerDrones = FindObjectsByType<JammerDrone2D>(FindObjectsSortMode.None);
        for (int i = 0; i < jammerDrones.Length; i++)
        {
            if (jammerDrones[i] != null)
            {
                jammerDrones[i].DespawnImmediate();
            }
        }

        // Static drone bookkeeping is reset only after every drone instance has been despawned.
        DeathDrone2D.ClearDroneState();
        JammerDrone2D.ClearJammerState();

        // Planes, UFOs, drops, beacons and bombers are destroyed outright, unlike the projectiles
        // and effects above, which go through their own despawn methods.
        SupplyPlane2D[] supplyPlanes = FindObjectsByType<SupplyPlane2D>(FindObjectsSortMode.None);
        for (int i = 0; i < supplyPlanes.Length; i++)
        {
            if (supplyPlanes[i] != null)
            {
                Destroy(supplyPlanes[i].gameObject);
            }
        }

        UfoEvent2D[] ufos = FindObjectsByType<UfoEvent2D>(FindObjectsSortMode.None);
        for (int i = 0; i < ufos.Length; i++)
        {
            if (ufos[i] != null)
            {
                Destroy(ufos[i].gameObject);
            }
        }

        SupplyMoneyDrop2D[] moneyDrops = FindObjectsByType<SupplyMoneyDrop2D>(FindObjectsSortMode.None);
        for (int i = 0; i < moneyDrops.Length; i++)
        {
            if (moneyDrops[i] != null)
            {
                Destroy(moneyDrops[i].gameObject);
            }
        }

        HiddenEquipmentDrop2D[] hiddenEquipmentDrops = FindObjectsByType<HiddenEquipmentDrop2D>(FindObjectsSortMode.None);
        for (int i = 0; i < hiddenEquipmentDrops.Length; i++)
        {
            if (hiddenEquipmentDrops[i] != null)
            {
                Destroy(hiddenEquipmentDrops[i].gameObject);
            }
        }

        AirStrikeBeacon2D[] beacons = FindObjectsByType<AirStrikeBeacon2D>(FindObjectsSortMode.None);
        for (int i = 0; i < beacons.Length; i++)
        {
            if (beacons[i] != null)
            {
                Destroy(beacons[i].gameObject);
            }
        }

        AirStrikeBomber2D[] bombers = FindObjectsByType<AirStrikeBomber2D>(FindObjectsSortMode.None);
        for (int i = 0; i < bombers.Length; i++)
        {
            if (bombers[i] != null)
            {
                Destroy(bombers[i].gameObject);
            }
        }

        // The pools are trimmed last, after the despawns above have handed objects back. The
        // projectile pools are trimmed with an argument of 64.
        SmokeEffect2D.TrimPool();
        TankExplosionEffect2D.TrimPool();
        PooledProjectile2D.TrimPools(64);
    }

    /// <summary>
    /// Child effects are found by object name, and a missing child is simply skipped. UfoCaptured
    /// is cleared so the next enable of input and simulation applies to every participant.
    /// </summary>
    private void ResetParticipantEffects()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant?.Actor == null)
            {
                continue;
            }

            participant.Mover?.StopMovementFeedback();

            Transform jump = participant.Actor.transform.Find("Jump Jet Effect");
            if (jump != null && jump.TryGetComponent<ParticleSystem>(out ParticleSystem jumpParticles))
            {
                jumpParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            Transform trail = participant.Actor.transform.Find("Jump Jet Smoke");
            if (trail != null && trail.TryGetComponent<SmokeTrailEmitter2D>(out SmokeTrailEmitter2D smoke))
            {
                smoke.SetEmissionState(false, false);
            }

            // Shield Wave と time bomb も前の試合の見た目を持ち越さないようにする。
            Transform shieldWave = participant.Actor.transform.Find("Shield Wave");
            if (shieldWave != null && shieldWave.TryGetComponent<LineRenderer>(out LineRenderer shieldLine))
            {
                shieldLine.enabled = false;
            }

            if (participant.TimeBombMySelf != null)
            {
                participant.TimeBombMySelf.Clear();
                participant.HasTimeBombMySelf = false;
            }

            participant.UfoCaptured = false;
        }
    }

    /// <summary>
    /// gameStartOverlayActive is cleared only when a drop routine was actually running.
    /// </summary>
    private void StopDropParticipantsRoutine()
    {
        if (dropParticipantsRoutine == null)
        {
            return;
        }

        StopCoroutine(dropParticipantsRoutine);
        dropParticipantsRoutine = null;
        gameStartOverlayActive = false;
    }

    /// <summary>
    /// Works only offline, in the Dralalin scene, and before any return has started. Unscaled time
    /// lets the hold work while the game is paused. Releasing Escape resets the timer, so the 2
    /// seconds must be continuous.
    /// </summary>
    private void HandleLocalReturnToTitleHold()
    {
        if (onlineMatchMode || returningToTitle || SceneManager.GetActiveScene().name != DralalinSceneName)
        {
            localEscapeHoldTimer = 0f;
            return;
        }

        if (!UnityEngine.Input.GetKey(KeyCode.Escape))
        {
            localEscapeHoldTimer = 0f;
            return;
        }

        localEscapeHoldTimer += Time.unscaledDeltaTime;
        if (localEscapeHoldTimer < 2f)
        {
            return;
        }

        ReturnLocalMatchToTitle();
    }

    /// <summary>
    /// Follows the same teardown order as the final-result phase, without the sound. The flag is
    /// set before anything else so a second trigger returns early.
    /// </summary>
    private void ReturnLocalMatchToTitle()
    {
        if (returningToTitle)
        {
            return;
        }

        returningToTitle = true;
        localEscapeHoldTimer = 0f;
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
        ResetParticipantEffects();
        SceneManager.LoadScene("Top");
    }

    /// <summary>
    /// The color is recomputed on every call. The gaming color depends on unscaled time, so it
    /// animates only when this runs repeatedly. Name labels are forced to black regardless of
    /// participant color.
    /// </summary>
    private void ApplyParticipantColors()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant.Actor == null)
            {
                continue;
            }

            SpriteRenderer renderer = participant.Actor.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.color = GetParticipantColor(participant);
            }

            PlayerTrapezoidVisual2D trapezoid = participant.Actor.GetComponent<PlayerTrapezoidVisual2D>();
            if (trapezoid != null)
            {
                trapezoid.SetColor(GetParticipantColor(participant));
            }

            if (participant.NameLabel != null)
            {
                participant.NameLabel.color = Color.black;
            }
        }
    }

    /// <summary>
    /// Reuses an existing child named "Participant Name Label" or creates one, then reapplies every
    /// text setting. An empty display name falls back to "PLAYER".
    /// </summary>
    private void EnsureParticipantNameLabel(ParticipantState participant)
    {
        if (participant?.Actor == null)
        {
            return;
        }

        Transform labelTransform = participant.Actor.transform.Find("Participant Name Label");
        if (labelTransform != null)
        {
            participant.NameLabel = labelTransform.GetComponent<TextMesh>();
        }

        if (participant.NameLabel == null)
        {
            var labelObject = new GameObject("Participant Name Label");
            labelObject.transform.SetParent(participant.Actor.transform, false);
            participant.NameLabel = labelObject.AddComponent<TextMesh>();
        }

        participant.NameLabel.text = string.IsNullOrEmpty(participant.DisplayName) ? "PLAYER" : participant.DisplayName;
        participant.NameLabel.anchor = TextAnchor.UpperCenter;
        participant.NameLabel.alignment = TextAlignment.Center;
        participant.NameLabel.characterSize = 0.06f;
        participant.NameLabel.fontSize = 48;
        participant.NameLabel.color = Color.black;

        MeshRenderer labelRenderer = participant.NameLabel.GetComponent<MeshRenderer>();
        if (labelRenderer != null)
        {
            labelRenderer.sortingOrder = 80;
        }
    }

    /// <summary>
    /// A label is shown only during Battle, and only while its actor is active and the participant
    /// is neither disconnected nor captured. Visible labels are centered 0.06 units below the
    /// bottom of the actor's visual bounds. Rotation and scale are reset on every call, so the
    /// label stays upright and unscaled whatever the actor does.
    /// </summary>
    private void UpdateParticipantNameLabels()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant?.Actor == null)
            {
                continue;
            }

            EnsureParticipantNameLabel(participant);
            if (participant.NameLabel == null)
            {
                continue;
            }

            bool visible = phase == Phase.Battle
                && participant.Actor.activeInHierarchy
                && !participant.IsDisconnected
                && !participant.UfoCaptured;
            participant.NameLabel.gameObject.SetActive(visible);
            if (!visible)
            {
                continue;
            }

            Bounds visualBounds = ResolveParticipantVisualBounds(participant.Actor);
            participant.NameLabel.transform.position = new Vector3(
                visualBounds.center.x,
                visualBounds.min.y - 0.06f,
                participant.Actor.transform.position.z);
            participant.NameLabel.transform.rotation = Quaternion.identity;
            participant.NameLabel.transform.localScale = Vector3.one;
            participant.NameLabel.text = string.IsNullOrEmpty(participant.DisplayName) ? "PLAYER" : participant.DisplayName;
        }
    }

    /// <summary>
    /// Without a SpriteRenderer, it falls back to a 0.7-unit box centered on the actor, or on the
    /// origin when the actor is null.
    /// </summary>
    private static Bounds ResolveParticipantVisualBounds(GameObject actor)
    {
        SpriteRenderer renderer = actor != null ? actor.GetComponent<SpriteRenderer>() : null;
        if (renderer != null)
        {
            return renderer.bounds;
        }

        return new Bounds(actor != null ? actor.transform.position : Vector3.zero, Vector3.one * 0.7f);
    }

    private static Color GetParticipantColor(ParticipantState participant)
    {
        if (participant == null)
        {
            return Color.white;
        }

        // Gaming color indices get a color cycled from unscaled time instead of the participant's
        // stored color.
        if (OnlineMatchRuntime.IsGamingColorIndex(participant.ColorIndex))
        {
            return OnlineMatchRuntime.GetGamingColor(Time.unscaledTime);
        }

        return participant.Color;
    }

    /// <summary>
    /// Spreads the slots evenly across the spawn range. With four slots, slot 0 maps to the minimum
    /// X, slot 1 to one third of the way, and slot 3 to the maximum. Clamp01 pins out-of-range
    /// slots to the ends. With one slot or none, the result is X = 0.
    /// </summary>
    private float GetSpawnX(int slotIndex)
    {
        if (spawnSlotsTaken.Length <= 1)
        {
            return 0f;
        }

        float t = Mathf.Clamp01((float)slotIndex / (spawnSlotsTaken.Length - 1));
        return Mathf.Lerp(SpawnRangeMinX, SpawnRangeMaxX, t);
    }
}
