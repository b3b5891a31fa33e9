/*
 * Draws the immediate-mode GUI pieces of the shop spawn selector and the results screen, and
 * copies each participant's live state into plain snapshot arrays for the HUD and for network
 * sync. The spawn preview lays out eight slots, and each slot draws its background and then the
 * cursors of the participants standing on it. Every icon is built from tinted rectangles of
 * whiteTexture, and each drawing helper saves GUI.color (and, for the orbit, GUI.matrix) and
 * restores it before returning. The two capture methods walk participants in order and fall back
 * to purchase counts, stored energy or zeros when a component is missing, and for network sync
 * also outside the battle phase.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    private void DrawShopSpawnPreview()
    {
        // The title and the slot row below both use GuiReferenceWidth shifted right by 84, so they
        // share the same horizontal frame.
        GUI.Label(new Rect(84f, 472f, GuiReferenceWidth, 30f), "SPAWN SELECT", titleStyle);

        const float slotSize = 70f;
        const int spawnSlotCount = 8;
        // The row is spawnSlotCount * slotSize = 8 * 70 = 560 units wide and is centred in the
        // reference width, then shifted by the same 84 as the title.
        float slotX = (GuiReferenceWidth - slotSize * spawnSlotCount) * 0.5f + 84f;
        for (int slotIndex = 0; slotIndex < spawnSlotCount; slotIndex++)
        {
            // Slots step by 70 but are drawn 64 wide (slotSize - 6), which leaves a 6-unit gap
            // between neighbours.
            Rect slotRect = new Rect(slotX + slotSize * slotIndex, 534f, slotSize - 6f, 86f);
            // The visible number is 1-based, while slotIndex stays 0-based because it is compared
            // with ParticipantState.SpawnSlot.
            DrawSpawnSlot(slotRect, slotIndex + 1, slotIndex);
        }
    }

    private void DrawSpawnSlot(Rect rect, int number, int slotIndex)
    {
        // The local player's slot is highlighted only while spawn selection is unlocked.
        bool localCandidateSelected = spawnSelectionUnlocked &&
                                      localPlayer != null &&
                                      localPlayer.SpawnSlot == slotIndex;
        // The dummy enemy's slot is highlighted only outside online match mode, so in offline play
        // either candidate can light the slot.
        bool dummyCandidateSelected = !onlineMatchMode &&
                                      spawnSelectionUnlocked &&
                                      dummyEnemy != null &&
                                      dummyEnemy.SpawnSlot == slotIndex;
        bool selected = localCandidateSelected || dummyCandidateSelected;
        // GUI.color tints the white texture: gold when selected, dark green otherwise. It is reset
        // to white before the label so the number text is not tinted.
        GUI.color = selected ? new Color(0.85f, 0.78f, 0.18f, 0.95f) : new Color(0.15f, 0.34f, 0.18f, 0.95f);
        GUI.DrawTexture(rect, whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(rect.x, rect.y + 10f, rect.width, 24f), number.ToString(), selected ? selectedStyle : bodyStyle);
        // Cursors sit just outside the slot rectangle, above or below it, so they do not cover the
        // number.
        DrawSpawnCursors(rect, slotIndex);
    }

    private void DrawSpawnCursors(Rect slotRect, int slotIndex)
    {
        // Once any participant has confirmed a spawn, cursors are still drawn after selection is
        // locked, so confirmed picks stay visible.
        bool revealAllCandidates = participants.Any((participant) => participant != null && participant.SpawnConfirmed);
        if (!spawnSelectionUnlocked && !revealAllCandidates)
        {
            return;
        }

        // A slot's occupants are the participants who confirmed it, plus the local player's
        // unconfirmed choice while selection is unlocked. Other participants' unconfirmed choices
        // are never shown.
        List<ParticipantState> occupants = participants
            .Where((participant) => participant != null &&
                                    participant.SpawnSlot == slotIndex &&
                                    (participant.SpawnConfirmed ||
                                     (spawnSelectionUnlocked && participant == localPlayer)))
            .ToList();
        for (int occupantIndex = 0; occupantIndex < occupants.Count; occupantIndex++)
        {
            ParticipantState participant = occupants[occupantIndex];
            // The first four occupants get cursors above the slot pointing down. From the fifth
            // on, cursors go below and point up, and because the offset uses % 4 the fifth lines
            // up under the first.
            bool pointsDown = occupantIndex < 4;
            // This spreads up to four cursors symmetrically around the slot centre. For indices 0
            // to 3, (i % 4 - 1.5) gives -1.5, -0.5, 0.5 and 1.5 times 10.
            float offsetX = (occupantIndex % 4 - 1.5f) * 10f;
            // The 10 subtracted is half the 20-wide cursor, so an offset of 0 would centre it.
            // Occupant 0 therefore sits 15 units left of centre and occupant 3 sits 15 units
            // right.
            float centerX = slotRect.x + slotRect.width * 0.5f - 10f + offsetX;
            // The cursor is 10 high, so placing it at y - 18 leaves an 8-unit gap above the slot,
            // matching the 8-unit gap used below.
            float y = pointsDown ? slotRect.y - 18f : slotRect.y + slotRect.height + 8f;
            // The local player's own cursor is drawn at 40% alpha until localSpawnConfirmed is
            // set, and at full alpha after that.
            float alpha = participant == localPlayer && !localSpawnConfirmed ? 0.4f : 1f;
            DrawSpawnCursor(new Rect(centerX, y, 20f, 10f), GetParticipantColor(participant), pointsDown, alpha);
        }
    }

    /// <summary>
    /// Draws an arrowhead from three horizontally centred bars 50%, 75% and 100% of the rect's
    /// width, ordered by the pointsDown flag.
    /// </summary>
    private void DrawSpawnCursor(Rect rect, Color color, bool pointsDown, float alpha)
    {
        Color previous = GUI.color;
        // Only the RGB of color is used. Its alpha is replaced by the clamped alpha argument, so
        // values outside 0..1 cannot overflow the tint.
        GUI.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha));
        // GUI y grows downward: a cursor pointing up stacks narrow to wide, one pointing down wide
        // to narrow.
        if (!pointsDown)
        {
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.25f, rect.y, rect.width * 0.5f, rect.height * 0.45f), whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.125f, rect.y + rect.height * 0.45f, rect.width * 0.75f, rect.height * 0.3f), whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height * 0.75f, rect.width, rect.height * 0.25f), whiteTexture);
        }
        else
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, rect.height * 0.25f), whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.125f, rect.y + rect.height * 0.25f, rect.width * 0.75f, rect.height * 0.3f), whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.25f, rect.y + rect.height * 0.55f, rect.width * 0.5f, rect.height * 0.45f), whiteTexture);
        }
        // Restoring the caller's GUI.color keeps the tint from leaking into later GUI calls.
        GUI.color = previous;
    }

    private float GetMaxJumpJetEnergy()
    {
        // The null-conditional treats a missing local player and a missing Mover the same way, and
        // both yield 0.
        if (localPlayer?.Mover == null)
        {
            return 0f;
        }

        return localPlayer.Mover.MaxJetEnergy;
    }

    private float GetMaxShieldEnergy()
    {
        // Like the jump-jet maximum, this returns 0 when there is no local player or no Shield.
        if (localPlayer?.Shield == null)
        {
            return 0f;
        }

        return localPlayer.Shield.MaxShieldEnergy;
    }

    private void DrawTrapezoid(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        // The three bars are 64%, 82% and 100% wide and each is 36% tall. They start at 0, 32% and
        // 64% of the height, so each overlaps the next by 4% and no seam shows.
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.18f, rect.y, rect.width * 0.64f, rect.height * 0.36f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.09f, rect.y + rect.height * 0.32f, rect.width * 0.82f, rect.height * 0.36f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height * 0.64f, rect.width, rect.height * 0.36f), whiteTexture);
        GUI.color = previous;
    }

    private void DrawResultTank(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        // The tank silhouette uses bars 68%, 84% and 100% wide spanning 22% to 94% of the height.
        // It leaves the top 22% empty, and neighbouring bars overlap by 2% and 6%.
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.16f, rect.y + rect.height * 0.22f, rect.width * 0.68f, rect.height * 0.26f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.08f, rect.y + rect.height * 0.46f, rect.width * 0.84f, rect.height * 0.28f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height * 0.68f, rect.width, rect.height * 0.26f), whiteTexture);
        GUI.color = previous;
    }

    private GUIStyle BuildCompactWinnerOrbitStyle()
    {
        // Builds a new copy of winnerOrbitStyle on each call, so changing its font size to 22
        // leaves the shared style untouched.
        return new GUIStyle(winnerOrbitStyle) { fontSize = 22 };
    }

    private void DrawWinnerOrbit(Vector2 center, float radius, GUIStyle style)
    {
        const int orbitCount = 3;
        // Unscaled time keeps the orbit turning even when Time.timeScale is 0. At 42 degrees per
        // second, one full turn takes about 8.6 s.
        float baseAngle = Time.unscaledTime * 42f;
        // The incoming GUI.matrix is kept and composed with each rotation, so any scaling the
        // caller set stays in effect. It is restored after the loop, otherwise later GUI drawing
        // would stay rotated.
        Matrix4x4 guiMatrix = GUI.matrix;
        for (int orbitIndex = 0; orbitIndex < orbitCount; orbitIndex++)
        {
            // The three labels are spaced 120 degrees apart. With baseAngle 0 they sit at 0, 120
            // and 240 degrees.
            float angle = baseAngle + 360f * orbitIndex / orbitCount;
            float radians = angle * Mathf.Deg2Rad;
            Vector2 orbitPoint = center + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * radius;
            // The 152 x 40 label rectangle is centred on its orbit point, which is also its
            // rotation pivot.
            Rect labelRect = new Rect(orbitPoint.x - 76f, orbitPoint.y - 20f, 152f, 40f);
            Vector3 pivot = new Vector3(orbitPoint.x, orbitPoint.y, 0f);
            // Rotating about the label's own orbit point: translate to the pivot, rotate, then
            // translate back. Each label is turned by its orbit angle plus 90 degrees.
            Matrix4x4 pivotRotation = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle + 90f), Vector3.one)
                                  * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = guiMatrix * pivotRotation;
            GUI.Label(labelRect, "WINNER", style);
        }
        GUI.matrix = guiMatrix;
    }

    private void DrawFlag(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = Color.white;
        // The pole is white, 12% wide and 84% tall. The coloured part is a wide top block with a
        // narrower strip under it, both starting right of the pole.
        GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height * 0.08f, rect.width * 0.12f, rect.height * 0.84f), whiteTexture);
        GUI.color = color;
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.12f, rect.y, rect.width * 0.72f, rect.height * 0.42f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.12f, rect.y + rect.height * 0.42f, rect.width * 0.46f, rect.height * 0.18f), whiteTexture);
        GUI.color = previous;
    }

    private void DrawKillIcons(ParticipantState participant, Rect rect)
    {
        // iconIndex is shared across every loop below, so kill, supply-money, UFO and plane icons
        // form one contiguous row at a 26-unit pitch.
        int iconIndex = 0;
        for (int eventIndex = 0; eventIndex < killEvents.Count; eventIndex++)
        {
            KillEvent killEvent = killEvents[eventIndex];
            // Killer is matched by reference, and events without a victim are skipped without
            // taking up a position in the row.
            if (killEvent.Killer != participant || killEvent.Victim == null)
            {
                continue;
            }

            Rect iconRect = new Rect(rect.x + iconIndex * 26f, rect.y, 22f, 14f);
            // Each kill icon takes the victim's colour, not the killer's.
            DrawTrapezoid(iconRect, GetParticipantColor(killEvent.Victim));
            iconIndex++;
        }

        for (int supplyMoneyIndex = 0; supplyMoneyIndex < participant.RoundSupplyMoneyPickups; supplyMoneyIndex++)
        {
            // Icons taller than the 14-high kill marker are nudged up by 1 or 2 units so their
            // centres roughly line up with the row.
            Rect logRect = new Rect(rect.x + iconIndex * 26f, rect.y - 2f, 20f, 20f);
            DrawSupplyMoneyIcon(logRect);
            iconIndex++;
        }

        for (int ufoIndex = 0; ufoIndex < participant.RoundUfoMarks; ufoIndex++)
        {
            Rect logRect = new Rect(rect.x + iconIndex * 26f, rect.y - 1f, 22f, 18f);
            DrawUfoLogIcon(logRect);
            iconIndex++;
        }

        for (int planeIndex = 0; planeIndex < participant.RoundSupplyPlaneKills; planeIndex++)
        {
            Rect logRect = new Rect(rect.x + iconIndex * 26f, rect.y - 1f, 24f, 16f);
            DrawPlaneLogIcon(logRect);
            iconIndex++;
        }

        if (participant.RoundAllPlayerKillBonusApplied)
        {
            // The bonus label follows the last icon with a 2-unit gap and is drawn at most once.
            DrawAllPlayerKillBonusLabel(new Rect(rect.x + iconIndex * 26f + 2f, rect.y - 4f, 74f, 22f));
        }
    }

    private void DrawSupplyMoneyIcon(Rect rect)
    {
        Color previous = GUI.color;
        GUI.color = Color.white;
        // Built from four white pieces stacked from top to bottom: two wide bars, a thin centre
        // stem and a small square base.
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.20f, rect.y, rect.width * 0.6f, rect.height * 0.22f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.08f, rect.y + rect.height * 0.18f, rect.width * 0.84f, rect.height * 0.18f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.45f, rect.y + rect.height * 0.32f, rect.width * 0.1f, rect.height * 0.32f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.35f, rect.y + rect.height * 0.62f, rect.width * 0.3f, rect.height * 0.3f), whiteTexture);
        GUI.color = previous;
    }

    private void DrawUfoLogIcon(Rect rect)
    {
        Color previous = GUI.color;
        // Three layers: a cyan top block, a wide white middle band and a small yellow mark centred
        // on the band.
        GUI.color = new Color(0.62f, 1f, 1f, 1f);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.32f, rect.y, rect.width * 0.36f, rect.height * 0.42f), whiteTexture);
        GUI.color = Color.white;
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.05f, rect.y + rect.height * 0.35f, rect.width * 0.9f, rect.height * 0.28f), whiteTexture);
        GUI.color = new Color(1f, 0.92f, 0.20f, 1f);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.42f, rect.y + rect.height * 0.45f, rect.width * 0.16f, rect.height * 0.12f), whiteTexture);
        GUI.color = previous;
    }

    private void DrawPlaneLogIcon(Rect rect)
    {
        Color previous = GUI.color;
        GUI.color = new Color(1f, 0.86f, 0.22f, 1f);
        // Drawn in yellow from a horizontal bar, a full-height vertical bar at 34% to 56% of the
        // width and a shorter vertical bar at the right end.
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.08f, rect.y + rect.height * 0.35f, rect.width * 0.74f, rect.height * 0.28f), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.34f, rect.y, rect.width * 0.22f, rect.height), whiteTexture);
        GUI.DrawTexture(new Rect(rect.x + rect.width * 0.76f, rect.y + rect.height * 0.22f, rect.width * 0.18f, rect.height * 0.56f), whiteTexture);
        GUI.color = previous;
    }

    private void DrawAllPlayerKillBonusLabel(Rect rect)
    {
        // A fresh copy of smallSelectedStyle is built on each call so the shared style is not
        // changed. Its font is two points larger but never below 12.
        GUIStyle bonusStyle = new GUIStyle(smallSelectedStyle);
        bonusStyle.fontSize = Mathf.Max(12, smallSelectedStyle.fontSize + 2);
        bonusStyle.alignment = TextAnchor.MiddleLeft;
        // Mathf.Repeat wraps the hue into 0..1, so the colour cycles through the spectrum about
        // every 1.8 s (1 / 0.55).
        bonusStyle.normal.textColor = Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.55f, 1f), 0.95f, 1f);
        GUI.Label(rect, "+50%", bonusStyle);
    }

    public IReadOnlyList<string> GetParticipantIds()
    {
        // Returns a new list in participants order, so indices match the capture arrays below.
        return participants.Select((participant) => participant.Id).ToList();
    }

    public HudParticipantState[] CaptureHudParticipants()
    {
        // states[i] always describes participants[i].
        HudParticipantState[] states = new HudParticipantState[participants.Count];
        for (int i = 0; i < participants.Count; i++)
        {
            ParticipantState participant = participants[i];
            TankHealth2D health = participant.Health;
            PlayerCannon2D cannon = participant.Cannon;
            PlayerFieldMover2D mover = participant.Mover;
            PlayerShield2D shield = participant.Shield;
            // Hover coil counts as on if either the participant flag is set or the mover reports
            // it unlocked. When it is on, isJetFiring is reported false.
            bool hoverCoilOn = participant.HoverCoilActive ||
                               (mover != null && mover.IsHoverCoilUnlocked);

            // A participant without Health shows 0/0 hp and counts as dead. Without a cannon, ammo
            // falls back to purchase counts and the weapon to Normal. The HUD is hidden for a
            // participant abducted by a UFO this round.
            states[i] = new HudParticipantState
            {
                displayName = participant.DisplayName,
                color = GetParticipantColor(participant),
                hp = health != null ? health.CurrentHp : 0,
                maxHp = health != null ? health.MaxHp : 0,
                isDead = participant.IsDisconnected || health == null || health.IsDead,
                hideHud = participant.UfoAbductedThisRound,
                machineGunEnergyNormalized = cannon != null ? cannon.MachineGunEnergyNormalized : 0f,
                laserEnergyNormalized = cannon != null ? cannon.LaserEnergyNormalized : 0f,
                missileAmmo = cannon != null ? cannon.MissileAmmo : participant.MissilePurchaseCount,
                nukeAmmo = cannon != null ? cannon.NukeAmmo : participant.NukePurchaseCount,
                nukeMissileAmmo = cannon != null ? cannon.NukeMissileAmmo : participant.NukeMissilePurchaseCount,
                hideNukeAmmo = cannon != null ? cannon.HideNukeAmmo : participant.HideNukePurchaseCount,
                deathDroneAmmo = cannon != null ? cannon.DeathDroneAmmo : participant.DeathDronePurchaseCount,
                jammerDroneAmmo = cannon != null ? cannon.JammerDroneAmmo : participant.JammerDronePurchaseCount,
                marvAmmo = cannon != null ? cannon.MarvAmmo : participant.MarvPurchaseCount,
                airStrikeAmmo = cannon != null ? cannon.AirStrikeAmmo : participant.AirStrikePurchaseCount,
                deathsHeadAmmo = cannon != null ? cannon.DeathsHeadAmmo : participant.DeathsHeadPurchaseCount,
                rollingMinesAmmo = cannon != null ? cannon.RollingMinesAmmo : participant.RollingMinesPurchaseCount,
                weapon = cannon != null ? (int)cannon.EquippedWeapon : (int)PlayerCannon2D.WeaponType.Normal,
                isJetFiring = mover != null && mover.IsJetFiring && !hoverCoilOn,
                jetEnergyNormalized = mover != null ? mover.JetEnergyNormalized : 0f,
                isShieldHeld = shield != null && shield.IsShieldHeld,
                shieldEnergyNormalized = shield != null ? shield.ShieldEnergyNormalized : 0f,
                isLocal = participant.IsLocal
            };
        }

        return states;
    }

    public bool IsOnlineHostAuthority()
    {
        // Requires online match mode as well, so a host flag on its own does not grant authority
        // in local play.
        return onlineMatchMode && OnlineMatchRuntime.IsHost;
    }

    private static float GetOnlineServerTime()
    {
        // Uses Netcode server time only while the NetworkManager exists and is listening, and
        // local unscaled time otherwise. These are different clocks, so values from the two
        // branches are not on the same time base.
        return Unity.Netcode.NetworkManager.Singleton == null ||
               !Unity.Netcode.NetworkManager.Singleton.IsListening
            ? Time.unscaledTime
            : Unity.Netcode.NetworkManager.Singleton.ServerTime.TimeAsFloat;
    }

    public ParticipantNetworkState[] CaptureNetworkStates()
    {
        ParticipantNetworkState[] states = new ParticipantNetworkState[participants.Count];
        // Live cannon, mover and shield values are sent only during Battle. In other phases stored
        // energy and purchase counts are sent even when the components exist, so in the shop
        // missileAmmo is MissilePurchaseCount.
        bool battleActive = phase == Phase.Battle;
        for (int stateIndex = 0; stateIndex < participants.Count; stateIndex++)
        {
            ParticipantState participant = participants[stateIndex];
            PlayerFieldMover2D mover = participant.Mover;
            bool hoverCoilOn = participant.HoverCoilActive ||
                               (mover != null && mover.IsHoverCoilUnlocked);
            // A missing Actor reports position (0, 0) with rotation 0, and a missing Cannon
            // reports DefaultAimAngle, zero shot power and the Normal weapon. Corbomite,
            // hover-coil and target-comp counts always come from purchases, whatever the phase.
            states[stateIndex] = new ParticipantNetworkState
            {
                id = participant.Id,
                x = participant.Actor != null ? participant.Actor.transform.position.x : 0f,
                y = participant.Actor != null ? participant.Actor.transform.position.y : 0f,
                rotationZ = participant.Actor != null ? participant.Actor.transform.eulerAngles.z : 0f,
                hp = participant.Health != null ? participant.Health.CurrentHp : 0,
                disconnected = participant.IsDisconnected,
                aimAngle = participant.Cannon != null ? participant.Cannon.AimAngle : DefaultAimAngle,
                shotPower = participant.Cannon != null ? participant.Cannon.ShotPower : 0f,
                weapon = participant.Cannon != null ? (int)participant.Cannon.EquippedWeapon : (int)PlayerCannon2D.WeaponType.Normal,
                machineGunEnergy = battleActive && participant.Cannon != null ? participant.Cannon.MachineGunEnergy : participant.MachineGunStoredEnergy,
                laserEnergy = battleActive && participant.Cannon != null ? participant.Cannon.LaserEnergy : participant.LaserStoredEnergy,
                missileAmmo = battleActive && participant.Cannon != null ? participant.Cannon.MissileAmmo : participant.MissilePurchaseCount,
                nukeAmmo = battleActive && participant.Cannon != null ? participant.Cannon.NukeAmmo : participant.NukePurchaseCount,
                nukeMissileAmmo = battleActive && participant.Cannon != null ? participant.Cannon.NukeMissileAmmo : participant.NukeMissilePurchaseCount,
                hideNukeAmmo = battleActive && participant.Cannon != null ? participant.Cannon.HideNukeAmmo : participant.HideNukePurchaseCount,
                deathDroneAmmo = battleActive && participant.Cannon != null ? participant.Cannon.DeathDroneAmmo : participant.DeathDronePurchaseCount,
                jammerDroneAmmo = battleActive && participant.Cannon != null ? participant.Cannon.JammerDroneAmmo : participant.JammerDronePurchaseCount,
                marvAmmo = battleActive && participant.Cannon != null ? participant.Cannon.MarvAmmo : participant.MarvPurchaseCount,
                airStrikeAmmo = battleActive && participant.Cannon != null ? participant.Cannon.AirStrikeAmmo : participant.AirStrikePurchaseCount,
                deathsHeadAmmo = battleActive && participant.Cannon != null ? participant.Cannon.DeathsHeadAmmo : participant.DeathsHeadPurchaseCount,
                rollingMinesAmmo = battleActive && participant.Cannon != null ? participant.Cannon.RollingMinesAmmo : participant.RollingMinesPurchaseCount,
                corbomiteAmmo = participant.CorbomitePurchaseCount,
                bailoutCorbomiteActive = participant.BailoutCorbomiteActive,
                hoverCoilAmmo = participant.HoverCoilPurchaseCount,
                hoverCoilActive = hoverCoilOn,
                targetCompAmmo = participant.TargetCompPurchaseCount,
                targetCompActive = participant.TargetCompActive ||
                                   (participant.Cannon != null && participant.Cannon.IsTargetCompUnlocked),
                whiteHoleActive = participant.HasWhiteHole,
                blackHoleActive = participant.HasBlackHole,
                cardboardArmorActive = participant.HasCardboardArmor,
                timeBombMySelfActive = participant.TimeBombMySelf != null && participant.TimeBombMySelf.IsActive,
                timeBombMySelfRemainingSeconds = participant.TimeBombMySelf != null ? participant.TimeBombMySelf.RemainingSeconds : 0f,
                jetEnergy = battleActive && mover != null ? mover.JetEnergy : participant.JumpJetStoredEnergy,
                isJetFiring = mover != null && mover.IsJetFiring && !hoverCoilOn,
                shieldEnergy = battleActive && participant.Shield != null ? participant.Shield.ShieldEnergy : participant.ShieldStoredEnergy,
                isShieldHeld = participant.Shield != null && participant.Shield.IsShieldHeld,
                money = participant.Money,
                roundScore = participant.RoundScore,
                roundMoneyEarned = participant.RoundMoneyEarned,
                totalScore = participant.TotalScore,
                survivedRound = participant.SurvivedRound,
                normalProjectileDirectHits = participant.RoundNormalProjectileDirectHits,
                supplyMoneyPickups = participant.RoundSupplyMoneyPickups,
                supplyPlaneKills = participant.RoundSupplyPlaneKills,
                allPlayerKillBonus = participant.RoundAllPlayerKillBonusApplied,
                killedVictimIds = BuildKilledVictimIdList(participant),
                spawnSlot = participant.SpawnSlot,
                shopReady = participant.ShopReady,
                spawnConfirmed = participant.SpawnConfirmed
            };
        }

        return states;
    }
}
