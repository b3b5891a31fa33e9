using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class TankTests
{
    private readonly DestructibleTerrain2D field;

    public TankTests()
    {
        StandInRuntime.Reset();
        Scenes.Register();
        SceneManager.LoadScene("Dralalin");
        StandInRuntime.Frame();
        field = Object.FindFirstObjectByType<DestructibleTerrain2D>();
        // One fixed ground, as an online match seeds it, so the shots' paths are the same each run.
        field.SetSeed(20261214, true);
    }

    // Built as the match controller builds a tank; its mover puts it on the ground at x.
    private static GameObject BuildTank(string id, float x, bool localInput)
    {
        GameObject actor = new GameObject(id);
        actor.transform.localScale = new Vector3(0.5f, 0.36f, 1f);
        actor.transform.position = new Vector3(x, 5f, 0f);
        actor.AddComponent<CapsuleCollider2D>();
        actor.AddComponent<PlayerTrapezoidVisual2D>();
        PlayerInputAuthority2D authority = actor.AddComponent<PlayerInputAuthority2D>();
        authority.SetParticipantId(id);
        authority.SetLocalInput(localInput);
        actor.AddComponent<TankHealth2D>();
        actor.AddComponent<PlayerDamageCracks2D>();
        actor.AddComponent<PlayerFieldMover2D>();
        actor.AddComponent<PlayerCannon2D>();
        actor.AddComponent<PlayerShield2D>();
        actor.AddComponent<TimeBombMySelf2D>();
        actor.AddComponent<CardboardArmor2D>();
        StandInRuntime.Frame();
        // Held where it landed, as outside the battle phase, so it doesn't slide off its slope.
        actor.GetComponent<PlayerFieldMover2D>().SetSimulationEnabled(false);
        return actor;
    }

    // Picks the aim whose path from the barrel tip, stepped as the physics step moves a shell,
    // reaches the target before it meets the ground.
    private void AimAt(PlayerCannon2D cannon, Vector2 target, float power)
    {
        float bestMiss = float.MaxValue;
        float bestAngle = 0f;
        for (float angle = 1f; angle < 180f; angle += 0.25f)
        {
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            Vector2 position = (Vector2)cannon.transform.position + Vector2.up * 0.15f + direction * 0.42f;
            Vector2 velocity = direction * power;
            for (int step = 0; step < 300 && position.y > -6f; step++)
            {
                velocity += Physics2D.gravity * Time.fixedDeltaTime;
                position += velocity * Time.fixedDeltaTime;
                float miss = (position - target).magnitude;
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    bestAngle = angle;
                }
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
        return !field.IsSolidAtWorldPoint(position) && !field.IsSolidAtWorldPoint(position + new Vector2(0f, -0.15f))
            && !field.IsSolidAtWorldPoint(position + new Vector2(0.15f, 0f)) && !field.IsSolidAtWorldPoint(position + new Vector2(-0.15f, 0f));
    }

    // A key pressed for one frame, then let go for one.
    private static void Tap(KeyCode key)
    {
        StandInRuntime.Press(key);
        StandInRuntime.Frame();
        StandInRuntime.Frame();
    }

    [Fact]
    public void AimedNormalShotCarvesACraterAndADirectHitKillsNamingTheKiller()
    {
        GameObject shooter = BuildTank("p1", -3f, true);
        GameObject target = BuildTank("p2", 1f, false);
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
        Assert.True(cannon.AimAngle < angle);
        Assert.True(cannon.ShotPower > power);

        // A shot at the ground flies, lands and carves a crater where it lands.
        var craters = new List<(Vector2 center, float radius)>();
        field.CircleCarved += (center, radius) => craters.Add((center, radius));
        field.TryGetSurfacePoint(-6f, out Vector2 ground);
        AimAt(cannon, ground, 12f);
        Tap(KeyCode.Space);
        Assert.Single(Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None));
        for (int i = 0; i < 180 && craters.Count == 0; i++)
        {
            StandInRuntime.Frame();
        }
        Assert.NotNull(Object.FindFirstObjectByType<TankExplosionEffect2D>());
        StandInRuntime.Frame();
        Assert.Empty(Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None));
        (Vector2 center, float radius) crater = Assert.Single(craters);
        Assert.Equal(field.DefaultCraterRadius, crater.radius);
        Assert.False(field.IsSolidAtWorldPoint(crater.center));

        // A direct hit takes 40 HP; a tank at 40 HP dies and names the shooter.
        AimAt(cannon, target.transform.position, 12f);
        Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        Assert.Equal(60, targetHealth.CurrentHp);
        targetHealth.ForceHealth(40);
        AimAt(cannon, target.transform.position, 12f);
        Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        Assert.True(targetHealth.IsDead);
        Assert.Equal((targetHealth, shooter.GetComponent<TankHealth2D>()), Assert.Single(deaths));
    }

    [Fact]
    public void EachWeaponFiresItsProjectileAndSpendsItsAmmoUntilNoneIsLeft()
    {
        GameObject shooter = BuildTank("p1", -3f, true);
        BuildTank("p2", 3f, false);
        PlayerCannon2D cannon = shooter.GetComponent<PlayerCannon2D>();
        var weapons = new (PlayerCannon2D.WeaponType weapon, Action give, Func<float> left, Func<int> fired)[]
        {
            (PlayerCannon2D.WeaponType.Missile, () => cannon.SetMissileAmmo(1), () => cannon.MissileAmmo, Count<MissileProjectile2D>),
            (PlayerCannon2D.WeaponType.Nuke, () => cannon.SetNukeAmmo(1), () => cannon.NukeAmmo, () => Named("Nuke")),
            (PlayerCannon2D.WeaponType.NukeMissile, () => cannon.SetNukeMissileAmmo(1), () => cannon.NukeMissileAmmo, () => Named("Nuke Missile")),
            (PlayerCannon2D.WeaponType.HideNuke, () => cannon.SetHideNukeAmmo(1), () => cannon.HideNukeAmmo, Count<HideNukeProjectile2D>),
            (PlayerCannon2D.WeaponType.DeathDrone, () => cannon.SetDeathDroneAmmo(1), () => cannon.DeathDroneAmmo, Count<DeathDrone2D>),
            (PlayerCannon2D.WeaponType.JammerDrone, () => cannon.SetJammerDroneAmmo(1), () => cannon.JammerDroneAmmo, Count<JammerDrone2D>),
            (PlayerCannon2D.WeaponType.Marv, () => cannon.SetMarvAmmo(1), () => cannon.MarvAmmo, Count<MarvProjectile2D>),
            (PlayerCannon2D.WeaponType.AirStrike, () => cannon.SetAirStrikeAmmo(1), () => cannon.AirStrikeAmmo, Count<AirStrikeMarkerProjectile2D>),
            (PlayerCannon2D.WeaponType.DeathsHead, () => cannon.SetDeathsHeadAmmo(1), () => cannon.DeathsHeadAmmo, Count<DeathsHeadProjectile2D>),
            (PlayerCannon2D.WeaponType.RollingMines, () => cannon.SetRollingMinesAmmo(1), () => cannon.RollingMinesAmmo, () => Named("Rolling Mine")),
            (PlayerCannon2D.WeaponType.MachineGun, () => cannon.SetMachineGunEnergy(0.08f), () => cannon.MachineGunEnergy, () => Named("Machine Gun Bullet")),
        };

        // Nearly straight up at full power: every shot stays in the air well past the check.
        cannon.SetAimAngle(100f);
        cannon.SetShotPower(12f);
        foreach (var entry in weapons)
        {
            // E moves to the next weapon that has something left: here only this one.
            entry.give();
            Tap(KeyCode.E);
            Assert.Equal(entry.weapon, cannon.EquippedWeapon);
            int before = entry.fired();
            Tap(KeyCode.Space);
            Assert.Equal(before + 1, entry.fired());
            Assert.Equal(0f, entry.left(), 3);
            StandInRuntime.RunSeconds(0.7f);
            int after = entry.fired();
            Tap(KeyCode.Space);
            Assert.Equal(after, entry.fired());
            Assert.Equal(entry.weapon, cannon.EquippedWeapon);
            Tap(KeyCode.E);
            Assert.Equal(PlayerCannon2D.WeaponType.Normal, cannon.EquippedWeapon);
        }

        // The laser burns its energy while Space is held and stops when it is gone.
        cannon.SetLaserEnergy(0.5f);
        Tap(KeyCode.E);
        Assert.Equal(PlayerCannon2D.WeaponType.Laser, cannon.EquippedWeapon);
        StandInRuntime.Hold(KeyCode.Space, true);
        StandInRuntime.RunSeconds(0.25f);
        Assert.InRange(cannon.LaserEnergy, 0.2f, 0.3f);
        Assert.True(shooter.transform.Find("Laser Beam").GetComponent<LineRenderer>().enabled);
        StandInRuntime.RunSeconds(0.5f);
        Assert.Equal(0f, cannon.LaserEnergy);
        Assert.False(shooter.transform.Find("Laser Beam").GetComponent<LineRenderer>().enabled);
    }

    private static int Count<T>() where T : Component
    {
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None).Length;
    }

    private static int Named(string name)
    {
        return Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None).Count(shell => shell.name == name);
    }

    [Fact]
    public void ShieldAndCardboardArmorChangeTheDamageOfAHit()
    {
        GameObject shooter = BuildTank("p1", -3f, true);
        GameObject target = BuildTank("p2", 1f, false);
        TankHealth2D health = target.GetComponent<TankHealth2D>();
        PlayerCannon2D cannon = shooter.GetComponent<PlayerCannon2D>();

        // Armor lets 70% of the 40-point direct hit through.
        target.GetComponent<CardboardArmor2D>().SetActiveArmor(true);
        AimAt(cannon, target.transform.position, 12f);
        Tap(KeyCode.Space);
        StandInRuntime.RunSeconds(3f);
        Assert.Equal(72, health.CurrentHp);

        // The shield, held past its short delay, stops all damage; after release damage lands again.
        shooter.GetComponent<PlayerInputAuthority2D>().SetLocalInput(false);
        target.GetComponent<PlayerInputAuthority2D>().SetLocalInput(true);
        StandInRuntime.Hold(KeyCode.S, true);
        StandInRuntime.RunSeconds(0.4f);
        health.TakeDamage(30, shooter.GetComponent<TankHealth2D>());
        Assert.Equal(72, health.CurrentHp);
        StandInRuntime.Hold(KeyCode.S, false);
        StandInRuntime.RunSeconds(0.4f);
        health.TakeDamage(30, shooter.GetComponent<TankHealth2D>());
        Assert.Equal(51, health.CurrentHp);
    }

    [Fact]
    public void TimeBombCountsDownAndBlowsUpItsCarrier()
    {
        GameObject carrier = BuildTank("p1", 0f, false);
        TankHealth2D health = carrier.GetComponent<TankHealth2D>();
        TimeBombMySelf2D bomb = carrier.GetComponent<TimeBombMySelf2D>();
        TankHealth2D killer = null;
        health.Died += (victim, by) => killer = by;

        bomb.Restart();
        float full = bomb.RemainingSeconds;
        StandInRuntime.RunSeconds(1f);
        Assert.Equal(full - 1f, bomb.RemainingSeconds, 1);
        Assert.False(health.IsDead);

        bomb.SetSyncedState(true, 0.5f);
        StandInRuntime.RunSeconds(0.6f);
        Assert.True(health.IsDead);
        Assert.Same(health, killer);
        Assert.False(bomb.IsActive);

        // With its damage disabled the bomb only runs out.
        GameObject spared = BuildTank("p2", 3f, false);
        TimeBombMySelf2D dud = spared.GetComponent<TimeBombMySelf2D>();
        dud.SetDamageEnabled(false);
        dud.SetSyncedState(true, 0.2f);
        StandInRuntime.RunSeconds(0.4f);
        Assert.False(dud.IsActive);
        Assert.False(spared.GetComponent<TankHealth2D>().IsDead);
    }

    [Fact]
    public void DeathIsRaisedOnceUntilResetHealthRevivesTheTank()
    {
        GameObject tank = BuildTank("p1", 0f, false);
        TankHealth2D health = tank.GetComponent<TankHealth2D>();
        int deaths = 0;
        health.Died += (victim, killer) => deaths++;

        health.TakeDamage(500);
        health.TakeDamage(10);
        health.ForceHealth(0);
        Assert.Equal(0, health.CurrentHp);
        Assert.Equal(1, deaths);

        health.ResetHealth();
        Assert.False(health.IsDead);
        Assert.Equal(health.MaxHp, health.CurrentHp);
        health.TakeDamage(500);
        Assert.Equal(2, deaths);
    }
}
