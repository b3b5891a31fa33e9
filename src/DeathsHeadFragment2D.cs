/*
 * Runs a cluster shell that bursts into many small fragments, and the fragments' explosions. The
 * shell splits once it stops rising, or at once if launched level or downward. Each fragment moves
 * itself under scaled gravity, circle-casts along every step for tanks or terrain, and hands its
 * explosion to a shared static queue before going back to the pool. The queue lives on a host
 * object it creates when first needed. It handles at most two impacts per frame, doing sound,
 * blast damage and effects, and it collects terrain carves so they go to the terrain in a single
 * call. Damage and carving are first offered to OnlineBattleSession when an owner participant id
 * is set, and are applied locally only if that report is refused.
 */
using System.Collections.Generic;
using UnityEngine;
[DisallowMultipleComponent]
public sealed class DeathsHeadFragment2D:MonoBehaviour
{
    /// <summary>
    /// A fragment whose next position is at or below this height detonates where its path crosses
    /// it. That detonation plays no sound, spawns no smoke and carves no terrain.
    /// </summary>
    private const float AttackDetonationMinY=-6f;
    /// <summary>
    /// One static buffer shared by every fragment, and each cast overwrites it before it is read. A
    /// cast sees at most 16 hits.
    /// </summary>
    private static readonly RaycastHit2D[] hitBuffer=new RaycastHit2D[16];
    private TankHealth2D ownerTank;
    private string ownerParticipantId="";
    private Vector2 velocity;
    /// <summary>
    /// These defaults are replaced by Configure, which also clamps the radii to at least 0.01.
    /// </summary>
    private float radius=0.08f,craterRadius=1.13f,explosionRadius=1.13f,gravityScale=1.3f;
    private int directHitDamage=90,blastDamage=40;
    private bool emitSmoke;
    private AudioClip impactSound,directHitSound;
    private float impactSoundVolume=1,directHitSoundVolume=1;
    private float aliveTime,smokeTimer;
    private Vector2 lastSmokePosition;
    /// <summary>
    /// exploded stops FixedUpdate and makes Explode run only once per flight.
    /// </summary>
    private bool smokePathInitialized,exploded;

    public string OwnerParticipantId=>ownerParticipantId;

    /// <summary>
    /// Resets all per-flight state, because a pooled instance may be reused. A null participant id
    /// becomes empty, and negative damage becomes 0.
    /// </summary>
    public void Configure(TankHealth2D ownerTank,string ownerParticipantId,Vector2 initialVelocity,float radius,float craterRadius,float explosionRadius,float gravityScale,int directHitDamage,int blastDamage,bool emitSmoke,AudioClip impactSound,float impactSoundVolume,AudioClip directHitSound,float directHitSoundVolume)
    {
        this.ownerTank=ownerTank;
        this.ownerParticipantId=ownerParticipantId??"";
        velocity=initialVelocity;
        this.radius=Mathf.Max(0.01f,radius);
        this.craterRadius=Mathf.Max(0.01f,craterRadius);
        this.explosionRadius=Mathf.Max(0.01f,explosionRadius);
        this.gravityScale=gravityScale;
        this.directHitDamage=Mathf.Max(0,directHitDamage);
        this.blastDamage=Mathf.Max(0,blastDamage);
        this.emitSmoke=emitSmoke;
        this.impactSound=impactSound;
        this.impactSoundVolume=impactSoundVolume;
        this.directHitSound=directHitSound;
        this.directHitSoundVolume=directHitSoundVolume;
        aliveTime=0;
        smokeTimer=0;
        lastSmokePosition=transform.position;
        smokePathInitialized=false;
        exploded=false;
    }

    /// <summary>
    /// Returns the fragment to the pool without queuing any impact.
    /// </summary>
    public void DespawnImmediate()
    {
        Despawn();
    }

