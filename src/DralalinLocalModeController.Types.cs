/*
 * Defines the controller's nested data types: a mutable per-participant record with a match reset,
 * a kill record, enums for phases, round aircraft, shop items and gacha rewards, and three
 * serializable structs that flatten HUD, participant and phase state into plain fields. The
 * private class holds live scene references such as the actor and its components, while the public
 * structs contain only strings, numbers, colors and booleans. Enum-like values in the structs are
 * therefore stored as ints. ResetForNewMatch is the only method here.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;

public sealed partial class DralalinLocalModeController : MonoBehaviour
{
    /// <summary>
    /// One mutable record per participant, mixing identity, scene references to the actor and its
    /// components, per-round counters, match-wide totals, owned items with purchase counts, stored
    /// and deployed energies, and phase flags.
    /// </summary>
    private sealed class ParticipantState
    {
        public string Id;
        public string DisplayName;
        public bool IsLocal;
        public Color Color;
        /// <summary>
        /// Starts at -1 rather than 0, so a fresh participant never equals the first zero-based
        /// color index.
        /// </summary>
        public int ColorIndex = -1;
        /// <summary>
        /// The actor and component references below are kept by ResetForNewMatch, as are Id,
        /// DisplayName, IsLocal, Color and ColorIndex.
        /// </summary>
        public GameObject Actor;
        public PlayerInputAuthority2D InputAuthority;
        public TankHealth2D Health;
        public PlayerCannon2D Cannon;
        public PlayerFieldMover2D Mover;
        public PlayerShield2D Shield;
        public TimeBombMySelf2D TimeBombMySelf;
        public TextMesh NameLabel;
        /// <summary>
        /// ResetForNewMatch does not touch this value.
        /// </summary>
        public float DeadBodyFallVelocity;
        public int RoundScore;
        public int RoundMoneyEarned;
        public int RoundSupplyMoneyPickups;
        public int RoundUfoMarks;
        public int RoundNormalProjectileDirectHits;
        public int RoundSupplyPlaneKills;
        public int TotalScore;
        public int Money;
        public int SpawnSlot;
        /// <summary>
        /// Ownership flags cover more items than ShopItem lists; Laser, NukeMissile, HideNuke,
        /// DeathDrone, JammerDrone, WhiteHole, BlackHole, CardboardArmor and TimeBombMySelf appear
        /// only in GachaReward.
        /// </summary>
        public bool HasJumpJet;
        public bool HasHoverCoil;
        public bool HasTargetComp;
        public bool HasMachineGun;
        public bool HasLaser;
        public bool HasMissile;
        public bool HasNuke;
        public bool HasNukeMissile;
        public bool HasHideNuke;
        public bool HasDeathDrone;
        public bool HasJammerDrone;
        public bool HasMarv;
        public bool HasAirStrike;
        public bool HasDeathsHead;
        public bool HasRollingMines;
        public bool HasCorbomite;
        public bool HasShield;
        public bool HasWhiteHole;
        public bool HasBlackHole;
        public bool HasCardboardArmor;
        public bool HasTimeBombMySelf;
        /// <summary>
        /// Purchase counters exist for fewer items than the Has flags; MachineGun, Laser,
        /// WhiteHole, BlackHole, CardboardArmor and TimeBombMySelf have none.
        /// </summary>
        public int JumpJetPurchaseCount;
        public int HoverCoilPurchaseCount;
        public int TargetCompPurchaseCount;
        public int MissilePurchaseCount;
        public int NukePurchaseCount;
        public int NukeMissilePurchaseCount;
        public int HideNukePurchaseCount;
        public int DeathDronePurchaseCount;
        public int JammerDronePurchaseCount;
        public int MarvPurchaseCount;
        public int AirStrikePurchaseCount;
        public int DeathsHeadPurchaseCount;
        public int RollingMinesPurchaseCount;
        public int CorbomitePurchaseCount;
        public int ShieldPurchaseCount;
        public float JumpJetStoredEnergy;
        public float MachineGunStoredEnergy;
        public float LaserStoredEnergy;
        public float ShieldStoredEnergy;
        public float DeployedJumpJetEnergy;
        public float DeployedMachineGunEnergy;
        public float DeployedLaserEnergy;
        public float DeployedShieldEnergy;
        public bool SurvivedRound;
        public bool WasLeaderAtRoundStart;
        public bool HoverCoilActive;
        public bool TargetCompActive;
        /// <summary>
        /// Like DeadBodyFallVelocity, this flag survives ResetForNewMatch.
        /// </summary>
        public bool IsStationaryDummy;
        public bool ShopReady;
        public bool SpawnConfirmed;
        public bool BailoutCorbomiteActive;
        public bool UfoCaptured;
        public bool UfoAbductedThisRound;
        public bool CorbomiteTriggeredThisLife;
        public bool IsDisconnected;
        public bool RoundAllPlayerKillBonusApplied;
        /// <summary>
        /// Readonly, so the list instance is never replaced; ResetForNewMatch empties it in place,
        /// and any other reference to it stays valid.
        /// </summary>
        public readonly List<GachaReward> PendingGachaRewards = new();

        /// <summary>
        /// Zeroes every round counter, total, money, slot, purchase count and energy, clears every
        /// Has flag and state flag, and empties pending gacha rewards. Identity, color, scene
        /// references, DeadBodyFallVelocity and IsStationaryDummy are left as they were.
        /// </summary>
        public void ResetForNewMatch()
        {
            RoundScore = 0;
            RoundMoneyEarned = 0;
            RoundSupplyMoneyPickups = 0;
            RoundUfoMarks = 0;
            RoundNormalProjectileDirectHits = 0;
            RoundSupplyPlaneKills = 0;
            TotalScore = 0;
            Money = 0;
            SpawnSlot = 0;
            JumpJetPurchaseCount = 0;
            HoverCoilPurchaseCount = 0;
            TargetCompPurchaseCount = 0;
            MissilePurchaseCount = 0;
            NukePurchaseCount = 0;
            NukeMissilePurchaseCount = 0;
            HideNukePurchaseCount = 0;
            DeathDronePurchaseCount = 0;
            JammerDronePurchaseCount = 0;
            MarvPurchaseCount = 0;
            AirStrikePurchaseCount = 0;
            DeathsHeadPurchaseCount = 0;
            RollingMinesPurchaseCount = 0;
            CorbomitePurchaseCount = 0;
            BailoutCorbomiteActive = false;
            ShieldPurchaseCount = 0;
            JumpJetStoredEnergy = 0f;
            MachineGunStoredEnergy = 0f;
            LaserStoredEnergy = 0f;
            ShieldStoredEnergy = 0f;
            DeployedJumpJetEnergy = 0f;
            DeployedMachineGunEnergy = 0f;
            DeployedLaserEnergy = 0f;
            DeployedShieldEnergy = 0f;
            HasJumpJet = false;
            HasHoverCoil = false;
            HasTargetComp = false;
            HasMachineGun = false;
            HasLaser = false;
            HasMissile = false;
            HasNuke = false;
            HasNukeMissile = false;
            HasHideNuke = false;
            HasDeathDrone = false;
            HasJammerDrone = false;
            HasMarv = false;
            HasAirStrike = false;
            HasDeathsHead = false;
            HasRollingMines = false;
            HasCorbomite = false;
            HasShield = false;
            HasWhiteHole = false;
            HasBlackHole = false;
            HasCardboardArmor = false;
            HasTimeBombMySelf = false;
            SurvivedRound = false;
            WasLeaderAtRoundStart = false;
            HoverCoilActive = false;
            TargetCompActive = false;
            ShopReady = false;
            SpawnConfirmed = false;
            UfoCaptured = false;
            UfoAbductedThisRound = false;
            CorbomiteTriggeredThisLife = false;
            IsDisconnected = false;
            RoundAllPlayerKillBonusApplied = false;
            PendingGachaRewards.Clear();
            // Both component references can be null before an actor is attached, and the
            // null-conditional calls skip them in that case.
            TimeBombMySelf?.Clear();
            Health?.ResetHealth();
        }
    }

    /// <summary>
    /// Plain record of one kill: both participants, the points and money awarded, and flags for the
    /// leader, self-destruct and all-player-kill bonus cases.
    /// </summary>
    private sealed class KillEvent
    {
        public ParticipantState Killer;
        public ParticipantState Victim;
        public int AwardedPoints;
        public int AwardedMoney;
        public bool LeaderBonus;
        public bool SelfDestruct;
        public bool AllPlayerKillBonus;
    }

    /// <summary>
    /// Member order differs from ShopItem, so the two enums cannot be converted by casting. For
    /// example, 7 is AirStrike here but RollingMines in ShopItem.
    /// </summary>
    private enum GachaReward
    {
        JumpJet,
        HoverCoil,
        TargetComp,
        MachineGun,
        Missile,
        Nuke,
        Marv,
        AirStrike,
        DeathsHead,
        RollingMines,
        Corbomite,
        Shield,
        NukeMissile,
        HideNuke,
        Laser,
        DeathDrone,
        JammerDrone,
        WhiteHole,
        BlackHole,
        CardboardArmor,
        TimeBombMySelf,
    }

    /// <summary>
    /// Display-only snapshot of a participant, without position, aim, money or score fields.
    /// </summary>
    [System.Serializable]
    public struct HudParticipantState
    {
        public string displayName;
        public Color color;
        public int hp;
        public int maxHp;
        public bool isDead;
        public bool hideHud;
        public float machineGunEnergyNormalized;
        public float laserEnergyNormalized;
        public int missileAmmo;
        public int nukeAmmo;
        public int nukeMissileAmmo;
        public int hideNukeAmmo;
        public int deathDroneAmmo;
        public int jammerDroneAmmo;
        public int marvAmmo;
        public int airStrikeAmmo;
        public int deathsHeadAmmo;
        public int rollingMinesAmmo;
        public int weapon;
        public bool isJetFiring;
        public float jetEnergyNormalized;
        public bool isShieldHeld;
        public float shieldEnergyNormalized;
        public bool isLocal;
    }

    /// <summary>
    /// Flat snapshot of one participant, covering transform, hp, aim, weapon, ammo and energy, item
    /// activity, economy, round statistics and shop or spawn flags. A public struct cannot expose
    /// the private nested enums, so weapon and other kinds are held as ints.
    /// </summary>
    [System.Serializable]
    public struct ParticipantNetworkState
    {
        public string id;
        public float x;
        public float y;
        public float rotationZ;
        public int hp;
        public bool disconnected;
        public float aimAngle;
        public float shotPower;
        public int weapon;
        public float machineGunEnergy;
        public float laserEnergy;
        public int missileAmmo;
        public int nukeAmmo;
        public int nukeMissileAmmo;
        public int hideNukeAmmo;
        public int deathDroneAmmo;
        public int jammerDroneAmmo;
        public int marvAmmo;
        public int airStrikeAmmo;
        public int deathsHeadAmmo;
        public int rollingMinesAmmo;
        public int corbomiteAmmo;
        public bool bailoutCorbomiteActive;
        public int hoverCoilAmmo;
        public bool hoverCoilActive;
        public int targetCompAmmo;
        public bool targetCompActive;
        public bool whiteHoleActive;
        public bool blackHoleActive;
        public bool cardboardArmorActive;
        public bool timeBombMySelfActive;
        public float timeBombMySelfRemainingSeconds;
        public float jetEnergy;
        public bool isJetFiring;
        public float shieldEnergy;
        public bool isShieldHeld;
        public int money;
        public int roundScore;
        public int roundMoneyEarned;
        public int totalScore;
        public bool survivedRound;
        public int normalProjectileDirectHits;
        public int supplyMoneyPickups;
        public int supplyPlaneKills;
        public bool allPlayerKillBonus;
        /// <summary>
        /// Victim ids are carried in one string field, not a list.
        /// </summary>
        public string killedVictimIds;
        public int spawnSlot;
        public bool shopReady;
        public bool spawnConfirmed;
    }

    /// <summary>
    /// Setup is 0, so an int phase field that has not been set reads as Setup; FinalResult is 5.
    /// </summary>
    private enum Phase
    {
        Setup,
        Battle,
        Result,
        Shop,
        SpawnSelect,
        FinalResult
    }

    /// <summary>
    /// Round-wide state as plain values. Phase and RoundAircraftKind are private enums, and a
    /// public field of a private type would not compile, so they are stored here as ints.
    /// </summary>
    [System.Serializable]
    public struct PhaseNetworkState
    {
        public int phase;
        public int currentRound;
        public int totalRounds;
        public float phaseTimer;
        public float battleDropReleaseNetworkTime;
        /// <summary>
        /// Holds a RoundAircraftKind value as an int; the default of 0 maps to None.
        /// </summary>
        public int roundAircraftKind;
        public bool roundAircraftFromRight;
        public bool roundSupplyPlaneDropsRollingMines;
        public int roundUfoEventKind;
        public float roundUfoSatelliteEntryX;
        public int roundAircraftSeed;
        public float roundAircraftSpawnNetworkTime;
        public bool roundSupplyPlaneShotDown;
    }

    /// <summary>
    /// None is 0, so a default PhaseNetworkState means no aircraft this round.
    /// </summary>
    private enum RoundAircraftKind
    {
        None,
        SupplyPlane,
        Ufo
    }

    /// <summary>
    /// Gacha is last, at 12, and has no GachaReward counterpart. ShopItem also lacks DeathsHead's
    /// position from GachaReward: it is 9 here and 8 there.
    /// </summary>
    private enum ShopItem
    {
        JumpJet,
        HoverCoil,
        TargetComp,
        MachineGun,
        Missile,
        Nuke,
        Marv,
        RollingMines,
        AirStrike,
        DeathsHead,
        Corbomite,
        Shield,
        Gacha,
    }
}
