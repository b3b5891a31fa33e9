/*
 * Runs the battle side of a round in this partial MonoBehaviour, working on the shared
 * participants list together with the phase, currentRound and onlineMatchMode fields. It lets a
 * UFO find, capture, hold, move and release a participant, and applies UFO nuke and laser effects.
 * It also adjusts scores and items, assigns spawn slots and turns stored purchases into each
 * tank's loadout. Spawn slots must be set before DropParticipantsIntoBattle, because the drop
 * reads SpawnSlot for each actor's X position. In online round one that coroutine runs a blackout
 * handshake: clients report ready, the host gathers every ready id and broadcasts a release.
 * UpdateBattlePhase then counts living tanks to end the battle on the host, or to ask the host for
 * state on a client.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// Picks the living, connected participant nearest to the hitter's actor, or to
    /// fallbackPosition when the hitter or its actor is missing. The hitter is left out unless it
    /// is the only one alive. For example, with three living tanks the hitter is never chosen, but
    /// when only the hitter lives it can capture itself. Returns false only when no connected
    /// participant is alive.
    /// </summary>
    public bool TryGetUfoCaptureTarget(
        string hitterId,
        Vector2 fallbackPosition,
        out string participantId,
        out Vector2 position)
    {
        // The out values are set first so that a false return leaves an empty id and a zero
        // position.
        participantId = string.Empty;
        position = Vector2.zero;

        ParticipantState hitter = participants.FirstOrDefault(
            participant => participant.Id == hitterId);
        Vector2 origin = hitter?.Actor != null
            ? (Vector2)hitter.Actor.transform.position
            : fallbackPosition;

        ParticipantState target = participants
            .Where(participant => !participant.IsDisconnected &&
                                  participant.Health != null &&
                                  !participant.Health.IsDead)
            .Where(participant =>
                hitter == null ||
                participant != hitter ||
                participants.Count(entry =>
                    !entry.IsDisconnected &&
                    entry.Health != null &&
                    !entry.Health.IsDead) <= 1)
            .OrderBy(participant =>
                participant.Actor != null
                    ? Vector2.SqrMagnitude((Vector2)participant.Actor.transform.position - origin)
                    : float.MaxValue)
            .FirstOrDefault();

        if (target == null)
        {
            return false;
        }

        participantId = target.Id;
        // A target without an actor reports the search origin as its position.
        position = target.Actor != null
            ? (Vector2)target.Actor.transform.position
            : origin;
        return true;
    }

    /// <summary>
    /// Uses the same living and connected checks as the target search, so an id from
    /// TryGetUfoCaptureTarget passes unless the state changed in between. It then freezes the
    /// participant through SetUfoCaptured.
    /// </summary>
    public bool TryBeginUfoCapture(string participantId)
    {
        ParticipantState target = participants.FirstOrDefault(
            participant => participant.Id == participantId);
        if (target == null || target.IsDisconnected || target.Health == null || target.Health.IsDead)
        {
            return false;
        }

        SetUfoCaptured(target, true);
        return true;
    }

    /// <summary>
    /// Returns false for an unknown id or a participant without an actor, and leaves position at
    /// zero.
    /// </summary>
    public bool TryGetUfoParticipantPosition(string participantId, out Vector2 position)
    {
        position = Vector2.zero;
        ParticipantState target = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (target?.Actor == null)
        {
            return false;
        }

        position = target.Actor.transform.position;
        return true;
    }

    /// <summary>
    /// Matches the participant by its TankHealth2D reference rather than by id. A null health or a
    /// health with no owner gives false.
    /// </summary>
    public bool IsUfoAbductedThisRound(TankHealth2D health)
    {
        if (health == null)
        {
            return false;
        }

        ParticipantState target = participants.FirstOrDefault(
            entry => entry.Health == health);
        return target != null && target.UfoAbductedThisRound;
    }

    /// <summary>
    /// Does nothing unless the participant is currently UfoCaptured. The actor's z is kept, and
    /// velocities are cleared so the body carries no motion from before the capture.
    /// </summary>
    public void HoldUfoCapturedParticipant(string participantId, Vector2 position)
    {
        ParticipantState target = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (target?.Actor == null || !target.UfoCaptured)
        {
            return;
        }

        target.Actor.transform.position = new Vector3(position.x, position.y, target.Actor.transform.position.z);
        Rigidbody2D body = target.Actor.GetComponent<Rigidbody2D>();
        if (body != null)
        {
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
        }
    }

    /// <summary>
    /// Works like HoldUfoCapturedParticipant but does not require UfoCaptured, so it can also move
    /// a participant after release.
    /// </summary>
    public void MoveUfoAbductedParticipant(string participantId, Vector2 position)
    {
        ParticipantState target = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (target?.Actor == null)
        {
            return;
        }

        target.Actor.transform.position = new Vector3(position.x, position.y, target.Actor.transform.position.z);
        Rigidbody2D body = target.Actor.GetComponent<Rigidbody2D>();
        if (body != null)
        {
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
        }
    }

    /// <summary>
    /// A null or empty id, or an id with no participant, does nothing. Release restores input and
    /// simulation according to the current phase, through SetUfoCaptured.
    /// </summary>
    public void ReleaseUfoCapturedParticipant(string participantId, bool faceUp = false, bool grantHoverCoil = false)
    {
        if (string.IsNullOrEmpty(participantId))
        {
            return;
        }

        ParticipantState target = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (target != null)
        {
            SetUfoCaptured(target, false);
            if (faceUp && target.Actor != null)
            {
                // faceUp sets the tank upright by resetting its rotation to identity.
                target.Actor.transform.rotation = Quaternion.identity;
            }

            if (grantHoverCoil)
            {
                // Turns on the hover coil for this life and starts its slow fall on the mover, so
                // the released tank drifts down.
                target.HoverCoilActive = true;
                target.HasHoverCoil = true;
                target.Mover?.ActivateHoverCoilSlowFall();
            }
        }
    }

    /// <summary>
    /// Plays the blast and whiteout, flattens the terrain, then leaves every living connected
    /// participant at 1 health. Shield invulnerability is removed first so the forced value is not
    /// blocked.
    /// </summary>
    public void ApplyUfoNukeFlatten()
    {
        TankExplosionEffect2D.Spawn(new Vector2(0f, 2.8f), 2.2f);
        NukeWhiteoutEffect2D.Trigger();
        terrain?.FlattenToBottomNow();
        for (int index = 0; index < participants.Count; index++)
        {
            ParticipantState participant = participants[index];
            if (participant.IsDisconnected || participant.Health == null || participant.Health.IsDead)
            {
                continue;
            }

            participant.Health.SetShieldInvulnerable(false);
            participant.Health.ForceHealth(1);
        }
    }

    /// <summary>
    /// Damages each tank along the segment from origin to end once per call, then cuts a trench
    /// into the terrain.
    /// </summary>
    public void ApplyUfoSatelliteLaserPulse(Vector2 origin, Vector2 end, int damage)
    {
        float distance = Vector2.Distance(origin, end);
        // A segment of near-zero length has no usable direction to normalize or cast along, so the
        // pulse does nothing.
        if (distance <= 0.001f)
        {
            return;
        }

        Vector2 direction = (end - origin).normalized;
        // A 0.18-radius circle cast gives the beam some width, so it hits colliders that touch the
        // segment and not only the exact line.
        RaycastHit2D[] hits = Physics2D.CircleCastAll(origin, 0.18f, direction, distance);
        HashSet<TankHealth2D> hitTargets = new();
        for (int index = 0; index < hits.Length; index++)
        {
            TankHealth2D target = hits[index].collider != null ? hits[index].collider.GetComponentInParent<TankHealth2D>() : null;
            // The HashSet keeps a tank with several colliders, or several hits, from taking damage
            // more than once in the same pulse.
            if (target == null || target.IsDead || !hitTargets.Add(target))
            {
                continue;
            }

            target.TakeDamage(damage);
        }

        if (terrain != null)
        {
            const int terrainSamples = 12;
            for (int index = 0; index < terrainSamples; index++)
            {
                // t runs 0, 1/11, …, 1, so both endpoints are carved. The holes have radius 0.2,
                // so they join into one trench only while the spacing is at most 0.4, which is a
                // segment length of 4.4 or less. On an 11-unit beam they sit 1 unit apart.
                float t = index / (float)(terrainSamples - 1);
                terrain.CarveCircle(Vector2.Lerp(origin, end, t), 0.2f);
            }
        }
    }

    /// <summary>
    /// Captures or releases one participant. Each control is turned on only when the participant is
    /// not captured and the phase is Battle, so releasing outside battle leaves it inactive.
    /// Disconnected participants are ignored.
    /// </summary>
    private void SetUfoCaptured(ParticipantState participant, bool captured)
    {
        if (participant == null || participant.IsDisconnected)
        {
            return;
        }

        participant.UfoCaptured = captured;
        if (participant.InputAuthority != null)
        {
            // Local input goes only to the local participant and network input only to remote ones
            // in an online match, so a tank is never driven from both sources.
            participant.InputAuthority.SetLocalInput(!captured && phase == Phase.Battle && participant.IsLocal);
            participant.InputAuthority.SetAcceptsNetworkInput(!captured && onlineMatchMode && !participant.IsLocal);
        }

        if (participant.Mover != null)
        {
            participant.Mover.SetSimulationEnabled(!captured && phase == Phase.Battle);
        }

        if (participant.Cannon != null)
        {
            participant.Cannon.enabled = !captured && phase == Phase.Battle;
        }

        if (participant.Shield != null)
        {
            // Stationary dummies never get an active shield, even after release.
            participant.Shield.enabled = !captured && phase == Phase.Battle && !participant.IsStationaryDummy;
        }

        Rigidbody2D body = participant.Actor != null ? participant.Actor.GetComponent<Rigidbody2D>() : null;
        if (body != null)
        {
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
            // While captured the body is kinematic, so gravity and collisions do not move it and
            // only the Hold and Move methods place it. Release makes it dynamic again.
            body.bodyType = captured ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }
    }

    /// <summary>
    /// Takes back every non-self-destruct kill this participant scored that is still in killEvents.
    /// Each kill's points are subtracted from both round and total score. For example, kills worth
    /// 100 and 50 lower both scores by 150.
    /// </summary>
    private void ConfiscateNonSelfDestructRoundKills(ParticipantState participant)
    {
        bool removed = false;
        // The loop runs backwards so that RemoveAt does not shift entries that are still to be
        // visited.
        for (int index = killEvents.Count - 1; index >= 0; index--)
        {
            KillEvent entry = killEvents[index];
            if (!ReferenceEquals(entry.Killer, participant) || entry.SelfDestruct)
            {
                continue;
            }

            participant.RoundScore -= entry.AwardedPoints;
            participant.TotalScore -= entry.AwardedPoints;
            killEvents.RemoveAt(index);
            removed = true;
        }

        if (removed)
        {
            // Clears the all-player kill bonus flag once any kill is removed, since the kills it
            // was based on are gone.
            participant.RoundAllPlayerKillBonusApplied = false;
        }
    }

    /// <summary>
    /// Sets money, purchase counts, stored energies and ownership flags to zero or false. It then
    /// pushes zeros into the cannon, mover and shield, so the live tank matches the emptied record
    /// at once and not only from the next loadout.
    /// </summary>
    private void StripAllItemsAndMoney(ParticipantState participant)
    {
        if (participant == null)
        {
            return;
        }

        participant.Money = 0;
        participant.JumpJetPurchaseCount = 0;
        participant.HoverCoilPurchaseCount = 0;
        participant.TargetCompPurchaseCount = 0;
        participant.MissilePurchaseCount = 0;
        participant.NukePurchaseCount = 0;
        participant.NukeMissilePurchaseCount = 0;
        participant.HideNukePurchaseCount = 0;
        participant.DeathDronePurchaseCount = 0;
        participant.JammerDronePurchaseCount = 0;
        participant.MarvPurchaseCount = 0;
        participant.AirStrikePurchaseCount = 0;
        participant.DeathsHeadPurchaseCount = 0;
        participant.RollingMinesPurchaseCount = 0;
        participant.CorbomitePurchaseCount = 0;
        participant.ShieldPurchaseCount = 0;
        participant.JumpJetStoredEnergy = 0f;
        participant.MachineGunStoredEnergy = 0f;
        participant.LaserStoredEnergy = 0f;
        participant.ShieldStoredEnergy = 0f;
        participant.BailoutCorbomiteActive = false;
        participant.HasJumpJet = false;
        participant.HasHoverCoil = false;
        participant.HasTargetComp = false;
        participant.HasMachineGun = false;
        participant.HasLaser = false;
        participant.HasMissile = false;
        participant.HasNuke = false;
        participant.HasNukeMissile = false;
        participant.HasHideNuke = false;
        participant.HasDeathDrone = false;
        participant.HasJammerDrone = false;
        participant.HasMarv = false;
        participant.HasAirStrike = false;
        participant.HasDeathsHead = false;
        participant.HasRollingMines = false;
        participant.HasCorbomite = false;
        participant.HasShield = false;
        participant.HasWhiteHole = false;
        participant.HasBlackHole = false;
        participant.HasCardboardArmor = false;
        participant.HasTimeBombMySelf = false;
        // Queued gacha rewards are dropped too, so ApplyPendingGachaRewards cannot restore items
        // after the strip.
        participant.PendingGachaRewards.Clear();
        participant.TimeBombMySelf?.Clear();
        ApplyHiddenEquipmentState(participant);
        participant.Cannon?.SetMachineGunEnergy(0f);
        participant.Cannon?.SetLaserEnergy(0f);
        participant.Cannon?.SetMissileAmmo(0);
        participant.Cannon?.SetNukeAmmo(0);
        participant.Cannon?.SetNukeMissileAmmo(0);
        participant.Cannon?.SetHideNukeAmmo(0);
        participant.Cannon?.SetDeathDroneAmmo(0);
        participant.Cannon?.SetJammerDroneAmmo(0);
        participant.Cannon?.SetMarvAmmo(0);
        participant.Cannon?.SetAirStrikeAmmo(0);
        participant.Cannon?.SetDeathsHeadAmmo(0);
        participant.Cannon?.SetRollingMinesAmmo(0);
        participant.Cannon?.SetTargetCompUnlocked(false);
        participant.Mover?.SetJetEnergy(0f);
        participant.Mover?.SetHoverCoilUnlocked(false, false);
        participant.Shield?.SetShieldEnergy(0f);
    }

    private void MarkRoundLeaders()
    {
        // All participants that share the highest total are marked, so ties give several leaders.
        // participants must not be empty, because Max on an empty sequence throws.
        int maxScore = participants.Max(participant => participant.TotalScore);
        for (int index = 0; index < participants.Count; index++)
        {
            participants[index].WasLeaderAtRoundStart = participants[index].TotalScore == maxScore;
        }
    }

    /// <summary>
    /// In an online match, slots are spread evenly only when no participant has a confirmed slot
    /// yet. Otherwise the existing slots are kept and the occupancy table is rebuilt from them.
    /// Offline, the local player takes its normalized slot and the dummies fill the rest.
    /// </summary>
    private void AssignSpawnSlots(int localSpawnSlot, int enemySpawnSlot)
    {
        if (onlineMatchMode)
        {
            if (!participants.Any(participant => participant.SpawnConfirmed))
            {
                AssignOnlineMatchSpawnSlots();
                return;
            }

            MarkOnlineSpawnSlotsTaken();
            return;
        }

        for (int index = 0; index < spawnSlotsTaken.Length; index++)
        {
            spawnSlotsTaken[index] = false;
        }

        localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(localSpawnSlot);
        localPlayer.SpawnConfirmed = true;
        spawnSlotsTaken[localPlayer.SpawnSlot] = true;
        AssignLocalDummySpawnSlots(localPlayer.SpawnSlot);
    }

    /// <summary>
    /// Each non-null dummy draws a random slot without replacement from every slot except
    /// reservedSlot. When the pool runs out, further dummies share reservedSlot. For example, with
    /// 4 slots and reservedSlot 1 the pool is {0, 2, 3}, so a fourth dummy lands on slot 1.
    /// </summary>
    private void AssignLocalDummySpawnSlots(int reservedSlot)
    {
        // The capacity is Length - 1, so spawnSlotsTaken needs at least one entry, as a negative
        // capacity throws.
        List<int> availableSlots = new List<int>(spawnSlotsTaken.Length - 1);
        for (int index = 0; index < spawnSlotsTaken.Length; index++)
        {
            if (index != reservedSlot)
            {
                availableSlots.Add(index);
            }
        }

        for (int index = 0; index < localDummyEnemies.Count; index++)
        {
            ParticipantState dummy = localDummyEnemies[index];
            if (dummy == null)
            {
                continue;
            }

            int slot = reservedSlot;
            if (availableSlots.Count > 0)
            {
                int randomIndex = Random.Range(0, availableSlots.Count);
                slot = availableSlots[randomIndex];
                availableSlots.RemoveAt(randomIndex);
            }

            dummy.SpawnSlot = slot;
            dummy.SpawnConfirmed = true;
            spawnSlotsTaken[slot] = true;
        }
    }

    /// <summary>
    /// Spreads participants evenly over the slot range in list order using round(index·(L−1)/max(1,
    /// N−1)). With L = 7 slots and N = 3 participants they get 0, 3 and 6. A single participant
    /// gets slot 0, because the divisor is clamped to 1.
    /// </summary>
    private void AssignOnlineMatchSpawnSlots()
    {
        for (int index = 0; index < spawnSlotsTaken.Length; index++)
        {
            spawnSlotsTaken[index] = false;
        }

        if (participants.Count <= 0)
        {
            return;
        }

        for (int index = 0; index < participants.Count; index++)
        {
            int slot = Mathf.RoundToInt(index * (spawnSlotsTaken.Length - 1f) / Mathf.Max(1f, participants.Count - 1f));
            slot = Mathf.Clamp(slot, 0, spawnSlotsTaken.Length - 1);
            // On a collision the slot moves up to the next free one. Only when it runs past the
            // last slot does it fall back to FindFirstFreeSpawnSlot.
            while (slot < spawnSlotsTaken.Length && spawnSlotsTaken[slot])
            {
                slot++;
            }

            if (slot >= spawnSlotsTaken.Length)
            {
                slot = FindFirstFreeSpawnSlot();
            }

            participants[index].SpawnSlot = slot;
            spawnSlotsTaken[slot] = true;
        }
    }

    /// <summary>
    /// Rebuilds the occupancy table from slots already held. Out-of-range values are clamped and
    /// written back. Two participants on the same slot both stay there.
    /// </summary>
    private void MarkOnlineSpawnSlotsTaken()
    {
        for (int index = 0; index < spawnSlotsTaken.Length; index++)
        {
            spawnSlotsTaken[index] = false;
        }

        for (int index = 0; index < participants.Count; index++)
        {
            int slot = Mathf.Clamp(participants[index].SpawnSlot, 0, spawnSlotsTaken.Length - 1);
            participants[index].SpawnSlot = slot;
            spawnSlotsTaken[slot] = true;
        }
    }

    /// <summary>
    /// Turns each connected participant's stored purchases into its equipment for the new round,
    /// after resetting health and per-life state. Disconnected participants only get their
    /// disconnected state.
    /// </summary>
    private void ApplyLoadouts()
    {
        for (int index = 0; index < participants.Count; index++)
        {
            ParticipantState participant = participants[index];
            if (participant.IsDisconnected)
            {
                ApplyDisconnectedParticipantState(participant);
                continue;
            }

            participant.CorbomiteTriggeredThisLife = false;
            participant.DeadBodyFallVelocity = 0f;
            participant.Health?.ResetHealth();
            ApplyPendingGachaRewards(participant);
            ApplyHiddenEquipmentState(participant);

            if (participant.Mover != null)
            {
                // One hover coil charge is used per round when any remain. Stationary dummies
                // never use one.
                bool hasHoverCoilCharge = !participant.IsStationaryDummy && participant.HoverCoilPurchaseCount > 0;
                if (hasHoverCoilCharge)
                {
                    participant.HoverCoilPurchaseCount--;
                }

                // The jump jet is off in any round where a hover coil charge is in use, so the two
                // never deploy together. For example, with 2 coil charges and 30 jet energy, the
                // count drops to 1, the coil is active and the jet stays locked.
                bool hasJumpJet = !participant.IsStationaryDummy && !hasHoverCoilCharge && participant.JumpJetStoredEnergy > 0f;
                participant.HoverCoilActive = hasHoverCoilCharge;
                // HasHoverCoil stays true while charges remain, even in a round where none is
                // active.
                participant.HasHoverCoil = participant.HoverCoilPurchaseCount > 0 || participant.HoverCoilActive;
                participant.HasJumpJet = hasJumpJet;
                participant.Mover.SetJumpJetUnlocked(hasJumpJet, false);
                // Deployed energy is the stored energy capped at the component maximum. Stored 150
                // with a maximum of 100 deploys 100, and DeployedJumpJetEnergy records the capped
                // value.
                float jumpJetCharge = hasJumpJet
                    ? Mathf.Min(participant.JumpJetStoredEnergy, participant.Mover.MaxJetEnergy)
                    : 0f;
                participant.DeployedJumpJetEnergy = jumpJetCharge;
                participant.Mover.SetJetEnergy(jumpJetCharge);
                participant.Mover.SetHoverCoilUnlocked(hasHoverCoilCharge, true);
            }

            if (participant.Shield != null)
            {
                bool hasShield = !participant.IsStationaryDummy && participant.ShieldStoredEnergy > 0f;
                participant.HasShield = hasShield;
                // A dummy's shield component is disabled outright, not just left uncharged.
                participant.Shield.enabled = !participant.IsStationaryDummy;
                participant.Shield.SetShieldUnlocked(hasShield, false);
                float shieldCharge = hasShield
                    ? Mathf.Min(participant.ShieldStoredEnergy, participant.Shield.MaxShieldEnergy)
                    : 0f;
                participant.DeployedShieldEnergy = shieldCharge;
                participant.Shield.SetShieldEnergy(shieldCharge);
            }

            if (participant.Cannon != null)
            {
                participant.Cannon.enabled = true;
                participant.Cannon.ResetWeaponAndTrajectory(DefaultAimAngle);
                // Dummies have no local input, so their aim arrow is forced visible.
                participant.Cannon.SetShowAimArrowWithoutLocalInput(participant.IsStationaryDummy);

                // The targeting computer uses one purchase per round, in the same way as the hover
                // coil.
                bool hasTargetComp = !participant.IsStationaryDummy && participant.TargetCompPurchaseCount > 0;
                if (hasTargetComp)
                {
                    participant.TargetCompPurchaseCount--;
                }

                participant.TargetCompActive = hasTargetComp;
                participant.HasTargetComp = participant.TargetCompPurchaseCount > 0 || participant.TargetCompActive;
                participant.Cannon.SetTargetCompUnlocked(hasTargetComp);

                bool hasMachineGun = !participant.IsStationaryDummy && participant.MachineGunStoredEnergy > 0f;
                participant.HasMachineGun = hasMachineGun;
                float machineGunCharge = hasMachineGun
                    ? Mathf.Min(participant.MachineGunStoredEnergy, participant.Cannon.MaxMachineGunEnergy)
                    : 0f;
                participant.DeployedMachineGunEnergy = machineGunCharge;
                participant.Cannon.SetMachineGunEnergy(machineGunCharge);

                bool hasLaser = !participant.IsStationaryDummy && participant.LaserStoredEnergy > 0f;
                participant.HasLaser = hasLaser;
                float laserCharge = hasLaser
                    ? Mathf.Min(participant.LaserStoredEnergy, participant.Cannon.MaxLaserEnergy)
                    : 0f;
                participant.DeployedLaserEnergy = laserCharge;
                participant.Cannon.SetLaserEnergy(laserCharge);

                // Ammo counts are passed straight from the purchase counts, and none are used up
                // here.
                participant.Cannon.SetMissileAmmo(participant.MissilePurchaseCount);
                participant.Cannon.SetNukeAmmo(participant.NukePurchaseCount);
                participant.Cannon.SetNukeMissileAmmo(participant.NukeMissilePurchaseCount);
                participant.Cannon.SetHideNukeAmmo(participant.HideNukePurchaseCount);
                participant.Cannon.SetDeathDroneAmmo(participant.DeathDronePurchaseCount);
                participant.Cannon.SetJammerDroneAmmo(participant.JammerDronePurchaseCount);
                participant.Cannon.SetMarvAmmo(participant.MarvPurchaseCount);
                participant.Cannon.SetAirStrikeAmmo(participant.AirStrikePurchaseCount);
                participant.Cannon.SetDeathsHeadAmmo(participant.DeathsHeadPurchaseCount);
                participant.Cannon.SetRollingMinesAmmo(participant.RollingMinesPurchaseCount);
            }
        }
    }

    /// <summary>
    /// Places every connected actor upright at its spawn X and the drop height, with input and
    /// simulation off. It then waits for the right online release, adds fire cooldowns and turns
    /// control back on. It clears dropParticipantsRoutine when it finishes.
    /// </summary>
    private IEnumerator DropParticipantsIntoBattle()
    {
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);

        bool roundOneGameStart = onlineMatchMode && currentRound == 1;
        if (roundOneGameStart)
        {
            onlineGameStartReleaseReceived = false;
            onlineGameStartBlackoutReadyIds.Clear();
            // The ready notice is sent right after the blackout starts, so the host knows this
            // machine has covered the screen.
            StartGameStartBlackoutOverlay();
            NotifyOnlineGameStartBlackoutReady();
        }

        for (int index = 0; index < participants.Count; index++)
        {
            ParticipantState participant = participants[index];
            if (participant.IsDisconnected)
            {
                ApplyDisconnectedParticipantState(participant);
                continue;
            }

            // Connected participants are expected to have an Actor, because it is used here
            // without a null check.
            participant.Actor.SetActive(true);
            participant.DeadBodyFallVelocity = 0f;

            float startX = GetSpawnX(participant.SpawnSlot);
            float startY = ResolveBattleDropStartY();
            participant.Actor.transform.rotation = Quaternion.identity;
            participant.Actor.transform.position = new Vector3(startX, startY, participant.Actor.transform.position.z);

            if (participant.Actor.TryGetComponent<Collider2D>(out Collider2D collider))
            {
                collider.enabled = true;
            }

            if (participant.Cannon != null)
            {
                participant.Cannon.ResetWeaponAndTrajectory(DefaultAimAngle);
            }
        }

        if (roundOneGameStart)
        {
            if (onlineMatchMode)
            {
                if (IsOnlineHostAuthority())
                {
                    // The host waits until every connected participant has reported ready. It then
                    // broadcasts again, which re-sends phase and game start; the local release
                    // itself runs only once.
                    yield return WaitForAllOnlineGameStartBlackoutReady();
                    BroadcastOnlineGameStartRelease();
                }
                else
                {
                    yield return WaitForOnlineGameStartRelease();
                }
            }
            else
            {
                yield return new WaitForSeconds(GameStartBlackDuration);
                StartGameStartWhiteoutOverlay();
            }

            // Cooldowns are set before input is enabled, so no tank can fire in the first second
            // after release.
            ApplyInitialFireCooldowns();
            SetBattleInputEnabled(true);
            SetBattleSimulationEnabled(true);
            // The overlay flags and the release flag are cleared only after the white fade, so the
            // next game starts its handshake with no leftover release.
            yield return new WaitForSeconds(GameStartWhiteFadeDuration);
            gameStartOverlayActive = false;
            gameStartWhiteoutActive = false;
            onlineGameStartReleaseReceived = false;
        }
        else
        {
            if (onlineMatchMode)
            {
                // Later online rounds wait for the scheduled network release time instead of a
                // handshake.
                yield return WaitForOnlineBattleDropRelease();
            }

            ApplyInitialFireCooldowns();
            SetBattleInputEnabled(true);
            SetBattleSimulationEnabled(true);
        }
        dropParticipantsRoutine = null;
    }

    private float ResolveBattleDropStartY()
    {
        if (!onlineMatchMode)
        {
            return BattleDropStartY;
        }

        // Online rounds after the first drop from BattleRepeatRoundDropStartY. Offline matches
        // always use BattleDropStartY.
        return currentRound > 1
            ? BattleRepeatRoundDropStartY
            : BattleDropStartY;
    }

    private void NotifyOnlineGameStartBlackoutReady()
    {
        // The host records its own id directly. A client sends a command that carries
        // currentRound, so the host can reject ready notices from another round.
        if (!onlineMatchMode || localPlayer == null) return;

        if (IsOnlineHostAuthority())
        {
            MarkOnlineGameStartBlackoutReady(localPlayer.Id);
            return;
        }

        SendRemoteCommand(OnlineBattleCommandType.GameStartBlackoutReady, currentRound);
    }

    /// <summary>
    /// Checks every frame and ends once every connected participant is ready. It also ends early
    /// when the phase, the round or the release flag changes; for example, the release flag is set
    /// when MarkOnlineGameStartBlackoutReady has already broadcast.
    /// </summary>
    private IEnumerator WaitForAllOnlineGameStartBlackoutReady()
    {
        while (onlineMatchMode && phase == Phase.Battle && currentRound == 1 && !onlineGameStartReleaseReceived)
        {
            if (AreAllOnlineGameStartBlackoutReady())
            {
                yield break;
            }

            yield return null;
        }
    }

    private bool MarkOnlineGameStartBlackoutReady(string participantId)
    {
        if (string.IsNullOrEmpty(participantId)) return false;

        // HashSet.Add returns false for an id already recorded, so repeated ready notices from the
        // client resend timer add nothing. They still recheck and can broadcast again.
        bool added = onlineGameStartBlackoutReadyIds.Add(participantId);
        if (IsOnlineHostAuthority() && AreAllOnlineGameStartBlackoutReady())
        {
            BroadcastOnlineGameStartRelease();
        }
        return added;
    }

    private bool AreAllOnlineGameStartBlackoutReady()
    {
        for (int index = 0; index < participants.Count; index++)
        {
            ParticipantState participant = participants[index];
            // Null and disconnected participants are skipped, so a player who drops does not block
            // the start. With no connected participants this returns true.
            if (participant == null || participant.IsDisconnected) continue;
            if (!onlineGameStartBlackoutReadyIds.Contains(participant.Id))
            {
                return false;
            }
        }

        return true;
    }

    private void BroadcastOnlineGameStartRelease()
    {
        // The aircraft timer is fixed before the phase and game start broadcasts are sent.
        // BeginOnlineGameStartRelease runs only if the release has not already happened on this
        // machine.
        FinalizeRoundAircraftAfterAllReady();
        onlineBattleSession?.BroadcastPhaseNow();
        onlineBattleSession?.BroadcastOnlineGameStartNow();
        if (!onlineGameStartReleaseReceived)
        {
            BeginOnlineGameStartRelease();
        }
    }

    private void FinalizeRoundAircraftAfterAllReady()
    {
        if (!onlineMatchMode || !IsOnlineHostAuthority() || phase != Phase.Battle) return;

        // -1 marks that there is no aircraft spawn time this round.
        if (roundAircraftKind == RoundAircraftKind.None)
        {
            roundAircraftSpawnNetworkTime = -1f;
            return;
        }

        // The spawn time is set only while still unset, so repeated broadcasts keep the first
        // time, which is 2 seconds after the server time at that moment.
        if (roundAircraftSpawnNetworkTime < 0f)
        {
            roundAircraftSpawnNetworkTime = GetOnlineServerTime() + 2f;
        }
    }

    public void BeginOnlineGameStartRelease()
    {
        // The release applies only to online round one during Battle. It sets the flag that ends
        // both wait loops, then tries the aircraft spawn and starts the whiteout.
        if (!onlineMatchMode || phase != Phase.Battle || currentRound != 1) return;

        onlineGameStartReleaseReceived = true;
        TrySpawnRoundAircraft();
        StartGameStartWhiteoutOverlay();
    }

    public bool MarkOnlineGameStartBlackoutReady(string participantId, int round)
    {
        // Host-side entry for ready notices. A notice from any round other than round one is
        // refused.
        if (!onlineMatchMode || !IsOnlineHostAuthority() || phase != Phase.Battle || currentRound != 1 || round != currentRound)
        {
            return false;
        }

        return MarkOnlineGameStartBlackoutReady(participantId);
    }

    private IEnumerator WaitForOnlineGameStartRelease()
    {
        float readyResendTimer = 0f;
        while (onlineMatchMode && phase == Phase.Battle && currentRound == 1 && !onlineGameStartReleaseReceived)
        {
            // Unscaled time keeps the 0.5-second resend interval steady under any timescale. A
            // ready notice that was lost is therefore sent again until the release arrives.
            readyResendTimer += Time.unscaledDeltaTime;
            if (readyResendTimer >= 0.5f)
            {
                readyResendTimer = 0f;
                NotifyOnlineGameStartBlackoutReady();
            }

            yield return null;
        }
    }

    private IEnumerator WaitForOnlineBattleDropRelease()
    {
        // A release time of zero or less means none is scheduled, so the wait ends at once.
        while (onlineMatchMode && phase == Phase.Battle && battleDropReleaseNetworkTime > 0f)
        {
            if (GetOnlineServerTime() >= battleDropReleaseNetworkTime)
            {
                yield break;
            }

            yield return null;
        }
    }

    private void ApplyInitialFireCooldowns()
    {
        for (int index = 0; index < participants.Count; index++)
        {
            // Every participant with a cannon gets a 1-second cooldown, including disconnected
            // ones.
            participants[index].Cannon?.SetInitialFireCooldown(1f);
        }
    }

    private void UpdateBattlePhase()
    {
        // Clients never resolve the battle themselves. They only check whether they should ask the
        // host for state.
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            RequestHostStateIfRemoteBattleLooksStuck();
            return;
        }

        if (battleResolved)
        {
            return;
        }

        // While more than one tank lives, the countdown is reset. A tank that counts as alive
        // again therefore cancels a countdown already running.
        if (CountAliveParticipants() > 1)
        {
            battleEndCountdownStarted = false;
            battleEndTimer = 0f;
            return;
        }

        // The first frame with one or no living tank only starts the countdown. Time is added from
        // the next frame on.
        if (!battleEndCountdownStarted)
        {
            battleEndCountdownStarted = true;
            battleEndTimer = 0f;
            return;
        }

        battleEndTimer += Time.deltaTime;
        // The host resolves once 4 seconds have passed with one or no living tank, which is about
        // 240 frames at 60 fps.
        if (battleEndTimer < 4f)
        {
            return;
        }

        ResolveBattle();
    }

    /// <summary>
    /// Mirrors the host countdown on a client, using the same battleEndCountdownStarted and
    /// battleEndTimer fields, but with a 5-second threshold.
    /// </summary>
    private void RequestHostStateIfRemoteBattleLooksStuck()
    {
        if (!onlineMatchMode || IsOnlineHostAuthority() || phase != Phase.Battle)
        {
            return;
        }

        if (CountAliveParticipants() > 1)
        {
            battleEndCountdownStarted = false;
            battleEndTimer = 0f;
            return;
        }

        if (!battleEndCountdownStarted)
        {
            battleEndCountdownStarted = true;
            battleEndTimer = 0f;
            return;
        }

        battleEndTimer += Time.deltaTime;
        if (battleEndTimer < 5f)
        {
            return;
        }

        // Setting the timer back to 4 makes the next state request come one second later. The
        // client therefore asks first after 5 seconds and then about once a second while the
        // battle still looks over.
        battleEndTimer = 4f;
        SendRemoteCommand(OnlineBattleCommandType.RequestState, 0);
    }
}