    private void FixedUpdate()
    {
        if(exploded)return;
        // The lifetime is capped at 20 seconds of fixed time, after which the fragment despawns
        // silently.
        aliveTime+=Time.fixedDeltaTime;
        if(aliveTime>20f)
        {
            Despawn();
            return;
        }

        Vector2 from=transform.position;
        // Velocity is updated before position. For example, with gravity (0,-9.81), scale 1.3 and
        // a step of 0.02, the y velocity drops by about 0.255 each step.
        velocity+=Physics2D.gravity*gravityScale*Time.fixedDeltaTime;
        Vector2 to=from+velocity*Time.fixedDeltaTime;
        // The floor check comes before the hit test, so crossing the floor during a step wins over
        // any hit along that same segment.
        if(to.y<=AttackDetonationMinY)
        {
            Explode(ClampToDetonationY(from,to),null,false,false,true,true);
            return;
        }
        if(TryFindHit(from,to,out var hit,out var hitTank))
        {
            if(hitTank!=null)
            {
                // Direct damage is applied here. The struck tank is passed as the ignored tank so
                // the blast from the same impact does not hit it again.
                ApplyDamage(hitTank,directHitDamage);
                Explode(hit.point,hitTank,true,false);
            }
            else Explode(hit.point,null,false,true);
            return;
        }

        // The transform moves only when nothing was hit, so an exploding fragment stays at its
        // last position.
        transform.position=to;
        EmitSmokeIfNeeded(from,to);
    }

    /// <summary>
    /// Finds where the step segment crosses the floor height. For example, from y=-5 to y=-7 gives
    /// t=0.5, which is the midpoint. A near-flat step just drops to the floor at to.x.
    /// </summary>
    private static Vector2 ClampToDetonationY(Vector2 from,Vector2 to)
    {
        float deltaY=to.y-from.y;
        if(Mathf.Abs(deltaY)<=0.0001f)return new Vector2(to.x,AttackDetonationMinY);
        float t=Mathf.Clamp01((AttackDetonationMinY-from.y)/deltaY);
        return Vector2.Lerp(from,to,t);
    }

    /// <summary>
    /// Chooses the nearest acceptable hit along this step. It skips the owner, dead tanks, tank
    /// colliders that are not hit colliders, and tanks whose shield blocks projectiles. Colliders
    /// that belong to no tank count only if they are terrain. A zero-length step reports no hit.
    /// </summary>
    private bool TryFindHit(Vector2 from,Vector2 to,out RaycastHit2D bestHit,out TankHealth2D hitTank)
    {
        Vector2 movement=to-from;
        float distance=movement.magnitude;
        bestHit=default;
        hitTank=null;
        if(distance<=0.0001f)return false;

        int count=Physics2D.CircleCast(from,radius,movement/distance,new ContactFilter2D().NoFilter(),hitBuffer,distance);
        float bestDistance=float.MaxValue;
        for(int i=0;i<count;i++)
        {
            RaycastHit2D candidate=hitBuffer[i];
            Collider2D hitCollider=candidate.collider;
            // Colliders inside any TerrainProjectile2D hierarchy are passed through.
            if(hitCollider==null||ShouldIgnoreCollider(hitCollider))continue;
            TankHealth2D candidateTank=hitCollider.GetComponentInParent<TankHealth2D>();
            if(candidateTank!=null)
            {
                // A skipped tank does not stop the cast, so the fragment can fly past it.
                if(candidateTank==ownerTank||candidateTank.IsDead||!IsTankHitCollider(hitCollider,candidateTank)||ShouldDeferDirectHitToShield(candidateTank))continue;
            }
            else if(!IsTerrainCollider(hitCollider))continue;
            // Results are not assumed to be sorted, so the minimum distance is kept by hand. On a
            // tie, the earlier candidate wins.
            if(candidate.distance>=bestDistance)continue;
            bestDistance=candidate.distance;
            bestHit=candidate;
            hitTank=candidateTank;
        }
        return bestDistance<float.MaxValue;
    }

    private bool ShouldIgnoreCollider(Collider2D hitCollider)
    {
        return hitCollider.GetComponentInParent<TerrainProjectile2D>()!=null;
    }

    private bool IsTerrainCollider(Collider2D hitCollider)
    {
        return hitCollider.GetComponentInParent<TerrainDamageReceiver2D>()!=null||hitCollider.GetComponentInParent<BottomGround2D>()!=null;
    }

