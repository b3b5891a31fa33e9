/*
 * Drives the tanks of a local match with one dummy. Each test gets a new instance, so the
 * constructor loads the match, starts it with Return and runs 3 s until the tanks have dropped. It
 * then finds the terrain and both tanks. AimAt steps simulated shell paths to find an angle that
 * reaches a target, and the tests then check shots, craters, armor and shield, special weapons,
 * crates, the time bomb and the death event.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class TankTests
{
    private readonly DestructibleTerrain2D field;
    private readonly GameObject player;
    private readonly GameObject dummy;

    // The tanks the match controller builds: a local match with one dummy, after the drop.
    public TankTests()
    {
        MatchTests.LoadMatch();
        MatchTests.Tap(KeyCode.Return);
        StandInRuntime.RunSeconds(3f);
        field = Object.FindFirstObjectByType<DestructibleTerrain2D>();
        player = GameObject.Find("PLAYER");
        dummy = GameObject.Find("DUMMY 1");
    }

    // Picks the aim whose path from the barrel tip, stepped as the physics step moves a shell,
    // reaches the target before it meets the ground.
    private void AimAt(PlayerCannon2D cannon, Vector2 target, float power)
    {
        // Keeps the angle whose path came closest to the target at any step, even if no path hit
        // it.
        float bestMiss = float.MaxValue;
        float bestAngle = 0f;
        // Sweeps 1° to 179.75° in 0.25° steps, 716 angles in all. At 90° the direction is (0, 1),
        // straight up.
        for (float angle = 1f; angle < 180f; angle += 0.25f)
        {
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            // The shell starts 0.15 above the tank's pivot plus 0.42 along the barrel.
            Vector2 position = (Vector2)cannon.transform.position + Vector2.up * 0.15f + direction * 0.42f;
            Vector2 velocity = direction * power;
            // Each path stops after 300 steps or once it falls below y = −6.
            for (int step = 0; step < 300 && position.y > -6f; step++)
            {
                // Velocity is updated before position on each step.
                velocity += Physics2D.gravity * Time.fixedDeltaTime;
                position += velocity * Time.fixedDeltaTime;
                float miss = (position - target).magnitude;
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    bestAngle = angle;
                }
                // A path ends once it is within 0.1 of the target or meets terrain, so it is never
                // counted past a wall.
                if (miss < 0.1f || !Clear(position))
                {
                    break;
                }
            }
        }

        cannon.SetAimAngle(bestAngle);
        cannon.SetShotPower(power);
    }

    // The shell has a 0.08 radius; keep a margin round its path.
    private bool Clear(Vector2 position)
    {
        // Checks the centre and points 0.15 below, right and left of it, but not above, since a
        // shell meets terrain from its side or underneath.
        return !field.IsSolidAtWorldPoint(position) && !field.IsSolidAtWorldPoint(position + new Vector2(0f, -0.15f))
            && !field.IsSolidAtWorldPoint(position + new Vector2(0.15f, 0f)) && !field.IsSolidAtWorldPoint(position + new Vector2(-0.15f, 0f));
    }

    [Fact]
    public void AimedNormalShotCarvesACraterAndADirectHitKillsNamingTheKiller()
    {
        GameObject shooter = player;
        GameObject target = dummy;
        PlayerCannon2D cannon = shooter.GetComponent<PlayerCannon2D>();
        TankHealth2D targetHealth = target.GetComponent<TankHealth2D>();
        var deaths = new List<(TankHealth2D victim, TankHealth2D killer)>();
        targetHealth.Died += (victim, killer) => deaths.Add((victim, killer));

        // D turns the barrel clockwise, X raises the power.
        float angle = cannon.AimAngle;
        float power = cannon.ShotPower;
        StandInRuntime.Hold(KeyCode.D, true);
        StandInRuntime.Hold(KeyCode.X, true);
        StandInRuntime.RunSeconds(0.25f);
        StandInRuntime.Hold(KeyCode.D, false);
        StandInRuntime.Hold(KeyCode.X, false);
        // Aim and power both changed after 0.25 s, which shows the held keys were read.
        Assert.True(cannon.AimAngle < angle);
        Assert.True(cannon.ShotPower > power);

        // A shot at the ground flies, lands and carves a crater where it lands.
        var craters = new List<(Vector2 center, float radius)>();
        field.CircleCarved += (center, radius) => craters.Add((center, radius));
        // Away from both tanks, so its blast reaches neither.
        field.TryGetSurfacePoint(shooter.transform.position.x + 2.5f, out Vector2 ground);
        AimAt(cannon, ground, 12f);
        MatchTests.Tap(KeyCode.Space);
        Assert.Single(Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None));
        // At most 180 frames for the shell to land and carve.
        for (int i = 0; i < 180 && craters.Count == 0; i++)
        {
            StandInRuntime.Frame();
        }
        Assert.NotNull(Object.FindFirstObjectByType<TankExplosionEffect2D>());
        // One more frame lets the shell remove itself after the blast.
        StandInRuntime.Frame();
        Assert.Empty(Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None));
        (Vector2 center, float radius) crater = Assert.Single(craters);
        Assert.Equal(field.DefaultCraterRadius, crater.radius);
        Assert.False(field.IsSolidAtWorldPoint(crater.center));

        // A direct hit takes 40 HP; a tank at 40 HP dies and names the shooter.
        AimAt(cannon, target.transform.position, 12f);
        MatchTests.Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        // 100 − 40 = 60 from one direct hit.
        Assert.Equal(60, targetHealth.CurrentHp);
        // At 40 HP the next 40-point hit brings the target to 0.
        targetHealth.ForceHealth(40);
        AimAt(cannon, target.transform.position, 12f);
        MatchTests.Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        Assert.True(targetHealth.IsDead);
        // Exactly one death, with the dummy as victim and the shooter's health as killer.
        Assert.Equal((targetHealth, shooter.GetComponent<TankHealth2D>()), Assert.Single(deaths));
    }

    [Fact]
    public void ShieldAndCardboardArmorChangeTheDamageOfAHit()
    {
        TankHealth2D health = dummy.GetComponent<TankHealth2D>();
        PlayerCannon2D cannon = player.GetComponent<PlayerCannon2D>();

        // Armor lets 70% of the 40-point direct hit through. Its outline is open at the bottom.
        dummy.GetComponent<CardboardArmor2D>().SetActiveArmor(true);
        StandInRuntime.Frame();
        // Reads the outline's "positions" member by name through the helper.
        Vector3[] outline = (Vector3[])MatchTests.Get(health.GetComponentsInChildren<LineRenderer>().Single(line => line.name == "Cardboard Armor Outline"), "positions");
        // Each pair of neighbouring points is at most 0.2 apart, so the outline has no long jump
        // across its open bottom.
        Assert.All(outline.Zip(outline.Skip(1)), segment => Assert.InRange(((Vector2)segment.First - (Vector2)segment.Second).magnitude, 0f, 0.2f));
        AimAt(cannon, dummy.transform.position, 12f);
        MatchTests.Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        // 70% of 40 is 28, and 100 − 28 = 72.
        Assert.Equal(72, health.CurrentHp);

        // The shield, held past its short delay, stops all damage; after release damage lands again.
        TankHealth2D shielded = player.GetComponent<TankHealth2D>();
        StandInRuntime.Hold(KeyCode.S, true);
        StandInRuntime.RunSeconds(0.4f);
        // After 0.4 s of holding S the shield is up, so this 30-point hit leaves 100 HP.
        shielded.TakeDamage(30, health);
        Assert.Equal(100, shielded.CurrentHp);
        StandInRuntime.Hold(KeyCode.S, false);
        StandInRuntime.RunSeconds(0.4f);
        shielded.TakeDamage(30, health);
        // 0.4 s after release the shield is down: 100 − 30 = 70.
        Assert.Equal(70, shielded.CurrentHp);
    }

    // Aims straight up at power 12 and equips the weapon; E steps to the next weapon that has ammo.
    private static void AimStraightUpWith(PlayerCannon2D cannon, PlayerCannon2D.WeaponType weapon)
    {
        cannon.SetAimAngle(90f);
        cannon.SetShotPower(12f);
        // At most 13 taps; if the weapon is never reached, the loop just ends and the current
        // weapon stays equipped.
        for (int i = 0; i < 13 && cannon.EquippedWeapon != weapon; i++)
        {
            MatchTests.Tap(KeyCode.E);
        }
    }

    [Fact]
    public void AMirvSplitsIntoWarheadsWhoseBodiesReachTheirWholeRadius()
    {
        PlayerCannon2D cannon = player.GetComponent<PlayerCannon2D>();
        // One round, so that weapon can be chosen when stepping with E.
        cannon.SetMarvAmmo(1);
        AimStraightUpWith(cannon, PlayerCannon2D.WeaponType.Marv);
        MatchTests.Tap(KeyCode.Space);
        TerrainTests.AssertTheBodyReaches("Marv Reentry Vehicle", 0.075f, 180);
    }

    [Fact]
    public void AHideNukeStartsBlinkingPastSixtyPercentOfItsClimb()
    {
        PlayerCannon2D cannon = player.GetComponent<PlayerCannon2D>();
        cannon.SetHideNukeAmmo(1);
        AimStraightUpWith(cannon, PlayerCannon2D.WeaponType.HideNuke);

        StandInRuntime.Press(KeyCode.Space);
        StandInRuntime.Frame();
        HideNukeProjectile2D nuke = Object.FindFirstObjectByType<HideNukeProjectile2D>();
        SpriteRenderer sprite = nuke.GetComponent<SpriteRenderer>();
        float start = nuke.transform.position.y;
        float top = start;
        float hiddenAt = float.NaN;
        // Runs while the nuke is still rising and stops at the first frame it comes down, so top
        // ends at its peak.
        for (int i = 0; i < 180 && nuke.transform.position.y >= top; i++)
        {
            top = nuke.transform.position.y;
            // Records the height of the first frame the sprite is off; if it never hides, hiddenAt
            // stays NaN and the range check fails.
            if (!sprite.enabled && float.IsNaN(hiddenAt))
            {
                hiddenAt = top;
            }
            StandInRuntime.Frame();
        }

        // Example: starting at 0, peaking at 10 and hiding at 6 gives 0.6.
        Assert.InRange((hiddenAt - start) / (top - start), 0.55f, 0.7f);
    }

    [Fact]
    public void AHeldShieldHoldsASupplyCrateUpOffTheTank()
    {
        // The crate is spawned 0.5 above the player with no velocity.
        SupplyMoneyDrop2D crate = SupplyMoneyDrop2D.Spawn((Vector2)player.transform.position + Vector2.up * 0.5f, Vector2.zero, 0.2f,
            Object.FindFirstObjectByType<DralalinLocalModeController>(), field);
        StandInRuntime.Hold(KeyCode.S, true);
        StandInRuntime.RunSeconds(1f);
        StandInRuntime.Hold(KeyCode.S, false);

        // Compares with != so Unity's check also catches a destroyed crate.
        Assert.True(crate != null);
        Assert.True(crate.transform.position.y > player.transform.position.y + 0.4f);
    }

    [Fact]
    public void TimeBombCountsDownAndBlowsUpItsCarrier()
    {
        TankHealth2D health = dummy.GetComponent<TankHealth2D>();
        TimeBombMySelf2D bomb = dummy.GetComponent<TimeBombMySelf2D>();
        TankHealth2D killer = null;
        health.Died += (victim, by) => killer = by;

        bomb.Restart();
        float full = bomb.RemainingSeconds;
        StandInRuntime.RunSeconds(1f);
        // Checked to one decimal place, since the frames only come close to 1 s.
        Assert.Equal(full - 1f, bomb.RemainingSeconds, 1);
        Assert.False(health.IsDead);

        // Sets the bomb running with 0.5 s left, so the 0.6 s run lets it go off.
        bomb.SetSyncedState(true, 0.5f);
        StandInRuntime.RunSeconds(0.6f);
        Assert.True(health.IsDead);
        // The carrier is named as its own killer.
        Assert.Same(health, killer);
        Assert.False(bomb.IsActive);

        // With its damage disabled the bomb only runs out.
        TimeBombMySelf2D dud = player.GetComponent<TimeBombMySelf2D>();
        dud.SetDamageEnabled(false);
        // 0.2 s left, so the 0.4 s run lets it finish with no damage.
        dud.SetSyncedState(true, 0.2f);
        StandInRuntime.RunSeconds(0.4f);
        Assert.False(dud.IsActive);
        Assert.False(player.GetComponent<TankHealth2D>().IsDead);
    }

    [Fact]
    public void DeathIsRaisedOnceUntilResetHealthRevivesTheTank()
    {
        TankHealth2D health = dummy.GetComponent<TankHealth2D>();
        int deaths = 0;
        health.Died += (victim, killer) => deaths++;

        health.TakeDamage(500);
        // A second hit and forcing 0 on a dead tank must not raise Died again.
        health.TakeDamage(10);
        health.ForceHealth(0);
        Assert.Equal(0, health.CurrentHp);
        Assert.Equal(1, deaths);

        // Reviving sets HP back to MaxHp and re-arms the event, so the next lethal hit counts as a
        // second death.
        health.ResetHealth();
        Assert.False(health.IsDead);
        Assert.Equal(health.MaxHp, health.CurrentHp);
        health.TakeDamage(500);
        Assert.Equal(2, deaths);
    }
}
