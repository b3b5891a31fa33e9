/*
 * Handles hidden equipment pickups and drops, dead bodies settling onto the terrain, Corbomite
 * barrages on death, and money and score awards for direct hits, supply plane kills and killing
 * every other player. It also has the online sync hooks that read and apply participant health,
 * transform, aim and input visuals. In online matches the host is the authority: a non-host client
 * forwards pickups as remote commands, several mutating methods return early unless
 * IsOnlineHostAuthority is true, and the host broadcasts results through onlineBattleSession.
 * Participants are found in the shared participants list by Id string or by TankHealth2D
 * reference. The Has* flags on ParticipantState are pushed onto the actor's components by
 * ApplyHiddenEquipmentState after each change. Dead bodies are moved by hand: StabilizeDeadBody
 * turns off the mover's simulation, and UpdateDeadBodyFalls then applies gravity until the body
 * rests on the terrain surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// Returns true when the pickup was applied, or was forwarded to the host by a client. A dead
    /// collector, or a health with no matching participant, is refused.
    /// </summary>
    public bool TryPickupHiddenEquipment(TankHealth2D collectorHealth, HiddenEquipmentKind kind)
    {
        if (collectorHealth == null || collectorHealth.IsDead)
        {
            return false;
        }

        ParticipantState collector = FindParticipant(collectorHealth);
        if (collector == null)
        {
            return false;
        }

        // On a non-host client only the local collector's pickup is forwarded. The first drop of
        // that kind is destroyed at once, and no Has* flag is changed here. TimeBombMySelf always
        // gives held as false, so it is always forwarded.
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            // A kind the collector already holds is refused here as the host refuses it.
            bool held = kind == HiddenEquipmentKind.WhiteHole ? collector.HasWhiteHole
                : kind == HiddenEquipmentKind.BlackHole ? collector.HasBlackHole
                : kind == HiddenEquipmentKind.CardboardArmor && collector.HasCardboardArmor;
            if (collector.IsLocal && !held)
            {
                SendRemoteCommand(OnlineBattleCommandType.PickupHiddenEquipment, (int)kind);
                RemoveHiddenEquipmentDrop(kind);
                return true;
            }

            return false;
        }

        // WhiteHole and BlackHole exclude each other, so taking one clears the other. Holding a
        // hole or armor already refuses a second one. A time bomb can be taken again, and that
        // restarts it.
        switch (kind)
        {
            case HiddenEquipmentKind.WhiteHole:
                if (collector.HasWhiteHole)
                {
                    return false;
                }

                collector.HasWhiteHole = true;
                collector.HasBlackHole = false;
                break;
            case HiddenEquipmentKind.BlackHole:
                if (collector.HasBlackHole)
                {
                    return false;
                }

                collector.HasBlackHole = true;
                collector.HasWhiteHole = false;
                break;
            case HiddenEquipmentKind.CardboardArmor:
                if (collector.HasCardboardArmor)
                {
                    return false;
                }

                collector.HasCardboardArmor = true;
                break;
            case HiddenEquipmentKind.TimeBombMySelf:
                collector.HasTimeBombMySelf = true;
                if (collector.TimeBombMySelf != null)
                {
                    // Damage is enabled only offline or on the host, so a client's bomb can run
                    // but deals no damage itself.
                    collector.TimeBombMySelf.SetDamageEnabled(!onlineMatchMode || IsOnlineHostAuthority());
                    collector.TimeBombMySelf.Restart();
                }

                break;
            default:
                return false;
        }

        // The flags are pushed onto the actor's components before the broadcast, so the host's own
        // actor already matches the state it sends.
        ApplyHiddenEquipmentState(collector);
        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            // The null-conditional calls skip both broadcasts quietly when there is no session.
            onlineBattleSession?.BroadcastHiddenEquipmentPickupNow((int)kind);
            onlineBattleSession?.BroadcastStateNow();
        }

        return true;
    }

    /// <summary>
    /// Destroys at most one drop of the given kind. FindObjectsSortMode.None leaves the order
    /// undefined, so with several drops of that kind, which one goes is not fixed.
    /// </summary>
    public void RemoveHiddenEquipmentDrop(HiddenEquipmentKind kind)
    {
        HiddenEquipmentDrop2D[] drops = UnityEngine.Object.FindObjectsByType<HiddenEquipmentDrop2D>(FindObjectsSortMode.None);
        for (int i = 0; i < drops.Length; i++)
        {
            HiddenEquipmentDrop2D drop = drops[i];
            if (drop == null || drop.Kind != kind)
            {
                continue;
            }

            UnityEngine.Object.Destroy(drop.gameObject);
            return;
        }
    }

    /// <summary>
    /// Drops are laid out 0.18 below the actor, 0.22 apart on x, starting 0.22 to the left. For
    /// example, with a white hole, armor and an active bomb, the offsets are -0.22, 0 and +0.22.
    /// Each flag is cleared as its drop spawns.
    /// </summary>
    private void DropHiddenEquipmentOnDeath(ParticipantState victim)
    {
        if (victim == null || victim.Actor == null)
        {
            return;
        }

        Vector2 dropPosition = (Vector2)victim.Actor.transform.position + Vector2.down * 0.18f;
        int spawnIndex = 0;
        if (victim.HasWhiteHole)
        {
            SpawnHiddenEquipmentDrop(HiddenEquipmentKind.WhiteHole, dropPosition + new Vector2((spawnIndex++ * 0.22f) - 0.22f, 0f));
            victim.HasWhiteHole = false;
        }
        if (victim.HasBlackHole)
        {
            SpawnHiddenEquipmentDrop(HiddenEquipmentKind.BlackHole, dropPosition + new Vector2((spawnIndex++ * 0.22f) - 0.22f, 0f));
            victim.HasBlackHole = false;
        }
        if (victim.HasCardboardArmor)
        {
            SpawnHiddenEquipmentDrop(HiddenEquipmentKind.CardboardArmor, dropPosition + new Vector2((spawnIndex++ * 0.22f) - 0.22f, 0f));
            victim.HasCardboardArmor = false;
        }
        if (victim.HasTimeBombMySelf)
        {
            // A bomb is dropped only if it is still active. An inactive one is just cleared, with
            // no drop.
            if (victim.TimeBombMySelf != null && victim.TimeBombMySelf.IsActive)
            {
                SpawnHiddenEquipmentDrop(HiddenEquipmentKind.TimeBombMySelf, dropPosition + new Vector2((spawnIndex++ * 0.22f) - 0.22f, 0f));
            }
            victim.HasTimeBombMySelf = false;
            victim.TimeBombMySelf?.Clear();
        }

        // Applied again so the cleared flags turn off the gravity field, the armor and the bomb on
        // the dead actor.
        ApplyHiddenEquipmentState(victim);
    }

    private void SpawnHiddenEquipmentDrop(HiddenEquipmentKind kind, Vector2 position)
    {
        HiddenEquipmentDrop2D drop = HiddenEquipmentDrop2D.Spawn(kind, position, this, terrain);
        if (drop != null && battleRoot != null)
        {
            // worldPositionStays is true, so reparenting under battleRoot keeps the drop at the
            // spot it spawned.
            drop.transform.SetParent(battleRoot, true);
        }
    }

    /// <summary>
    /// Mirrors the participant's flags onto any components the actor has; a missing component is
    /// skipped.
    /// </summary>
    private void ApplyHiddenEquipmentState(ParticipantState participant)
    {
        if (participant == null || participant.Actor == null)
        {
            return;
        }

        HiddenGravityField2D gravity = participant.Actor.GetComponent<HiddenGravityField2D>();
        if (gravity != null)
        {
            // BlackHole wins over WhiteHole. Otherwise the field is configured as a white hole
            // with HasWhiteHole as the second argument, so with neither flag it gets false.
            if (participant.HasBlackHole)
            {
                gravity.Configure(HiddenEquipmentKind.BlackHole, true);
            }
            else
            {
                gravity.Configure(HiddenEquipmentKind.WhiteHole, participant.HasWhiteHole);
            }
        }

        CardboardArmor2D armor = participant.Actor.GetComponent<CardboardArmor2D>();
        if (armor != null)
        {
            armor.SetActiveArmor(participant.HasCardboardArmor);
        }

        TimeBombMySelf2D selfBomb = participant.Actor.GetComponent<TimeBombMySelf2D>();
        if (selfBomb != null)
        {
            selfBomb.SetDamageEnabled(!onlineMatchMode || IsOnlineHostAuthority());
            // The bomb is cleared only when the flag is off. A held bomb is left as it runs, and
            // the pickup path is what restarts it.
            if (!participant.HasTimeBombMySelf)
            {
                selfBomb.Clear();
            }
        }
    }

    /// <summary>
    /// Only acts on a dead participant when terrain exists. With the mover's simulation off, the
    /// body is moved only by UpdateDeadBodyFalls. Mathf.Min drops any upward velocity but keeps a
    /// downward one already under way.
    /// </summary>
    private void StabilizeDeadBody(ParticipantState participant)
    {
        if (participant?.Actor == null || participant.Health == null || !participant.Health.IsDead || terrain == null)
        {
            return;
        }

        participant.Mover?.SetSimulationEnabled(false);
        participant.DeadBodyFallVelocity = Mathf.Min(0f, participant.DeadBodyFallVelocity);
        ClampDeadBodyToGround(participant);
    }

    /// <summary>
    /// Runs only in the battle phase and advances falls by Time.deltaTime. A living or actorless
    /// participant has its fall velocity reset to 0, so a later death starts from rest.
    /// </summary>
    private void UpdateDeadBodyFalls()
    {
        if (terrain == null || phase != Phase.Battle)
        {
            return;
        }

        float deltaTime = Time.deltaTime;
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            if (participant?.Actor == null || participant.Health == null || !participant.Health.IsDead)
            {
                if (participant != null)
                {
                    participant.DeadBodyFallVelocity = 0f;
                }
                continue;
            }

            float groundY = GetDeadBodyGroundY(participant);
            Vector3 position = participant.Actor.transform.position;
            // A body already at or below ground is snapped onto it and stopped.
            if (position.y <= groundY)
            {
                participant.Actor.transform.position = new Vector3(position.x, groundY, position.z);
                participant.DeadBodyFallVelocity = 0f;
                continue;
            }

            // Velocity grows more negative by gravity times delta and is capped at
            // -DeadBodyMaxFallSpeed. For example, with a gravity of 20 and a 0.02 s frame, it goes
            // 0, -0.4, -0.8 and so on until the cap.
            participant.DeadBodyFallVelocity = Mathf.Max(-DeadBodyMaxFallSpeed, participant.DeadBodyFallVelocity - DeadBodyFallGravity * deltaTime);
            position.y += participant.DeadBodyFallVelocity * deltaTime;
            // A step that would overshoot is clamped, so the body never ends a frame below ground.
            if (position.y <= groundY)
            {
                position.y = groundY;
                participant.DeadBodyFallVelocity = 0f;
            }

            participant.Actor.transform.position = position;
        }
    }

    /// <summary>
    /// Only lifts a body that is below ground. A body above ground is left for UpdateDeadBodyFalls
    /// to bring down.
    /// </summary>
    private void ClampDeadBodyToGround(ParticipantState participant)
    {
        if (participant?.Actor == null || terrain == null)
        {
            return;
        }

        float groundY = GetDeadBodyGroundY(participant);
        Vector3 position = participant.Actor.transform.position;
        if (position.y < groundY)
        {
            participant.Actor.transform.position = new Vector3(position.x, groundY, position.z);
            participant.DeadBodyFallVelocity = 0f;
        }
    }

    /// <summary>
    /// The ground height is the terrain surface at the actor's x plus the distance from the pivot
    /// down to the lowest visual bound, so the sprite's bottom rests on the surface, shifted by
    /// padding minus sink. With no surface at that x, the current y is returned and the body stays
    /// put.
    /// </summary>
    private float GetDeadBodyGroundY(ParticipantState participant)
    {
        Vector3 position = participant.Actor.transform.position;
        if (!terrain.TryGetSurfacePoint(position.x, out Vector2 surface))
        {
            return position.y;
        }

        Bounds bounds = ResolveParticipantVisualBounds(participant.Actor);
        // For example, pivot y 5, bounds min y 4.6 and surface y 2 give 2.4 plus padding minus
        // sink. Mathf.Max keeps the offset from going negative when the bounds sit above the
        // pivot.
        float visualBottomOffset = Mathf.Max(0f, position.y - bounds.min.y) + DeadBodyGroundPadding - DeadBodyGroundSink;
        return surface.y + visualBottomOffset;
    }

    /// <summary>
    /// Fires at most once per life, because of CorbomiteTriggeredThisLife. Owned purchases and the
    /// one bailout charge fire as separate barrages, the bailout one in orange. Only one purchase
    /// is used up per trigger, even though the barrage size is the whole owned count.
    /// </summary>
    private void TriggerCorbomite(ParticipantState participant)
    {
        int ownedCount = participant != null ? participant.CorbomitePurchaseCount : 0;
        int bailoutCount = participant != null && participant.BailoutCorbomiteActive ? 1 : 0;
        if (participant == null || participant.Cannon == null || ownedCount + bailoutCount <= 0 || participant.CorbomiteTriggeredThisLife)
        {
            return;
        }

        participant.CorbomiteTriggeredThisLife = true;
        if (ownedCount > 0)
        {
            // For example, 3 purchases plus a bailout fire a barrage of 3 and an orange barrage of
            // 1. That leaves 2 purchases, the bailout cleared and HasCorbomite true.
            participant.CorbomitePurchaseCount = Mathf.Max(0, participant.CorbomitePurchaseCount - 1);
        }
        participant.BailoutCorbomiteActive = false;
        participant.HasCorbomite = participant.CorbomitePurchaseCount > 0 || participant.BailoutCorbomiteActive;
        if (ownedCount > 0)
        {
            participant.Cannon.FireCorbomiteBarrage(ownedCount);
        }
        if (bailoutCount > 0)
        {
            participant.Cannon.FireCorbomiteBarrage(bailoutCount, new Color(1f, 0.5f, 0f, 1f));
        }
        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            // Clients get the counts taken before this method used them up, so they fire the same
            // barrages the host did.
            OnlineBattleSession.TryBroadcastCorbomiteTrigger(participant.Id, ownedCount, bailoutCount);
        }
    }

    /// <summary>
    /// The client-side replay of a host trigger. It only fires barrages and leaves purchase counts
    /// alone. The per-life flag stops a second volley if TriggerCorbomiteFromSyncedDeath has
    /// already fired for this death.
    /// </summary>
    public void ApplyCorbomiteTrigger(string ownerId, int ownedCount, int bailoutCount)
    {
        if (string.IsNullOrEmpty(ownerId))
        {
            return;
        }

        ParticipantState owner = participants.FirstOrDefault(entry => entry.Id == ownerId);
        if (owner == null || owner.Cannon == null || owner.CorbomiteTriggeredThisLife)
        {
            return;
        }

        owner.CorbomiteTriggeredThisLife = true;
        if (ownedCount > 0)
        {
            owner.Cannon.FireCorbomiteBarrage(ownedCount);
        }
        if (bailoutCount > 0)
        {
            owner.Cannon.FireCorbomiteBarrage(bailoutCount, new Color(1f, 0.5f, 0f, 1f));
        }
    }

    /// <summary>
    /// On an online client, fires when a synced health update turns alive into dead. It uses the
    /// counts taken before ForceHealth. This and ApplyCorbomiteTrigger share the per-life flag, so
    /// whichever runs first is the only one that fires.
    /// </summary>
    private void TriggerCorbomiteFromSyncedDeath(ParticipantState participant, bool wasDead, int previousCorbomiteCount, bool previousBailoutCorbomiteActive)
    {
        int previousBailoutCorbomite = previousBailoutCorbomiteActive ? 1 : 0;
        if (!onlineMatchMode ||
            IsOnlineHostAuthority() ||
            phase != Phase.Battle ||
            participant == null ||
            participant.Health == null ||
            participant.Cannon == null ||
            wasDead ||
            !participant.Health.IsDead ||
            previousCorbomiteCount + previousBailoutCorbomite <= 0 ||
            participant.CorbomiteTriggeredThisLife)
        {
            return;
        }

        participant.CorbomiteTriggeredThisLife = true;
        if (previousCorbomiteCount > 0)
        {
            participant.Cannon.FireCorbomiteBarrage(previousCorbomiteCount);
        }
        if (previousBailoutCorbomite > 0)
        {
            participant.Cannon.FireCorbomiteBarrage(previousBailoutCorbomite, new Color(1f, 0.5f, 0f, 1f));
        }
    }

    private ParticipantState FindParticipant(TankHealth2D health)
    {
        return participants.FirstOrDefault(participant => participant.Health == health);
    }

    public bool TryGetParticipantId(TankHealth2D health, out string participantId)
    {
        ParticipantState participant = FindParticipant(health);
        // The Id comes back as an empty string when no participant owns this health.
        participantId = participant != null ? participant.Id : "";
        return participant != null;
    }

    /// <summary>
    /// Same as the full overload, with no direct-hit award.
    /// </summary>
    public bool ApplyProjectileDamageClaim(string attackerId, string victimId, int damage)
    {
        return ApplyProjectileDamageClaim(attackerId, victimId, damage, false);
    }

    /// <summary>
    /// Host only, in battle, with positive damage. A victim who is already dead is refused.
    /// </summary>
    public bool ApplyProjectileDamageClaim(string attackerId, string victimId, int damage, bool normalProjectileDirectHit)
    {
        if (!onlineMatchMode || !IsOnlineHostAuthority() || phase != Phase.Battle || damage <= 0)
        {
            return false;
        }

        ParticipantState attacker = participants.FirstOrDefault(participant => participant.Id == attackerId);
        ParticipantState victim = participants.FirstOrDefault(participant => participant.Id == victimId);
        if (attacker == null ||
            victim == null ||
            victim.Health == null ||
            victim.Health.IsDead)
        {
            return false;
        }

        bool victimWasAlive = !victim.Health.IsDead;
        int previousHp = victim.Health.CurrentHp;
        victim.Health.TakeDamage(damage, attacker.Health);
        // The direct-hit award needs the hit to lower HP without killing, so a killing blow earns
        // no direct-hit money here.
        if (normalProjectileDirectHit &&
            victimWasAlive &&
            !victim.Health.IsDead &&
            victim.Health.CurrentHp < previousHp)
        {
            AwardNormalProjectileDirectHit(attacker, victim);
        }
        return true;
    }

    /// <summary>
    /// Resolves the attacker by Id and the victim by health, then applies the same checks as the
    /// private overload.
    /// </summary>
    public void AwardNormalProjectileDirectHit(string attackerId, TankHealth2D victimHealth)
    {
        if (string.IsNullOrEmpty(attackerId) || victimHealth == null)
        {
            return;
        }

        ParticipantState attacker = participants.FirstOrDefault(participant => participant.Id == attackerId);
        ParticipantState victim = FindParticipant(victimHealth);
        AwardNormalProjectileDirectHit(attacker, victim);
    }

    /// <summary>
    /// Gives nothing for hitting oneself, for a disconnected attacker or victim, or when the victim
    /// is dead.
    /// </summary>
    private void AwardNormalProjectileDirectHit(ParticipantState attacker, ParticipantState victim)
    {
        if (phase != Phase.Battle ||
            attacker == null ||
            victim == null ||
            ReferenceEquals(attacker, victim) ||
            attacker.IsDisconnected ||
            victim.IsDisconnected ||
            victim.Health == null ||
            victim.Health.IsDead)
        {
            return;
        }

        attacker.RoundNormalProjectileDirectHits++;
        attacker.Money += NormalProjectileDirectHitMoney;
        attacker.RoundMoneyEarned += NormalProjectileDirectHitMoney;
    }

    /// <summary>
    /// Gives a flat 50 money and one plane kill. Online, only the host may award, and only once per
    /// round. Offline the round flag is set but not checked, so repeated awards are accepted.
    /// </summary>
    public bool AwardSupplyPlaneShotDown(string attackerId)
    {
        if (phase != Phase.Battle || string.IsNullOrEmpty(attackerId))
        {
            return false;
        }
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return false;
        }
        if (onlineMatchMode && roundSupplyPlaneShotDown)
        {
            return false;
        }

        ParticipantState attacker = participants.FirstOrDefault(participant => participant.Id == attackerId);
        if (attacker == null || attacker.IsDisconnected)
        {
            return false;
        }

        roundSupplyPlaneShotDown = true;
        attacker.Money += 50;
        attacker.RoundMoneyEarned += 50;
        attacker.RoundSupplyPlaneKills++;
        return true;
    }

    public bool ApplySupplyPlaneShotDownClaim(string attackerId, Vector2 hitPosition)
    {
        // The plane only explodes after the award is accepted, so a refused second claim does not
        // blow it up again.
        if (!AwardSupplyPlaneShotDown(attackerId))
        {
            return false;
        }

        ExplodeActiveSupplyPlane(hitPosition);
        return true;
    }

    /// <summary>
    /// Pays a bonus once per round when the killer has killed every other connected participant and
    /// there are at least 5 connected participants. The bonus is half, rounded up, of the points
    /// and money from all the killer's non-self-destruct kills in killEvents, counting repeat kills
    /// and victims who have since disconnected.
    /// </summary>
    private void TryApplyAllPlayerKillBonus(ParticipantState killer)
    {
        if (killer == null || killer.RoundAllPlayerKillBonusApplied)
        {
            return;
        }
        List<ParticipantState> activeParticipants = participants
            .Where(participant => participant != null && !participant.IsDisconnected)
            .ToList();
        if (activeParticipants.Count < 5 || !activeParticipants.Contains(killer))
        {
            return;
        }

        HashSet<ParticipantState> killedParticipants = new HashSet<ParticipantState>();
        int killedPoints = 0;
        int killedMoney = 0;
        for (int i = 0; i < killEvents.Count; i++)
        {
            KillEvent entry = killEvents[i];
            if (!ReferenceEquals(entry.Killer, killer) || entry.Victim == null || entry.SelfDestruct)
            {
                continue;
            }

            killedParticipants.Add(entry.Victim);
            killedPoints += Mathf.Max(0, entry.AwardedPoints);
            killedMoney += Mathf.Max(0, entry.AwardedMoney);
        }

        for (int i = 0; i < activeParticipants.Count; i++)
        {
            ParticipantState participant = activeParticipants[i];
            // Any connected participant other than the killer who is missing from the victim set
            // means the bonus is not paid.
            if (!ReferenceEquals(participant, killer) && !killedParticipants.Contains(participant))
            {
                return;
            }
        }

        // For example, kills worth 3 points and 75 money give a bonus of 2 points and 38 money.
        int bonusPoints = Mathf.CeilToInt(killedPoints * 0.5f);
        int bonusMoney = Mathf.CeilToInt(killedMoney * 0.5f);
        killer.RoundScore += bonusPoints;
        killer.TotalScore += bonusPoints;
        killer.Money += bonusMoney;
        killer.RoundMoneyEarned += bonusMoney;
        killer.RoundAllPlayerKillBonusApplied = true;

        // The bonus is also added to the killer's latest non-self-destruct kill record, and that
        // record is marked as carrying it.
        KillEvent latestKill = killEvents.LastOrDefault(killEvent => ReferenceEquals(killEvent.Killer, killer) && !killEvent.SelfDestruct);
        if (latestKill != null)
        {
            latestKill.AwardedPoints += bonusPoints;
            latestKill.AwardedMoney += bonusMoney;
            latestKill.AllPlayerKillBonus = true;
        }
    }

    /// <summary>
    /// Host only. The local participant, or one already marked, is refused. The departed player is
    /// then counted as shop-ready, spawned and not surviving.
    /// </summary>
    public bool MarkParticipantDisconnected(string participantId)
    {
        if (!onlineMatchMode || !IsOnlineHostAuthority() || string.IsNullOrEmpty(participantId))
        {
            return false;
        }

        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.IsLocal || participant.IsDisconnected)
        {
            return false;
        }

        participant.IsDisconnected = true;
        participant.ShopReady = true;
        participant.SpawnConfirmed = true;
        participant.SurvivedRound = false;
        ApplyDisconnectedParticipantState(participant);
        return true;
    }

    /// <summary>
    /// Zeroes health, then stops input, movement, the cannon and the shield. Hole and armor flags
    /// are cleared and pushed to the components before the actor is deactivated. The time bomb flag
    /// is left as it is.
    /// </summary>
    private void ApplyDisconnectedParticipantState(ParticipantState participant)
    {
        if (participant == null)
        {
            return;
        }

        participant.Health?.ForceHealth(0);
        if (participant.InputAuthority != null)
        {
            participant.InputAuthority.SetLocalInput(false);
            participant.InputAuthority.SetAcceptsNetworkInput(false);
        }
        if (participant.Mover != null)
        {
            participant.Mover.SetSimulationEnabled(false);
        }
        if (participant.Cannon != null)
        {
            participant.Cannon.SetTargetCompUnlocked(false);
            participant.Cannon.enabled = false;
        }
        if (participant.Shield != null)
        {
            participant.Shield.enabled = false;
            participant.Shield.SetRemoteShieldVisual(false);
        }

        participant.HasWhiteHole = false;
        participant.HasBlackHole = false;
        participant.HasCardboardArmor = false;
        ApplyHiddenEquipmentState(participant);
        if (participant.Actor != null)
        {
            participant.Actor.SetActive(false);
        }
    }

    /// <summary>
    /// Reports HP even for a dead participant. It fails only when the participant or its health is
    /// missing.
    /// </summary>
    public bool TryGetParticipantHealthState(string participantId, out int hp)
    {
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.Health == null)
        {
            hp = 0;
            return false;
        }

        hp = participant.Health.CurrentHp;
        return true;
    }

    /// <summary>
    /// Online only. Death state and Corbomite counts are taken before ForceHealth, so an
    /// alive-to-dead change can be spotted and use the counts from before.
    /// </summary>
    public void ApplyParticipantHealthState(string participantId, int hp)
    {
        if (!onlineMatchMode || string.IsNullOrEmpty(participantId))
        {
            return;
        }
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant != null && participant.Health != null)
        {
            bool wasDead = participant.Health.IsDead;
            int previousCorbomiteCount = participant.CorbomitePurchaseCount;
            bool previousBailoutCorbomiteActive = participant.BailoutCorbomiteActive;
            participant.Health.ForceHealth(hp);
            if (!wasDead && participant.Health.IsDead)
            {
                StabilizeDeadBody(participant);
            }
            TriggerCorbomiteFromSyncedDeath(participant, wasDead, previousCorbomiteCount, previousBailoutCorbomiteActive);
        }
    }

    /// <summary>
    /// Dead participants and missing actors report nothing, with all outputs zeroed, so a dead
    /// body's position is not sent as a transform.
    /// </summary>
    public bool TryCaptureParticipantTransform(string participantId, out Vector2 position, out float rotationZ, out Vector2 motionVelocity, out bool hoverCoilActive)
    {
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.Actor == null)
        {
            position = Vector2.zero;
            rotationZ = 0f;
            motionVelocity = Vector2.zero;
            hoverCoilActive = false;
            return false;
        }
        if (participant.Health != null && participant.Health.IsDead)
        {
            position = Vector2.zero;
            rotationZ = 0f;
            motionVelocity = Vector2.zero;
            hoverCoilActive = false;
            return false;
        }

        // Assigning the Vector3 position to a Vector2 drops z.
        position = participant.Actor.transform.position;
        rotationZ = participant.Actor.transform.eulerAngles.z;
        motionVelocity = participant.Mover != null ? participant.Mover.MotionVelocity : Vector2.zero;
        hoverCoilActive = participant.Mover != null && participant.Mover.IsHoverCoilActive;
        return true;
    }

    public bool TryCaptureParticipantAim(string participantId, out float aimAngle, out float shotPower)
    {
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.Cannon == null)
        {
            aimAngle = 0f;
            shotPower = 0f;
            return false;
        }

        aimAngle = participant.Cannon.AimAngle;
        shotPower = participant.Cannon.ShotPower;
        return true;
    }

    /// <summary>
    /// Ignores the local participant and anyone with no actor. A dead one is settled onto the
    /// ground instead of following the received pose.
    /// </summary>
    public void ApplyOwnerTransformState(string participantId, Vector2 position, float rotationZ, Vector2 motionVelocity, bool hoverCoilActive)
    {
        if (!onlineMatchMode || string.IsNullOrEmpty(participantId))
        {
            return;
        }
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.Actor == null || participant.IsLocal)
        {
            return;
        }
        if (participant.Health != null && participant.Health.IsDead)
        {
            StabilizeDeadBody(participant);
            return;
        }
        if (participant.Mover != null)
        {
            // Without a mover, the actor eases 45% of the way to the target on each call. For
            // example, x goes 0, 4.5, 7.475 toward 10.
            participant.Mover.ReceiveRemoteHoverState(position, rotationZ, motionVelocity, hoverCoilActive);
        }
        else
        {
            participant.Actor.transform.position = Vector3.Lerp(participant.Actor.transform.position, new Vector3(position.x, position.y, participant.Actor.transform.position.z), 0.45f);
            participant.Actor.transform.rotation = Quaternion.Slerp(participant.Actor.transform.rotation, Quaternion.Euler(0f, 0f, rotationZ), 0.45f);
        }
        // Colliders are synced to the moved transform at once, so physics queries before the next
        // simulation step see the new pose.
        Physics2D.SyncTransforms();
    }

    /// <summary>
    /// Aim is applied only in battle, and only to non-local participants that have a cannon.
    /// </summary>
    public void ApplyRemoteAimState(string participantId, float aimAngle, float shotPower)
    {
        if (!onlineMatchMode || phase != Phase.Battle || string.IsNullOrEmpty(participantId))
        {
            return;
        }
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.IsLocal || participant.Cannon == null)
        {
            return;
        }
        participant.Cannon.SetAimAngle(aimAngle);
        participant.Cannon.SetShotPower(shotPower);
    }

    public void ApplyRemoteInputVisual(string participantId, BattleInputFrame frame)
    {
        if (!onlineMatchMode || phase != Phase.Battle || string.IsNullOrEmpty(participantId))
        {
            return;
        }
        ParticipantState participant = participants.FirstOrDefault(entry => entry.Id == participantId);
        if (participant == null || participant.IsLocal)
        {
            return;
        }
        if (participant.Mover != null)
        {
            // The jet visual shows only when the frame asks for it, no hover coil is active or
            // unlocked, and the mover can use its jump jet.
            bool hoverCoilActive = participant.HoverCoilActive || participant.Mover.IsHoverCoilUnlocked;
            participant.Mover.SetRemoteJetVisual(frame.jumpJet && !hoverCoilActive && participant.Mover.CanUseJumpJet);
        }
        participant.Cannon?.SetRemoteTargetCompVisual(frame.targetComp);
        if (participant.Shield != null)
        {
            participant.Shield.SetRemoteShieldVisual(frame.shield);
        }
    }
}