    /// <summary>
    /// A collider counts as a hit only if it is the Collider2D on the tank's own object, or it sits
    /// under an active CardboardArmor2D whose object carries this same tank.
    /// </summary>
    private bool IsTankHitCollider(Collider2D candidate,TankHealth2D tank)
    {
        Collider2D tankCollider=tank!=null?tank.GetComponent<Collider2D>():null;
        if(candidate==null||tank==null)return false;
        if(candidate==tankCollider)return true;
        CardboardArmor2D armor=candidate.GetComponentInParent<CardboardArmor2D>();
        return armor!=null&&armor.IsActive&&armor.GetComponent<TankHealth2D>()==tank;
    }

    private bool ShouldDeferDirectHitToShield(TankHealth2D tank)
    {
        PlayerShield2D playerShield=tank!=null?tank.GetComponent<PlayerShield2D>():null;
        return playerShield!=null&&playerShield.BlocksProjectiles;
    }

    private void Explode(Vector2 position,TankHealth2D ignoredTank,bool directHit,bool shouldCarveTerrain)
    {
        Explode(position,ignoredTank,directHit,shouldCarveTerrain,false,false);
    }

    /// <summary>
    /// The shared flag makes a repeated call do nothing. The impact clip becomes the direct-hit
    /// clip only for direct hits when that clip is set. The per-tank blast clip is the direct-hit
    /// clip whenever it exists, and the impact clip otherwise. The fragment despawns right away,
    /// and its effects run later when the queue drains.
    /// </summary>
    private void Explode(Vector2 position,TankHealth2D ignoredTank,bool directHit,bool shouldCarveTerrain,bool suppressSound,bool suppressSmoke)
    {
        if(exploded)return;
        exploded=true;
        DeathsHeadImpactQueue2D.Enqueue(ownerTank,ownerParticipantId,position,craterRadius,explosionRadius,blastDamage,ignoredTank,shouldCarveTerrain,directHit&&directHitSound!=null?directHitSound:impactSound,directHit&&directHitSound!=null?directHitSoundVolume:impactSoundVolume,directHitSound!=null?directHitSound:impactSound,directHitSound!=null?directHitSoundVolume:impactSoundVolume,!suppressSound,!suppressSmoke);
        Despawn();
    }

    private void ApplyDamage(TankHealth2D tank,int damage)
    {
        // If an online owner id is set and the session accepts the report, no local damage is
        // applied.
        if(!string.IsNullOrEmpty(ownerParticipantId)&&OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId,tank,damage))return;
        tank.TakeDamage(damage,ownerTank);
    }

    /// <summary>
    /// Places trail puffs 0.085 units apart from the last puff, at most 4 per step. For example, a
    /// 0.3 gap gives 3 puffs at 0.085, 0.17 and 0.255. The remaining 0.045 carries over because the
    /// anchor moves only to the last puff. When the fragment moves slower than the spacing, one
    /// puff is placed every 0.055 seconds at the new position.
    /// </summary>
    private void EmitSmokeIfNeeded(Vector2 currentPosition,Vector2 nextPosition)
    {
        if(!emitSmoke)return;
        if(!smokePathInitialized)
        {
            lastSmokePosition=currentPosition;
            smokePathInitialized=true;
        }

        const float spacing=0.085f;
        Vector2 delta=nextPosition-lastSmokePosition;
        float distance=delta.magnitude;
        if(distance>=spacing)
        {
            Vector2 direction=delta/distance;
            int steps=Mathf.Clamp(Mathf.FloorToInt(distance/spacing),1,4);
            float traveled=0;
            for(int i=0;i<steps;i++)
            {
                traveled+=spacing;
                if(traveled>distance)break;
                SmokeEffect2D.SpawnProjectileTrail(lastSmokePosition+direction*traveled,0.06f,1);
            }
            // The anchor snaps to the step end only when puffs covered the whole gap, so any
            // leftover distance counts toward the next step.
            lastSmokePosition=traveled>=distance?nextPosition:lastSmokePosition+direction*traveled;
            smokeTimer=0;
            return;
        }

        smokeTimer+=Time.fixedDeltaTime;
        if(smokeTimer<0.055f)return;
        smokeTimer=0;
        lastSmokePosition=nextPosition;
        SmokeEffect2D.SpawnProjectileTrail(nextPosition,0.06f,1);
    }

    private void Despawn()
    {
        // Objects that the pool does not take back are destroyed.
        if(!PooledProjectile2D.Return(gameObject))Destroy(gameObject);
    }
}

