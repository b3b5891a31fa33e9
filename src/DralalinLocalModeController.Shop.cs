/*
 * Runs the round-end, shop and spawn-selection flow of the battle controller. ResolveBattle
 * freezes the battle and folds each participant's leftover in-battle energy and ammo back into
 * saved purchase totals. It then adds a survival bonus and enters Result, after which
 * EnterShopPhase pays entry money, assigns the bailout Corbomite and resets readiness flags. Shop
 * input moves a 14-entry cursor and buys items through TryPurchase, while an online client
 * predicts the purchase locally and sends a command. Gacha buys queue random rewards into
 * PendingGachaRewards, which ApplyPendingGachaRewards later turns into saved items. In online mode
 * the host alone enforces the shop time limit and broadcasts state and phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

// Controls the standalone battle mode and its lightweight returnable online mode.
public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    // Counts only non-disconnected participants who are still alive.
    private int CountAliveParticipants()
    {
        // A participant whose Health is null counts as not alive, the same rule ResolveBattle uses
        // for SurvivedRound.
        return participants.Count(participant => !participant.IsDisconnected
            && participant.Health != null
            && !participant.Health.IsDead);
    }

    // Converts remaining battle-temporary state back into saved state and switches to result.
    private void ResolveBattle()
    {
        battleResolved = true;
        StopDropParticipantsRoutine();

        // Input and simulation are stopped before artifacts are cleared and effects reset, so the
        // cannon, mover and shield values read below no longer change while they are copied back.
        SetBattleInputEnabled(false);
        SetBattleSimulationEnabled(false);
        ClearBattleArtifacts();
        ResetParticipantEffects();

        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState state = participants[i];
            if (state.IsDisconnected)
            {
                // Disconnected participants are marked as not surviving so the leader bonus skips
                // them; their saved items are left untouched.
                state.SurvivedRound = false;
                continue;
            }

            if (state.Cannon != null)
            {
                // The targeting computer is unlocked only for the battle, so afterwards its
                // availability again depends only on whether at least one was purchased.
                state.Cannon.SetTargetCompUnlocked(false);
                state.TargetCompActive = false;
                state.HasTargetComp = state.TargetCompPurchaseCount > 0;

                // Preserve total weapon energy purchases.
                float nextMgStored = Mathf.Max(0f, state.MachineGunStoredEnergy - state.DeployedMachineGunEnergy);
                // Stored energy still counts what was deployed into the battle, so the deployed
                // part is removed (clamped at zero) and whatever the cannon has left is added
                // back. Example: stored 3, deployed 2, cannon still holding 0.5 gives max(0, 1) +
                // 0.5 = 1.5.
                state.MachineGunStoredEnergy = nextMgStored + state.Cannon.MachineGunEnergy;
                state.HasMachineGun = state.MachineGunStoredEnergy > 0f;
                float nextLaserStored = Mathf.Max(0f, state.LaserStoredEnergy - state.DeployedLaserEnergy);
                state.LaserStoredEnergy = nextLaserStored + state.Cannon.LaserEnergy;
                state.HasLaser = state.LaserStoredEnergy > 0f;

                // Unlike energy, ammo counts are replaced outright by the cannon's remaining ammo,
                // so every shot fired this round is consumed from the saved count.
                state.MissilePurchaseCount = state.Cannon.MissileAmmo;
                state.HasMissile = state.MissilePurchaseCount > 0;
                state.NukePurchaseCount = state.Cannon.NukeAmmo;
                state.HasNuke = state.NukePurchaseCount > 0;
                state.NukeMissilePurchaseCount = state.Cannon.NukeMissileAmmo;
                state.HasNukeMissile = state.NukeMissilePurchaseCount > 0;
                state.HideNukePurchaseCount = state.Cannon.HideNukeAmmo;
                state.HasHideNuke = state.HideNukePurchaseCount > 0;
                state.DeathDronePurchaseCount = state.Cannon.DeathDroneAmmo;
                state.HasDeathDrone = state.DeathDronePurchaseCount > 0;
                state.JammerDronePurchaseCount = state.Cannon.JammerDroneAmmo;
                state.HasJammerDrone = state.JammerDronePurchaseCount > 0;
                state.MarvPurchaseCount = state.Cannon.MarvAmmo;
                state.HasMarv = state.MarvPurchaseCount > 0;
                state.AirStrikePurchaseCount = state.Cannon.AirStrikeAmmo;
                state.HasAirStrike = state.AirStrikePurchaseCount > 0;
                state.DeathsHeadPurchaseCount = state.Cannon.DeathsHeadAmmo;
                state.HasDeathsHead = state.DeathsHeadPurchaseCount > 0;
                state.RollingMinesPurchaseCount = state.Cannon.RollingMinesAmmo;
                state.HasRollingMines = state.RollingMinesPurchaseCount > 0;
            }

            if (state.Mover != null)
            {
                // Jump jet energy follows the same rule: stored minus deployed, floored at zero,
                // plus what the mover still holds.
                float nextJumpStored = Mathf.Max(0f, state.JumpJetStoredEnergy - state.DeployedJumpJetEnergy);
                state.JumpJetStoredEnergy = nextJumpStored + state.Mover.JetEnergy;
                state.HasJumpJet = state.JumpJetStoredEnergy > 0f;
                // The hover coil is locked again on the mover; the flags below reset its active
                // state even when no Mover exists.
                state.Mover.SetHoverCoilUnlocked(false, false);
            }

            state.HoverCoilActive = false;
            // After the battle, ownership of the hover coil comes only from purchases, because the
            // active flag was just cleared.
            state.HasHoverCoil = state.HoverCoilPurchaseCount > 0;

            if (state.Shield != null)
            {
                // Shield energy uses the same stored-minus-deployed-plus-remaining rule as the
                // weapons and jump jet.
                float nextShieldStored = Mathf.Max(0f, state.ShieldStoredEnergy - state.DeployedShieldEnergy);
                state.ShieldStoredEnergy = nextShieldStored + state.Shield.ShieldEnergy;
                state.HasShield = state.ShieldStoredEnergy > 0f;
            }

            // Disconnected participants already left the loop above, so in practice this checks
            // only that Health exists and is not dead.
            state.SurvivedRound = !state.IsDisconnected && state.Health != null && !state.Health.IsDead;
        }

        // This must run after the loop because the bonus reads the SurvivedRound values set there.
        AwardRoundLeaderSurvivalBonus();

        phase = Phase.Result;
        phaseTimer = 0f;
        // Only the online host broadcasts the resolved state and the Result phase.
        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            onlineBattleSession?.BroadcastStateNow();
            onlineBattleSession?.BroadcastPhaseNow();
        }
    }

    /// <summary>
    /// Adds 25 to both RoundScore and TotalScore of every surviving connected participant whose
    /// RoundScore equals the highest among connected participants, so tied leaders all get it.
    /// Example: A with 40 survived, B with 40 died, C with 30 survived gives the bonus to A only; a
    /// dead top scorer does not pass it down to C.
    /// </summary>
    private void AwardRoundLeaderSurvivalBonus()
    {
        // If no connected participant survived, nobody gets a bonus.
        if (!participants.Any(participant => participant.SurvivedRound && !participant.IsDisconnected))
        {
            return;
        }

        // DefaultIfEmpty keeps Max from throwing on an empty sequence; the check above already
        // guarantees one connected participant.
        int maxRoundScore = participants
            .Where(participant => !participant.IsDisconnected)
            .Select(participant => participant.RoundScore)
            .DefaultIfEmpty(0)
            .Max();

        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState state = participants[i];
            if (!state.SurvivedRound || state.IsDisconnected || state.RoundScore != maxRoundScore)
            {
                continue;
            }

            state.RoundScore += 25;
            state.TotalScore += 25;
        }
    }

    // Transitions from result to shop, adds victory money, and resets shop and spawn readiness.
    private void EnterShopPhase()
    {
        phase = Phase.Shop;
        phaseTimer = 0f;
        SetBattleSimulationEnabled(false);

        // Money and the bailout Corbomite change only offline or on the host; online clients skip
        // both here.
        if (!onlineMatchMode || IsOnlineHostAuthority())
        {
            AwardShopEntryMoney();
            AssignBailoutCorbomiteForNextRound();
        }
        shopIndex = 0;
        // The spawn cursor starts from the local player's previous slot, run through
        // NormalizeLocalSpawnSlot.
        spawnIndex = NormalizeLocalSpawnSlot(localPlayer.SpawnSlot);
        spawnSelectionUnlocked = false;
        localSpawnConfirmed = false;
        localShopCompletePending = false;
        pendingSpawnConfirmSlot = -1;

        for (int i = 0; i < participants.Count; i++)
        {
            // Disconnected participants are marked ready and spawn-confirmed so they count as
            // finished for the shop and spawn steps.
            if (participants[i].IsDisconnected)
            {
                participants[i].ShopReady = true;
                participants[i].SpawnConfirmed = true;
                continue;
            }

            participants[i].ShopReady = false;
            participants[i].SpawnConfirmed = false;
        }

        UpdateShopSpawnPreview();

        if (onlineMatchMode && IsOnlineHostAuthority())
        {
            onlineBattleSession?.BroadcastStateNow();
            onlineBattleSession?.BroadcastPhaseNow();
        }
    }

    /// <summary>
    /// phaseTimer is reset to zero when the shop opens and accumulates frame time here. Once it
    /// reaches ShopTimeLimitSeconds, the shop and spawn choices are forced to finish; online
    /// clients never run this countdown.
    /// </summary>
    private void UpdateShopTimeLimit()
    {
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return;
        }

        phaseTimer += Time.deltaTime;
        if (phaseTimer < ShopTimeLimitSeconds)
        {
            return;
        }

        ForceCompleteShopAndSpawnSelection();
    }

    private void ForceCompleteShopAndSpawnSelection()
    {
        // Forcing is ignored outside the shop and spawn-select phases, so a late call after the
        // round has started does nothing.
        if (phase != Phase.Shop && phase != Phase.SpawnSelect)
        {
            return;
        }

        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            return;
        }

        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState state = participants[i];
            if (state == null)
            {
                continue;
            }

            // Every listed participant is marked shop-ready whether or not they finished shopping.
            state.ShopReady = true;
            if (state.IsDisconnected)
            {
                state.SpawnConfirmed = true;
                continue;
            }

            // A participant who never confirmed, or whose chosen slot is no longer available to
            // them, is moved to the first free slot.
            if (!state.SpawnConfirmed || !IsSpawnSlotAvailableFor(state, state.SpawnSlot))
            {
                state.SpawnSlot = FindFirstFreeSpawnSlot(state);
            }

            state.SpawnConfirmed = true;
        }

        // Taken slots are recorded for the online session only after all reassignments above are
        // done.
        MarkOnlineSpawnSlotsTaken();

        if (localPlayer != null)
        {
            spawnIndex = NormalizeLocalSpawnSlot(localPlayer.SpawnSlot);
            localSpawnConfirmed = true;
        }

        // The round counter advances before StartRound, so the new round starts with the
        // incremented number.
        currentRound++;
        int playerSpawn = localPlayer != null ? localPlayer.SpawnSlot : FindFirstFreeSpawnSlot();
        // Online matches pass a fixed 5 as the second spawn argument, while offline the dummy
        // enemy's spawn is chosen from the player's slot.
        StartRound(playerSpawn, onlineMatchMode ? 5 : ChooseDummyEnemySpawn(playerSpawn));
    }

    // Awards 25 money to each connected participant who was not abducted this round.
    private void AwardShopEntryMoney()
    {
        for (int i = 0; i < participants.Count; i++)
        {
            if (participants[i].IsDisconnected || participants[i].UfoAbductedThisRound)
            {
                continue;
            }

            participants[i].Money += 25;
        }
    }

    /// <summary>
    /// Sets BailoutCorbomiteActive for every connected participant whose TotalScore equals the
    /// lowest among connected participants, so ties share it. Example: totals 120, 80, 80 give it
    /// to both 80s, and if all totals are equal everyone gets it. It is not assigned after the
    /// final round or before round 1.
    /// </summary>
    private void AssignBailoutCorbomiteForNextRound()
    {
        if (currentRound >= totalRounds)
        {
            return;
        }

        if (currentRound < 1)
        {
            return;
        }

        int lowestScore = participants
            .Where(participant => !participant.IsDisconnected)
            .Select(participant => participant.TotalScore)
            .DefaultIfEmpty(0)
            .Min();

        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState state = participants[i];
            if (state.IsDisconnected)
            {
                // A disconnected participant loses the bailout grant but keeps Corbomite it
                // bought.
                state.BailoutCorbomiteActive = false;
                state.HasCorbomite = state.CorbomitePurchaseCount > 0;
                continue;
            }

            state.BailoutCorbomiteActive = state.TotalScore == lowestScore;
            // HasCorbomite is true if the participant bought at least one Corbomite or holds the
            // bailout grant.
            state.HasCorbomite = state.CorbomitePurchaseCount > 0 || state.BailoutCorbomiteActive;
        }
    }

    private void HandleShopInput()
    {
        // After an online player marks the shop done, input only moves and confirms the spawn
        // slot.
        if (onlineMatchMode && localPlayer.ShopReady)
        {
            HandleShopReadySpawnInput();
            return;
        }

        int verticalStep = ReadVerticalStep();
        if (verticalStep != 0)
        {
            // The cursor wraps over entries 0 to 13; adding 14 keeps the left operand non-negative
            // for a step of -1. Example: at 0 moving up gives (0 - 1 + 14) % 14 = 13.
            shopIndex = (shopIndex + verticalStep + 14) % 14;
            PlayShopCursorSound();
        }

        int spawnStep = ReadHorizontalStep();
        // Changing the slot before confirming clears any earlier local confirmation.
        if (spawnSelectionUnlocked && spawnStep != 0)
        {
            spawnIndex = MoveLocalSpawnIndex(spawnIndex, spawnStep);
            localSpawnConfirmed = false;
            UpdateShopSpawnPreview();
            PlayShopCursorSound();
        }

        if (!UiInput.SubmitDown())
        {
            return;
        }

        // Entry 13 is the finish entry and costs nothing. An unaffordable item ignores the press
        // with no confirm sound.
        if (shopIndex != 13 && !CanAffordShopSelection(localPlayer, shopIndex))
        {
            return;
        }

        PlayShopConfirmSound();

        switch (shopIndex)
        {
            case 0:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseMachineGun, ShopItem.MachineGun);
                break;
            case 1:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseMissile, ShopItem.Missile);
                break;
            case 2:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseJumpJet, ShopItem.JumpJet);
                break;
            case 3:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseShield, ShopItem.Shield);
                break;
            case 4:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseRollingMines, ShopItem.RollingMines);
                break;
            case 5:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseNuke, ShopItem.Nuke);
                break;
            case 6:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseMarv, ShopItem.Marv);
                break;
            case 7:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseAirStrike, ShopItem.AirStrike);
                break;
            case 8:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseDeathsHead, ShopItem.DeathsHead);
                break;
            case 9:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseCorbomite, ShopItem.Corbomite);
                break;
            case 10:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseTargetComp, ShopItem.TargetComp);
                break;
            case 11:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseHoverCoil, ShopItem.HoverCoil);
                break;
            case 12:
                RequestOrApplyPurchase(OnlineBattleCommandType.PurchaseGacha, ShopItem.Gacha);
                break;
            case 13:
                // On an online client, finishing marks the local player ready, flags the
                // completion as pending and sends ShopComplete. The host marks itself ready and
                // broadcasts its state. Offline, finishing goes straight to the spawn-select
                // phase.
                if (onlineMatchMode)
                {
                    if (!IsOnlineHostAuthority())
                    {
                        localPlayer.ShopReady = true;
                        localShopCompletePending = true;
                        UnlockLocalSpawnSelection();
                        SendRemoteCommand(OnlineBattleCommandType.ShopComplete, 0);
                        break;
                    }

                    localPlayer.ShopReady = true;
                    UnlockLocalSpawnSelection();
                    onlineBattleSession?.BroadcastStateNow();
                    break;
                }
                EnterSpawnSelectPhase();
                break;
        }
    }

    /// <summary>
    /// An online client applies the purchase locally as a prediction and then sends the command;
    /// the host and offline play apply it directly.
    /// </summary>
    private void RequestOrApplyPurchase(OnlineBattleCommandType commandType, ShopItem item)
    {
        if (onlineMatchMode && !IsOnlineHostAuthority())
        {
            // For gacha the client only deducts the cost and plays the sound, because the reward
            // is queued only by TryPurchase, which the client does not call for gacha.
            if (item == ShopItem.Gacha)
            {
                // An unaffordable gacha sends no command at all.
                if (localPlayer != null && localPlayer.Money >= GachaCost)
                {
                    TryPurchasePredictedGacha(localPlayer);
                    SendRemoteCommand(commandType, 0);
                }

                return;
            }

            TryPurchase(localPlayer, item);
            SendRemoteCommand(commandType, 0);
            return;
        }

        TryPurchase(localPlayer, item);
    }

    /// <summary>
    /// These thresholds mirror the costs checked and deducted in TryPurchase, so a price change
    /// must be made in both places. Index 13 and any unknown index count as affordable.
    /// </summary>
    private bool CanAffordShopSelection(ParticipantState participant, int selectedIndex)
    {
        if (participant == null)
        {
            return false;
        }

        switch (selectedIndex)
        {
            case 0: return participant.Money >= 25;
            case 1: return participant.Money >= 50;
            case 2: return participant.Money >= 50;
            case 3: return participant.Money >= 100;
            case 4: return participant.Money >= 100;
            case 5: return participant.Money >= 50;
            case 6: return participant.Money >= 50;
            case 7: return participant.Money >= AirStrikeCost;
            case 8: return participant.Money >= DeathsHeadCost;
            case 9: return participant.Money >= 25;
            case 10: return participant.Money >= TargetCompCost;
            case 11: return participant.Money >= HoverCoilCost;
            case 12: return participant.Money >= GachaCost;
            default: return true;
        }
    }

    private void HandleShopReadySpawnInput()
    {
        int horizontal = ReadHorizontalStep();
        // Once a spawn is confirmed, left and right no longer move the cursor.
        if (horizontal != 0 && !localSpawnConfirmed)
        {
            spawnIndex = MoveLocalSpawnIndex(spawnIndex, horizontal);
            UpdateShopSpawnPreview();
            PlayShopCursorSound();
        }

        if (!UiInput.SubmitDown() || localSpawnConfirmed)
        {
            return;
        }

        PlayShopConfirmSound();
        localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(spawnIndex);
        // If the slot is not available to this player, the press leaves them unconfirmed and
        // clears any pending slot.
        if (!IsSpawnSlotAvailableFor(localPlayer, localPlayer.SpawnSlot))
        {
            localSpawnConfirmed = false;
            pendingSpawnConfirmSlot = -1;
            return;
        }

        // A client marks itself confirmed right away, remembers the requested slot as pending and
        // sends it to the host with SpawnConfirm.
        if (!IsOnlineHostAuthority())
        {
            localSpawnConfirmed = true;
            pendingSpawnConfirmSlot = localPlayer.SpawnSlot;
            SendRemoteCommand(OnlineBattleCommandType.SpawnConfirm, localPlayer.SpawnSlot);
            return;
        }

        // The host confirms directly, and the local flag copies the participant's confirmed state
        // rather than the return value.
        bool confirmed = ConfirmOnlineSpawn(localPlayer, localPlayer.SpawnSlot);
        localSpawnConfirmed = localPlayer.SpawnConfirmed;
        if (!confirmed)
        {
            pendingSpawnConfirmSlot = -1;
        }
    }

    private void UnlockLocalSpawnSelection()
    {
        spawnSelectionUnlocked = true;
        localSpawnConfirmed = false;
        pendingSpawnConfirmSlot = -1;
        // The shop cursor is parked on the finish entry while the spawn slot is being chosen.
        shopIndex = 13;
        ResetSpawnSelectionToLeftmostAvailable();
        UpdateShopSpawnPreview();
    }

    private void ResetSpawnSelectionToLeftmostAvailable()
    {
        // The local slot is reset to the first free slot for the local player, and the
        // participant's SpawnSlot is synced to it.
        spawnIndex = FindFirstFreeSpawnSlot(localPlayer);
        if (localPlayer != null)
        {
            localPlayer.SpawnSlot = NormalizeLocalSpawnSlot(spawnIndex);
        }
    }

    // Adjusts victory money and saved state according to shop selection.
    private void TryPurchase(ParticipantState participant, ShopItem item)
    {
        // Each case checks the cost again before deducting, so calls that skip
        // CanAffordShopSelection still cannot take Money below the price. Energy items add one
        // full maximum per purchase; Missile and RollingMines add 5 each. Example: 60 money buying
        // a missile leaves 10 money and 5 more missiles.
        switch (item)
        {
            case ShopItem.JumpJet:
                if (participant.Money >= 50)
                {
                    participant.Money -= 50;
                    participant.JumpJetPurchaseCount++;
                    // With no Mover the purchase adds zero energy, so HasJumpJet may stay false
                    // even though money was spent.
                    participant.JumpJetStoredEnergy += participant.Mover != null ? participant.Mover.MaxJetEnergy : 0f;
                    participant.HasJumpJet = participant.JumpJetStoredEnergy > 0f;
                }
                break;

            case ShopItem.HoverCoil:
                if (participant.Money >= HoverCoilCost)
                {
                    participant.Money -= HoverCoilCost;
                    participant.HoverCoilPurchaseCount++;
                    // Ownership also counts a coil that is currently active.
                    participant.HasHoverCoil = participant.HoverCoilPurchaseCount > 0 || participant.HoverCoilActive;
                }
                break;

            case ShopItem.TargetComp:
                if (participant.Money >= TargetCompCost)
                {
                    participant.Money -= TargetCompCost;
                    participant.TargetCompPurchaseCount++;
                    participant.HasTargetComp = participant.TargetCompPurchaseCount > 0 || participant.TargetCompActive;
                }
                break;

            case ShopItem.MachineGun:
                if (participant.Money >= 25)
                {
                    participant.Money -= 25;
                    // Without a Cannon, one unit of machine gun energy is added instead of the
                    // cannon's maximum.
                    participant.MachineGunStoredEnergy += participant.Cannon != null ? participant.Cannon.MaxMachineGunEnergy : 1f;
                    participant.HasMachineGun = participant.MachineGunStoredEnergy > 0f;
                }
                break;

            case ShopItem.Missile:
                if (participant.Money >= 50)
                {
                    participant.Money -= 50;
                    participant.MissilePurchaseCount += 5;
                    participant.HasMissile = participant.MissilePurchaseCount > 0;
                }
                break;

            case ShopItem.Nuke:
                if (participant.Money >= 50)
                {
                    participant.Money -= 50;
                    participant.NukePurchaseCount++;
                    participant.HasNuke = participant.NukePurchaseCount > 0;
                }
                break;

            case ShopItem.Marv:
                if (participant.Money >= 50)
                {
                    participant.Money -= 50;
                    participant.MarvPurchaseCount++;
                    participant.HasMarv = participant.MarvPurchaseCount > 0;
                }
                break;

            case ShopItem.AirStrike:
                if (participant.Money >= AirStrikeCost)
                {
                    participant.Money -= AirStrikeCost;
                    participant.AirStrikePurchaseCount++;
                    participant.HasAirStrike = participant.AirStrikePurchaseCount > 0;
                }
                break;

            case ShopItem.DeathsHead:
                if (participant.Money >= DeathsHeadCost)
                {
                    participant.Money -= DeathsHeadCost;
                    participant.DeathsHeadPurchaseCount++;
                    participant.HasDeathsHead = participant.DeathsHeadPurchaseCount > 0;
                }
                break;

            case ShopItem.RollingMines:
                if (participant.Money >= 100)
                {
                    participant.Money -= 100;
                    participant.RollingMinesPurchaseCount += 5;
                    participant.HasRollingMines = participant.RollingMinesPurchaseCount > 0;
                }
                break;

            case ShopItem.Corbomite:
                if (participant.Money >= 25)
                {
                    participant.Money -= 25;
                    participant.CorbomitePurchaseCount++;
                    participant.HasCorbomite = participant.CorbomitePurchaseCount > 0 || participant.BailoutCorbomiteActive;
                }
                break;

            case ShopItem.Shield:
                if (participant.Money >= 100)
                {
                    participant.Money -= 100;
                    participant.ShieldPurchaseCount++;
                    participant.ShieldStoredEnergy += participant.Shield != null ? participant.Shield.MaxShieldEnergy : 0f;
                    participant.HasShield = participant.ShieldStoredEnergy > 0f;
                }
                break;

            case ShopItem.Gacha:
                // Gacha deducts the cost and queues one random reward for later. The host also
                // broadcasts the sound with the participant's Id.
                if (participant.Money >= GachaCost)
                {
                    participant.Money -= GachaCost;
                    QueueGachaReward(participant);
                    PlayGachaSound();
                    if (onlineMatchMode && IsOnlineHostAuthority())
                    {
                        onlineBattleSession?.BroadcastGachaSoundNow(participant.Id);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Client-side gacha prediction deducts the cost and plays the sound but grants nothing
    /// locally.
    /// </summary>
    private void TryPurchasePredictedGacha(ParticipantState participant)
    {
        if (participant == null || participant.Money < GachaCost)
        {
            return;
        }

        participant.Money -= GachaCost;
        PlayGachaSound();
    }

    private void QueueGachaReward(ParticipantState participant)
    {
        if (participant == null || GachaRewardPool.Length == 0)
        {
            return;
        }

        // Removals work on a copy, so the shared GachaRewardPool stays unchanged.
        List<GachaReward> availableRewards = new List<GachaReward>(GachaRewardPool);

        // Limit TimeBombMySelf to at most one obtained item.
        if (participant.HasTimeBombMySelf
            || (participant.TimeBombMySelf != null && participant.TimeBombMySelf.IsActive)
            || participant.PendingGachaRewards.Contains(GachaReward.TimeBombMySelf))
        {
            availableRewards.Remove(GachaReward.TimeBombMySelf);
        }

        // If the only remaining reward was excluded, nothing is queued; the caller has already
        // deducted the cost.
        if (availableRewards.Count == 0)
        {
            return;
        }

        // The integer Random.Range upper bound is exclusive, so each remaining reward is picked
        // with equal chance.
        participant.PendingGachaRewards.Add(availableRewards[UnityEngine.Random.Range(0, availableRewards.Count)]);
    }

    private void ApplyPendingGachaRewards(ParticipantState participant)
    {
        if (participant == null || participant.PendingGachaRewards.Count == 0)
        {
            return;
        }

        // Rewards are applied in the order they were queued, then the list is cleared so none is
        // applied twice.
        for (int i = 0; i < participant.PendingGachaRewards.Count; i++)
        {
            ApplyGachaReward(participant, participant.PendingGachaRewards[i]);
        }

        participant.PendingGachaRewards.Clear();
    }

    /// <summary>
    /// Gives each reward the same amounts a shop purchase gives. When the Mover or Shield is
    /// missing it falls back to GetMaxJumpJetEnergy and GetMaxShieldEnergy, and it also covers
    /// gacha-only rewards.
    /// </summary>
    private void ApplyGachaReward(ParticipantState participant, GachaReward reward)
    {
        switch (reward)
        {
            case GachaReward.JumpJet:
                participant.JumpJetPurchaseCount++;
                participant.JumpJetStoredEnergy += participant.Mover != null ? participant.Mover.MaxJetEnergy : GetMaxJumpJetEnergy();
                participant.HasJumpJet = participant.JumpJetStoredEnergy > 0f;
                break;
            case GachaReward.HoverCoil:
                participant.HoverCoilPurchaseCount++;
                participant.HasHoverCoil = participant.HoverCoilPurchaseCount > 0 || participant.HoverCoilActive;
                break;
            case GachaReward.TargetComp:
                participant.TargetCompPurchaseCount++;
                participant.HasTargetComp = participant.TargetCompPurchaseCount > 0 || participant.TargetCompActive;
                break;
            case GachaReward.MachineGun:
                participant.MachineGunStoredEnergy += participant.Cannon != null ? participant.Cannon.MaxMachineGunEnergy : 1f;
                participant.HasMachineGun = participant.MachineGunStoredEnergy > 0f;
                break;
            case GachaReward.Missile:
                participant.MissilePurchaseCount += 5;
                participant.HasMissile = participant.MissilePurchaseCount > 0;
                break;
            case GachaReward.Nuke:
                participant.NukePurchaseCount++;
                participant.HasNuke = participant.NukePurchaseCount > 0;
                break;
            case GachaReward.Marv:
                participant.MarvPurchaseCount++;
                participant.HasMarv = participant.MarvPurchaseCount > 0;
                break;
            case GachaReward.AirStrike:
                participant.AirStrikePurchaseCount++;
                participant.HasAirStrike = participant.AirStrikePurchaseCount > 0;
                break;
            case GachaReward.DeathsHead:
                participant.DeathsHeadPurchaseCount++;
                participant.HasDeathsHead = participant.DeathsHeadPurchaseCount > 0;
                break;
            case GachaReward.RollingMines:
                participant.RollingMinesPurchaseCount += 5;
                participant.HasRollingMines = participant.RollingMinesPurchaseCount > 0;
                break;
            case GachaReward.Corbomite:
                participant.CorbomitePurchaseCount++;
                participant.HasCorbomite = participant.CorbomitePurchaseCount > 0 || participant.BailoutCorbomiteActive;
                break;
            case GachaReward.Shield:
                participant.ShieldPurchaseCount++;
                participant.ShieldStoredEnergy += participant.Shield != null ? participant.Shield.MaxShieldEnergy : GetMaxShieldEnergy();
                participant.HasShield = participant.ShieldStoredEnergy > 0f;
                break;
            case GachaReward.NukeMissile:
                participant.NukeMissilePurchaseCount += 3;
                participant.HasNukeMissile = participant.NukeMissilePurchaseCount > 0;
                break;
            case GachaReward.HideNuke:
                participant.HideNukePurchaseCount += 2;
                participant.HasHideNuke = participant.HideNukePurchaseCount > 0;
                break;
            case GachaReward.DeathDrone:
                participant.DeathDronePurchaseCount += 2;
                participant.HasDeathDrone = participant.DeathDronePurchaseCount > 0;
                break;
            case GachaReward.JammerDrone:
                participant.JammerDronePurchaseCount += 2;
                participant.HasJammerDrone = participant.JammerDronePurchaseCount > 0;
                break;
            case GachaReward.Laser:
                // Laser is gacha-only here and adds a flat 8 energy rather than a component
                // maximum.
                participant.LaserStoredEnergy += 8f;
                participant.HasLaser = participant.LaserStoredEnergy > 0f;
                break;
            case GachaReward.WhiteHole:
                // White Hole and Black Hole exclude each other, so the later reward replaces the
                // earlier one.
                participant.HasWhiteHole = true;
                participant.HasBlackHole = false;
                break;
            case GachaReward.BlackHole:
                participant.HasBlackHole = true;
                participant.HasWhiteHole = false;
                break;
            case GachaReward.CardboardArmor:
                participant.HasCardboardArmor = true;
                break;
            case GachaReward.TimeBombMySelf:
                participant.HasTimeBombMySelf = true;
                if (participant.TimeBombMySelf != null)
                {
                    // The time bomb deals damage only offline or on the host, and is restarted at
                    // once whenever its component exists.
                    participant.TimeBombMySelf.SetDamageEnabled(!onlineMatchMode || IsOnlineHostAuthority());
                    participant.TimeBombMySelf.Restart();
                }
                break;
        }
    }

    private void PlayGachaSound()
    {
        // Pitch varies randomly between 0.96 and 1.04 so repeated gacha sounds differ slightly.
        BattleSoundEffect2D.PlayOneShot(ResolveGachaSound(), Vector2.zero, gachaSoundVolume, Random.Range(0.96f, 1.04f));
    }

    // Entry point for the network-synced gacha sound.
    public void PlaySyncedGachaSound()
    {
        PlayGachaSound();
    }

    private void PlayShopCursorSound()
    {
        BattleSoundEffect2D.PlayOneShot(ResolveShopCursorSound(), Vector2.zero, shopCursorSoundVolume, Random.Range(0.98f, 1.02f));
    }

    private void PlayShopConfirmSound()
    {
        BattleSoundEffect2D.PlayOneShot(ResolveShopConfirmSound(), Vector2.zero, shopConfirmSoundVolume, Random.Range(0.98f, 1.02f));
    }

    private void PlayWinnerSoundOnce()
    {
        // The flag makes the winner sound play once no matter how many times this is called.
        if (finalResultSoundPlayed)
        {
            return;
        }

        finalResultSoundPlayed = true;
        BattleSoundEffect2D.PlayOneShot(ResolveWinnerSound(), Vector2.zero, winnerSoundVolume, 1f);
    }

    private void StartGameStartBlackoutOverlay()
    {
        gameStartOverlayActive = true;
        // The blackout and whiteout overlays share one timer; gameStartWhiteoutActive tells them
        // apart.
        gameStartWhiteoutActive = false;
        gameStartOverlayTimer = 0f;
        BattleSoundEffect2D.PlayOneShot(ResolveGameStartBlackoutSound(), Vector2.zero, gameStartSoundVolume, 1f);
    }

    private void StartGameStartWhiteoutOverlay()
    {
        gameStartOverlayActive = true;
        gameStartWhiteoutActive = true;
        gameStartOverlayTimer = 0f;
        BattleSoundEffect2D.PlayOneShot(ResolveGameStartWhiteoutSound(), Vector2.zero, gameStartSoundVolume, 1f);
    }

    private void UpdateGameStartOverlay()
    {
        if (!gameStartOverlayActive)
        {
            return;
        }

        // This only advances the timer while the overlay is active; nothing here ends the overlay.
        gameStartOverlayTimer += Time.deltaTime;
    }

    private AudioClip ResolveGachaSound()
    {
        if (gachaSound != null)
        {
            return gachaSound;
        }

        // A loaded clip is cached in the field, but the generated fallback is not, so while the
        // resource is missing each call tries the load again.
        gachaSound = BattleSoundEffect2D.LoadResourceClip("SE/ガチャ");
        if (gachaSound != null)
        {
            return gachaSound;
        }

        return GeneratedGachaSound();
    }

    private AudioClip ResolveShopCursorSound()
    {
        if (shopCursorSound != null)
        {
            return shopCursorSound;
        }

        // Uses the same cache-then-load-then-generate order as the gacha sound.
        shopCursorSound = BattleSoundEffect2D.LoadResourceClip("SE/買い物_カーソル");
        if (shopCursorSound != null)
        {
            return shopCursorSound;
        }

        return GeneratedShopCursorSound();
    }
}
