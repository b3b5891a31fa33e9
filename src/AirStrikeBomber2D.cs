/*
 * Flies one air strike bomber across the target, dropping a stream of bombs while within 2.4 units
 * either side of it, and destroys itself past the far end. Configure places start and end points
 * 12 units left and right of the target, at a height set by the lane. It sets a speed of 24 / 4 =
 * 6 units per second along the heading. Each frame Update moves along the heading AngleForX gives
 * for the current x, matches the rotation, runs the drop logic and checks the end. Only a bomber
 * created with the arrival flag plays the arrival sound, once, on first entering the drop zone.
 */
using UnityEngine;

/// <summary>
/// AIR STRIKEで画面左端から右端へ横断し、爆発物を落とす飛行機です。
/// -20度の角度で入り、ビーコン前で水平に戻ったあと24度で退出します。
/// </summary>
[DisallowMultipleComponent]
public sealed class AirStrikeBomber2D : MonoBehaviour
{
    private const float FlightDuration = 4f;
    private const float FirstTurnX = -3.5f;
    private const float ReturnStartX = 7.2f;
    private const float EntryAngle = -20f;
    private const float LevelAngle = 0f;
    private const float ExitAngle = 24f;
    /// <summary>
    /// The drop zone is measured in x from the target, so bombs fall only from target.x - 2.4 to
    /// target.x + 2.4.
    /// </summary>
    private const float DropStartDistance = -2.4f;
    private const float DropEndDistance = 2.4f;
    /// <summary>
    /// The zone lies inside the level segment, where x advances 6 per second, so crossing its 4.8
    /// units takes 0.8 seconds, about ten bombs per bomber.
    /// </summary>
    private const float DropInterval = 0.08f;
    /// <summary>
    /// Lanes -1, 0 and 1 start at heights 4.80, 5.12 and 5.44.
    /// </summary>
    private const float BomberLaneOffset = 0.32f;
    private const float BomberStartDistance = 12f;
    private const float BomberEndDistance = 12f;
    private const float BomberEntryY = 5.12f;
    private const float BomberExitY = 5.05f;
    private const float BombReleaseYOffset = 0.22f;
    /// <summary>
    /// Forward speed along the heading plus a fixed downward speed; in level flight this gives
    /// (2.8, -2.1), a launch speed of 3.5.
    /// </summary>
    private const float BombForwardVelocity = 2.8f;
    private const float BombDownwardVelocity = 2.1f;

    private TankHealth2D owner;
    private Vector2 targetPosition;
    private Vector2 startPosition;
    private Vector2 endPosition;
    private Vector2 pathPosition;
    private float pathSpeed;
    private float laneOffset;
    private float dropTimer;
    private float bombRadius;
    private float bombMass;
    private float bombGravityScale;
    private float bombExplosionRadius;
    private int bombDirectHitDamage;
    private int bombBlastDamage;
    private AudioClip impactSound;
    private float impactSoundVolume;
    private AudioClip directHitSound;
    private float directHitSoundVolume;
    private AudioClip arrivalSound;
    private float arrivalSoundVolume;
    private bool shouldPlayArrivalSound;
    private bool arrivalSoundPlayed;

    /// <summary>
    /// AIR STRIKE爆発物を振る位置から左右画面外まで進むBomberを生成します。
    /// 3機とも前方ビーコン直下を通る3レーンを通過します。
    /// </summary>
    public static AirStrikeBomber2D Spawn(
        Vector2 target,
        int lane,
        TankHealth2D ownerTank,
        float radius,
        float mass,
        float gravityScale,
        float explosionRadius,
        int directHitDamage,
        int blastDamage,
        AudioClip impact,
        float impactVolume,
        AudioClip directHit,
        float directHitVolume,
        AudioClip arrival,
        float arrivalVolume,
        bool playArrivalSound)
    {
        var bomberObject = new GameObject("AIR STRIKE Bomber");
        var bomber = bomberObject.AddComponent<AirStrikeBomber2D>();
        bomber.Configure(target, lane, ownerTank, radius, mass, gravityScale, explosionRadius, directHitDamage, blastDamage,
            impact, impactVolume, directHit, directHitVolume, arrival, arrivalVolume, playArrivalSound);
        return bomber;
    }