/// <summary>
/// A static queue of fragment impacts, processed by one self-created host. All of its buffers are
/// static and shared.
/// </summary>
public sealed class DeathsHeadImpactQueue2D:MonoBehaviour
{
    /// <summary>
    /// Spreads a burst across frames. For example, 40 impacts queued together drain over 20 frames.
    /// </summary>
    private const int MaxImpactsPerFrame=2;
    /// <summary>
    /// damagedTanks lets a tank take blast damage at most once per impact. A single blast overlap
    /// sees at most 32 colliders.
    /// </summary>
    private static readonly Queue<ImpactRequest> pendingImpacts=new Queue<ImpactRequest>(); private static readonly HashSet<TankHealth2D> damagedTanks=new HashSet<TankHealth2D>(); private static readonly Collider2D[] blastHitBuffer=new Collider2D[32];
    private static readonly List<Vector2> carvePositions=new List<Vector2>(MaxImpactsPerFrame);
    private static readonly List<float> carveRadii=new List<float>(MaxImpactsPerFrame);
    private static DeathsHeadImpactQueue2D instance;
    /// <summary>
    /// Filled by the first flush that finds a terrain, and searched again while it is still null.
    /// </summary>
    private static DestructibleTerrain2D cachedTerrain;

    private struct ImpactRequest
    {
        public TankHealth2D OwnerTank;
        public string OwnerParticipantId;
        public Vector2 Position;
        public float CraterRadius;
        public float ExplosionRadius;
        public int BlastDamage;
        public TankHealth2D IgnoredTank;
        public bool ShouldCarveTerrain;
        public AudioClip Sound;
        public float SoundVolume;
        public AudioClip DirectHitSound;
        public float DirectHitSoundVolume;
        public bool PlaySound;
        public bool SpawnSmoke;
    }

    /// <summary>
    /// Creates the host on first use. A null participant id is stored as empty, and negative blast
    /// damage is stored as 0.
    /// </summary>
    public static void Enqueue(TankHealth2D ownerTank,string ownerParticipantId,Vector2 position,float craterRadius,float explosionRadius,int blastDamage,TankHealth2D ignoredTank,bool shouldCarveTerrain,AudioClip sound,float soundVolume,AudioClip directHitSound,float directHitSoundVolume,bool playSound,bool spawnSmoke)
    {
        EnsureInstance();
        pendingImpacts.Enqueue(new ImpactRequest{OwnerTank=ownerTank,OwnerParticipantId=ownerParticipantId??"",Position=position,CraterRadius=craterRadius,ExplosionRadius=explosionRadius,BlastDamage=Mathf.Max(0,blastDamage),IgnoredTank=ignoredTank,ShouldCarveTerrain=shouldCarveTerrain,Sound=sound,SoundVolume=soundVolume,DirectHitSound=directHitSound,DirectHitSoundVolume=directHitSoundVolume,PlaySound=playSound,SpawnSmoke=spawnSmoke});
    }

    /// <summary>
    /// Drops pending impacts without running them, and leaves the host in place.
    /// </summary>
    public static void Clear()
    {
        pendingImpacts.Clear();
        carvePositions.Clear();
        carveRadii.Clear();
    }

    private static void EnsureInstance()
    {
        // Unity's null test treats a destroyed host as missing, so a new host is created in that
        // case.
        if(instance)return;
        GameObject host=new GameObject("DeathsHeadImpactQueue2D");
        instance=host.AddComponent<DeathsHeadImpactQueue2D>();
    }

    /// <summary>
    /// Takes up to two impacts and gathers their carves, then sends them in one batch. For example,
    /// 5 pending impacts are handled 2, 2 and then 1 over three frames.
    /// </summary>
    private void Update()
    {
        int count=Mathf.Min(MaxImpactsPerFrame,pendingImpacts.Count);
        carvePositions.Clear();
        carveRadii.Clear();
        for(int i=0;i<count;i++)ProcessImpact(pendingImpacts.Dequeue());
        FlushTerrainCarves();
    }

    /// <summary>
    /// Runs in this order: record the crater, play the impact sound, deal blast damage, spawn the
    /// explosion effect, then spawn smoke if requested.
    /// </summary>
    private static void ProcessImpact(ImpactRequest impact)
    {
        if(impact.ShouldCarveTerrain)
        {
            QueueTerrainCarve(impact.OwnerParticipantId,impact.Position,impact.CraterRadius);
        }
        if(impact.PlaySound)BattleSoundEffect2D.PlayOneShot(impact.Sound,impact.Position,impact.SoundVolume,1f);
        DealBlastDamage(impact);
        TankExplosionEffect2D.Spawn(impact.Position,impact.ExplosionRadius);
        if(impact.SpawnSmoke)SmokeEffect2D.SpawnImpact(impact.Position,impact.ExplosionRadius);
    }

    /// <summary>
    /// Only IgnoredTank, dead tanks and non-hit colliders are skipped. A tank reached through both
    /// its body and its armor is damaged once.
    /// </summary>
    private static void DealBlastDamage(ImpactRequest impact)
    {
        int count=Physics2D.OverlapCircle(impact.Position,impact.ExplosionRadius,new ContactFilter2D().NoFilter(),blastHitBuffer);
        damagedTanks.Clear();
        for(int i=0;i<count;i++)
        {
            Collider2D hit=blastHitBuffer[i];
            TankHealth2D tank=hit.GetComponentInParent<TankHealth2D>();
            if(tank==null||tank==impact.IgnoredTank||tank.IsDead||!IsTankHitCollider(hit,tank)||!damagedTanks.Add(tank))continue;
            if(impact.PlaySound)PlayBlastHitSound(impact,hit);
            ApplyDamage(impact.OwnerParticipantId,impact.OwnerTank,tank,impact.BlastDamage);
        }
    }

    private static void PlayBlastHitSound(ImpactRequest impact,Collider2D hit)
    {
        // The hit sound plays at the point on the struck collider nearest the blast centre.
        Vector2 soundPosition=hit!=null?hit.ClosestPoint(impact.Position):impact.Position;
        BattleSoundEffect2D.PlayOneShot(impact.DirectHitSound,soundPosition,impact.DirectHitSoundVolume,1f);
    }

    private static void ApplyDamage(string ownerParticipantId,TankHealth2D ownerTank,TankHealth2D tank,int damage)
    {
        if(!string.IsNullOrEmpty(ownerParticipantId)&&OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId,tank,damage))return;
        tank.TakeDamage(damage,ownerTank);
    }

    private static void QueueTerrainCarve(string ownerParticipantId,Vector2 position,float radius)
    {
        // An accepted online report replaces the local carve.
        if(!string.IsNullOrEmpty(ownerParticipantId)&&OnlineBattleSession.TryReportProjectileTerrainCarve(ownerParticipantId,position,radius))return;
        carvePositions.Add(position);
        carveRadii.Add(radius);
    }

    private static void FlushTerrainCarves()
    {
        if(carvePositions.Count<=0)return;
        if(cachedTerrain==null)cachedTerrain=FindFirstObjectByType<DestructibleTerrain2D>();
        // If no terrain exists, the collected carves are simply dropped when the next Update
        // clears the lists.
        cachedTerrain?.CarveCircles(carvePositions,carveRadii);
    }

    /// <summary>
    /// Uses the same rule as the fragment's check: the tank's own collider, or active armor on that
    /// tank.
    /// </summary>
    private static bool IsTankHitCollider(Collider2D candidate,TankHealth2D tank)
    {
        if(candidate==null||tank==null)return false;
        Collider2D tankCollider=tank.GetComponent<Collider2D>();
        if(candidate==tankCollider)return true;
        CardboardArmor2D armor=candidate.GetComponentInParent<CardboardArmor2D>();
        return armor!=null&&armor.IsActive&&armor.GetComponent<TankHealth2D>()==tank;
    }
}

/// <summary>
/// The shell that splits into fragments, either at the top of its arc or right after launch.
/// </summary>
[DisallowMultipleComponent]
public class DeathsHeadProjectile2D:MonoBehaviour
{
    /// <summary>
    /// One sprite, built once and shared by every fragment.
    /// </summary>
    private static Sprite childSprite;
    private TankHealth2D ownerTank;
    private string ownerParticipantId="";
    private int childCount=40;
    private float childRadius=0.08f;
    private float childCraterRadius=1.13f;
    private float childExplosionRadius=1.13f;
    private float childGravityScale=1.3f;
    private float childSpeed=7f;
    private int directHitDamage=90;
    private int blastDamage=40;
    private Vector2 launchDirection=Vector2.right;
    private AudioClip impactSound;
    private AudioClip directHitSound;
    private float impactSoundVolume=1f;
    private float directHitSoundVolume=1f;
    private Rigidbody2D body;
    private TerrainProjectile2D terrainProjectile;
    private bool split,wasRising,splitImmediately;