    /// <summary>
    /// 補給機用の大きめの半透明シルエットを重ねて同じ飛行機形状の見た目を作ります。
    /// </summary>
    private void Awake()
    {
        var glowObject = new GameObject("AIR STRIKE Bomber Glow");
        glowObject.transform.SetParent(transform, false);
        var glowRenderer = glowObject.AddComponent<SpriteRenderer>();
        glowRenderer.sprite = SupplyPlane2D.SharedPlaneGlowSprite;
        glowRenderer.color = new Color(1f, 1f, 1f, 0.32f);
        glowRenderer.sortingOrder = 76;

        var spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = SupplyPlane2D.SharedPlaneSprite;
        spriteRenderer.sortingOrder = 77;
    }

    /// <summary>
    /// 左端から右端へ進むパスとBomber表示を初期化します。
    /// 視認性を保つため、前後のコルーチンではなくUpdate用のパス状態にします。
    /// </summary>
    private void Configure(Vector2 target, int lane, TankHealth2D ownerTank, float radius, float mass, float gravityScale, float explosionRadius, int directHitDamage, int blastDamage,
        AudioClip impact, float impactVolume,
        AudioClip directHit, float directHitVolume,
        AudioClip arrival, float arrivalVolume,
        bool playArrivalSound)
    {
        targetPosition = target;
        owner = ownerTank;
        // The lane shifts both endpoints vertically; the path's x range is the same for every
        // lane.
        laneOffset = lane * BomberLaneOffset;
        startPosition = new Vector2(target.x - BomberStartDistance, BomberEntryY + laneOffset);
        endPosition = new Vector2(target.x + BomberEndDistance, BomberExitY + laneOffset);
        pathPosition = startPosition;
        // With both distances at 12 the span is 24 and the speed is 6; the 0.1 floor only matters
        // if the span were zero or negative.
        pathSpeed = Mathf.Max(0.1f, (endPosition.x - startPosition.x) / FlightDuration);
        bombRadius = radius;
        bombMass = mass;
        bombGravityScale = gravityScale;
        bombExplosionRadius = explosionRadius;
        bombDirectHitDamage = directHitDamage;
        bombBlastDamage = blastDamage;
        impactSound = impact;
        impactSoundVolume = impactVolume;
        directHitSound = directHit;
        directHitSoundVolume = directHitVolume;
        arrivalSound = arrival;
        arrivalSoundVolume = arrivalVolume;
        shouldPlayArrivalSound = playArrivalSound;
        arrivalSoundPlayed = false;
        transform.position = pathPosition;
        // At the start x the entry blend is at t = 0, so the bomber spawns tilted at -20 degrees.
        transform.rotation = RotationForCurrentX();
    }