    /// <summary>
    /// Clamps all settings. A direction shorter than about 0.03 falls back to right. A direction
    /// that is not upward sets splitImmediately. enabled is switched back on because a previous
    /// Split turned it off.
    /// </summary>
    public void Configure(TankHealth2D ownerTank,string ownerParticipantId,int firstChildSyncId,int childCount,float childRadius,float childMass,float childCraterRadius,float childExplosionRadius,float childGravityScale,float childSpeed,int directHitDamage,int blastDamage,Vector2 launchDirection,AudioClip impactSound,float impactSoundVolume,AudioClip directHitSound,float directHitSoundVolume)
    {
        this.ownerTank=ownerTank;
        this.ownerParticipantId=ownerParticipantId??"";
        this.childCount=Mathf.Max(1,childCount);
        this.childRadius=Mathf.Max(0.01f,childRadius);
        this.childCraterRadius=Mathf.Max(0.01f,childCraterRadius);
        this.childExplosionRadius=Mathf.Max(0.01f,childExplosionRadius);
        this.childGravityScale=childGravityScale;
        this.childSpeed=Mathf.Max(1f,childSpeed);
        this.directHitDamage=Mathf.Max(0,directHitDamage);
        this.blastDamage=Mathf.Max(0,blastDamage);
        this.launchDirection=launchDirection.sqrMagnitude>0.001f?launchDirection.normalized:Vector2.right;
        splitImmediately=this.launchDirection.y<=0f;
        this.impactSound=impactSound;
        this.impactSoundVolume=impactSoundVolume;
        this.directHitSound=directHitSound;
        this.directHitSoundVolume=directHitSoundVolume;
        body=GetComponent<Rigidbody2D>();
        terrainProjectile=GetComponent<TerrainProjectile2D>();
        split=false;
        wasRising=body==null||body.linearVelocity.y>0f;
        // Forcing this flag to true lets the first non-rising FixedUpdate split the shell even if
        // Start has not done it.
        if(splitImmediately)wasRising=true;
        enabled=true;
    }

    private void Awake()
    {
        body=GetComponent<Rigidbody2D>();
        terrainProjectile=GetComponent<TerrainProjectile2D>();
        wasRising=body==null||body.linearVelocity.y>0f;
    }

    private void Start()
    {
        // Start runs once per component, so a reused pooled shell relies on FixedUpdate instead.
        if(splitImmediately&&!split)Split();
    }

    /// <summary>
    /// Splits on the first fixed step where vertical speed is at or below 0.02 after the shell has
    /// been rising.
    /// </summary>
    private void FixedUpdate()
    {
        if(split)return;
        if(body==null)body=GetComponent<Rigidbody2D>();
        if(body==null)return;
        Vector2 currentVelocity=GetCurrentVelocity();
        if(currentVelocity.y>0.02f)
        {
            wasRising=true;
            return;
        }
        if(!wasRising)return;
        Split();
    }

    private void Split()
    {
        split=true;
        Vector2 origin=transform.position;
        Vector2 parentVelocity=GetCurrentVelocity();
        // Children move at least as fast as childSpeed, the parent's speed and 1.
        float speed=Mathf.Max(1f,Mathf.Max(parentVelocity.magnitude,childSpeed));
        Vector2 baseDirection=launchDirection.sqrMagnitude>0.001f?launchDirection.normalized:Vector2.right;
        // An upward aim is flattened to a y of 0.04 before renormalizing, so the fan opens nearly
        // horizontally.
        if(baseDirection.y>0.04f)baseDirection=new Vector2(baseDirection.x,0.04f).normalized;
        // This is the base direction rotated 90 degrees counterclockwise.
        Vector2 lateral=new Vector2(-baseDirection.y,baseDirection.x);
        for(int i=0;i<childCount;i++)
        {
            // Maps i evenly onto the range -1 to 1. The 0.72 power on the next line pushes
            // children toward the edges. For example, with 40 children, i=0 gives -1 and i=20
            // gives about 0.026.
            float spread=childCount<=1?0f:i/(float)(childCount-1)*2f-1f;
            float pattern=Mathf.Sign(spread)*Mathf.Pow(Mathf.Abs(spread),0.72f);
            // Reorders the children by i*17 modulo childCount. For example, with 40 children, i=1
            // gives 17/39, about 0.436, and i=3 gives 11/39, about 0.282.
            float columnFraction=(i*17%childCount)/(float)Mathf.Max(1,childCount-1);
            float lateralSpeed=(columnFraction-0.5f)*0.128f;
            // i*11%9-4 ranges from -4 to 4, so the forward factor ranges from -0.02 to 0.94. i=0
            // gets -0.02, which drifts it slightly backward.
            float forwardVariance=(i*11%9-4)*0.12f;
            float forwardSpeed=speed*(0.46f+forwardVariance);
            float pitch=pattern*speed*0.1536f+lateralSpeed;
            // Goes from a slight rise to a strong drop across the scrambled order, with a jitter
            // of ±0.12, and is capped at 0.06.
            float upward=Mathf.Lerp(0.04f,-1.9f,columnFraction)+(i%5-2)*0.06f;
            upward=Mathf.Min(0.06f,upward);
            Vector2 childVelocity=baseDirection*forwardSpeed+lateral*pitch+Vector2.up*upward;
            SpawnChild(origin,childVelocity,i);
        }
        // Stops FixedUpdate. The shell object itself is not despawned here.
        enabled=false;
    }

    private Vector2 GetCurrentVelocity()
    {
        // A TerrainProjectile2D's visual velocity takes priority over the Rigidbody2D velocity.
        if(terrainProjectile!=null)return terrainProjectile.CurrentVisualVelocity;
        return body!=null?body.linearVelocity:Vector2.zero;
    }

    private void SpawnChild(Vector2 position,Vector2 velocity,int index)
    {
        GameObject child=PooledProjectile2D.Rent("deaths-head-fragment","DEATH'S HEAD Fragment",position,Quaternion.identity);
        SpriteRenderer renderer=GetOrAddComponent<SpriteRenderer>(child);
        renderer.sprite=CreateChildSprite();
        renderer.color=Color.white;
        renderer.sortingOrder=10;
        // The sprite is 1 unit wide (16 px at 16 px per unit), so the fragment is drawn 1.2 ×
        // radius wide. For example, a radius of 0.08 gives about 0.096.
        child.transform.localScale=Vector3.one*childRadius*1.2f;
        DeathsHeadFragment2D fragment=GetOrAddComponent<DeathsHeadFragment2D>(child);
        // Only even-indexed children leave a smoke trail.
        fragment.Configure(ownerTank,ownerParticipantId,velocity,childRadius,childCraterRadius,childExplosionRadius,
            childGravityScale,directHitDamage,blastDamage,index%2==0,impactSound,impactSoundVolume,directHitSound,directHitSoundVolume);
    }

    private static T GetOrAddComponent<T>(GameObject target) where T:Component
    {
        // Reuses components already on pooled objects instead of adding duplicates.
        return target.TryGetComponent(out T component)?component:target.AddComponent<T>();
    }

    private static Sprite CreateChildSprite()
    {
        if(childSprite!=null)return childSprite;
        // Builds a 16×16 point-filtered disc of radius 7.5. The two rectangles are white, the rest
        // of the disc is blue, and the area outside the disc is clear.
        Texture2D texture=new Texture2D(16,16,TextureFormat.RGBA32,false){filterMode=FilterMode.Point};
        Vector2 center=new Vector2(7.5f,7.5f);
        for(int y=0;y<texture.height;y++)
        for(int x=0;x<texture.width;x++)
        {
            bool ball=Vector2.Distance(new Vector2(x,y),center)<=7.5f;
            bool skull=(x>=5&&x<=10&&y>=5&&y<=10)||(x>=6&&x<=9&&y>=2&&y<=4);
            texture.SetPixel(x,y,ball?(skull?Color.white:new Color(0.58f,0.72f,1f,1f)):Color.clear);
        }
        texture.Apply();
        childSprite=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(0.5f,0.5f),texture.width);
        return childSprite;
    }
}