    /// <summary>
    /// ビーコンを正面に通過し、左右画面外へ飛んだら削除します。
    /// </summary>
    private void Update()
    {
        // The heading is taken at the current x before the step, a simple per-frame integration,
        // so the path bends gradually with the angle.
        Vector2 direction = DirectionFromAngle(AngleForX(pathPosition.x));
        pathPosition += direction * (pathSpeed * Time.deltaTime);
        transform.position = pathPosition;
        transform.rotation = RotationForCurrentX();
        UpdateBombDrops(direction);
        // Every heading stays between -20 and 24 degrees, where cosine is positive, so x always
        // grows and the end is always reached.
        if (pathPosition.x >= endPosition.x)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// ビーコン付近の前後を通る区間だけ爆発物を投下します。
    /// 下方向へ速度を持たせ、ビーコンへ重ならないようにします。
    /// </summary>
    private void UpdateBombDrops(Vector2 direction)
    {
        float distanceFromTarget = pathPosition.x - targetPosition.x;
        if (distanceFromTarget < DropStartDistance)
        {
            return;
        }

        if (distanceFromTarget > DropEndDistance)
        {
            return;
        }

        // Called on every frame inside the zone; PlayArrivalSoundIfNeeded latches itself so the
        // sound plays once.
        PlayArrivalSoundIfNeeded();

        // The timer only advances inside the zone and keeps its remainder, so spacing stays even
        // across frames.
        dropTimer += Time.deltaTime;
        // A long frame can release several bombs at once, all from the same position.
        while (dropTimer >= DropInterval)
        {
            dropTimer -= DropInterval;
            // Released 0.22 below the bomber so the bomb starts clear of the plane.
            Vector2 bombPosition = pathPosition + Vector2.down * BombReleaseYOffset;
            Vector2 bombVelocity = direction.normalized * BombForwardVelocity + Vector2.down * BombDownwardVelocity;
            AirStrikeBomb2D.Spawn(
                bombPosition,
                bombVelocity,
                owner,
                bombRadius,
                bombMass,
                bombGravityScale,
                bombExplosionRadius,
                bombDirectHitDamage,
                bombBlastDamage,
                impactSound,
                impactSoundVolume,
                directHitSound,
                directHitSoundVolume);
        }
    }

    /// <summary>
    /// 複数Bomberの中から1機だけが、投下開始の瞬間に着弾音を鳴らします。
    /// ビーコン消滅後の3回鳴りを防ぎ、高速移動の反復音も抑えます。
    /// </summary>
    private void PlayArrivalSoundIfNeeded()
    {
        if (!shouldPlayArrivalSound || arrivalSoundPlayed)
        {
            return;
        }

        arrivalSoundPlayed = true;
        // Played at the target position, not at the bomber, so the sound comes from the marked
        // spot.
        BattleSoundEffect2D.PlayOneShot(arrivalSound, targetPosition, arrivalSoundVolume, 1f);
    }

    /// <summary>
    /// Bomberの水平進行距離から飛行角を選びます。
    /// 入るときは下降角から徐々に水平へ戻し、中盤だけ水平にし、抜けるときは徐々に機首を上げます。
    /// </summary>
    private float AngleForX(float x)
    {
        // Example with target x = 0: from -12 to -3.5 the angle eases from -20 to 0, it stays
        // level to 7.2, then eases from 0 to 24 by x = 12.
        float firstTurnX = targetPosition.x + FirstTurnX;
        float returnStartX = targetPosition.x + ReturnStartX;
        if (x <= firstTurnX)
        {
            float t = Mathf.InverseLerp(startPosition.x, firstTurnX, x);
            // Example: at x = -7.75, t = 0.5, the eased value is 0.5, and the angle is -10
            // degrees.
            return Mathf.Lerp(EntryAngle, LevelAngle, SmoothAngleT(t));
        }

        if (x < returnStartX)
        {
            return LevelAngle;
        }

        if (x < endPosition.x)
        {
            float t = Mathf.InverseLerp(returnStartX, endPosition.x, x);
            return Mathf.Lerp(LevelAngle, ExitAngle, SmoothAngleT(t));
        }

        // Reached only when x is already at or past the end, on the frame the bomber is destroyed.
        return ExitAngle;
    }

    /// <summary>
    /// AIR STRIKE Bomberの進行方向とスプライト表示方向を一致させます。
    /// </summary>
    private Quaternion RotationForCurrentX()
    {
        return Quaternion.Euler(0f, 0f, AngleForX(pathPosition.x));
    }

    /// <summary>
    /// 度数法の移動角から正規化済み方向ベクトルを作ります。
    /// </summary>
    private static Vector2 DirectionFromAngle(float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        // Cosine and sine of one angle give a vector of length 1, so pathSpeed alone sets the
        // distance moved.
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    /// <summary>
    /// 角度遷移を開始と終了で滑らかにする3次エルミート補間です。
    /// </summary>
    private static float SmoothAngleT(float t)
    {
        t = Mathf.Clamp01(t);
        // Example: t = 0.25 gives 0.0625 × 2.5 = 0.15625, so the turn starts slowly and speeds up
        // toward the middle.
        return t * t * (3f - 2f * t);
    }
}
