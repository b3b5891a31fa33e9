/*
 * Marks an air strike target with a blinking red crosshair, then launches three bombers at it and
 * removes itself. Spawn creates the object, Awake adds the renderer, and Configure stores the bomb
 * and sound settings before starting StrikeRoutine. Update toggles visibility while the routine
 * waits. The routine then spawns bombers in lanes -1, 0 and 1, spaced 0.22 seconds apart, and only
 * the first bomber may play the arrival sound.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// AIR STRIKE が着弾して爆発物投下を始めるビーコンです。
/// 約2秒点滅してから、3機のBomberが順番に降下ボムを落とします。
/// </summary>
[DisallowMultipleComponent]
public sealed class AirStrikeBeacon2D : MonoBehaviour
{
    /// <summary>
    /// Seconds of blinking before StrikeRoutine spawns the first bomber.
    /// </summary>
    private const float BeaconDuration = 2f;
    /// <summary>
    /// Seconds per visibility toggle, so one on-off cycle takes 0.36 seconds and about five and a
    /// half cycles fit into BeaconDuration.
    /// </summary>
    private const float BlinkInterval = 0.18f;
    private const int BomberCount = 3;
    /// <summary>
    /// Shared by every beacon: BeaconSprite builds it on first use, and later beacons reuse the
    /// same texture.
    /// </summary>
    private static Sprite beaconSprite;

    private Vector2 targetPosition;
    private TankHealth2D owner;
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
    private SpriteRenderer spriteRenderer;
    private float blinkTimer;

    /// <summary>
    /// 指定座標にAIR STRIKEの点滅ビーコンを生成します。
    /// </summary>
    public static void Spawn(Vector2 position, TankHealth2D ownerTank,
        float radius, float mass, float gravityScale, float explosionRadius, int directHitDamage, int blastDamage,
        AudioClip impact, float impactVolume,
        AudioClip directHit, float directHitVolume,
        AudioClip arrival, float arrivalVolume)
    {
        var beaconObject = new GameObject("AIR STRIKE Beacon");
        beaconObject.transform.position = position;
        // AddComponent runs Awake at once, so spriteRenderer exists before Configure starts the
        // coroutine and before the first Update reads it.
        var beacon = beaconObject.AddComponent<AirStrikeBeacon2D>();
        beacon.Configure(position, ownerTank, radius, mass, gravityScale, explosionRadius, directHitDamage, blastDamage,
            impact, impactVolume, directHit, directHitVolume, arrival, arrivalVolume);
    }

    /// <summary>
    /// ビーコンの見た目を初期化します。
    /// </summary>
    private void Awake()
    {
        spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = BeaconSprite();
        spriteRenderer.color = new Color(1f, 0.15f, 0.08f, 0.9f);
        spriteRenderer.sortingOrder = 75;
        // The 16-pixel sprite at 16 pixels per unit is one unit wide, so this scale draws it 0.875
        // units across.
        transform.localScale = Vector3.one * 0.875f;
    }

    /// <summary>
    /// 爆発物設定を保持し、投下までの流れを開始します。
    /// </summary>
    private void Configure(Vector2 position, TankHealth2D ownerTank, float radius, float mass, float gravityScale, float explosionRadius, int directHitDamage, int blastDamage,
        AudioClip impact, float impactVolume,
        AudioClip directHit, float directHitVolume,
        AudioClip arrival, float arrivalVolume)
    {
        targetPosition = position;
        owner = ownerTank;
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
        // Started last because the routine reads these stored settings once its first wait ends.
        StartCoroutine(StrikeRoutine());
    }

    /// <summary>
    /// 赤いビーコンを明滅表示します。
    /// </summary>
    private void Update()
    {
        blinkTimer += Time.deltaTime;
        if (blinkTimer >= BlinkInterval)
        {
            // Subtracting keeps the leftover time so the rhythm does not drift; a very long frame
            // still toggles only once.
            blinkTimer -= BlinkInterval;
            spriteRenderer.enabled = !spriteRenderer.enabled;
        }
    }

    /// <summary>
    /// 約2秒後にBomberを順番に生成し、ビーコンを削除します。
    /// </summary>
    private IEnumerator StrikeRoutine()
    {
        yield return new WaitForSeconds(BeaconDuration);
        // Hides the beacon before the first bomber appears and stops Update's blinking, so it
        // stays hidden during the spawn loop; the coroutine runs on.
        spriteRenderer.enabled = false;
        enabled = false;

        for (int index = 0; index < BomberCount; index++)
        {
            // Maps indexes 0, 1 and 2 to lanes -1, 0 and 1, so the middle bomber flies at the base
            // height and the others 0.32 units below and above it.
            var lane = index - 1;
            AirStrikeBomber2D.Spawn(targetPosition, lane, owner,
                bombRadius, bombMass, bombGravityScale, bombExplosionRadius, bombDirectHitDamage, bombBlastDamage,
                impactSound, impactSoundVolume,
                directHitSound, directHitSoundVolume,
                arrivalSound, arrivalSoundVolume,
                playArrivalSound: index == 0);
            // Also waits after the last bomber, so the beacon object lives about 0.66 seconds past
            // the first spawn; bombers are separate objects and are not removed with it.
            yield return new WaitForSeconds(0.22f);
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// AIR STRIKEビーコン用の小さなスプライトを生成します。
    /// </summary>
    private static Sprite BeaconSprite()
    {
        if (beaconSprite != null)
        {
            return beaconSprite;
        }

        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        // 7.5 is the midpoint of pixel indexes 0 to 15, which keeps the pattern symmetric.
        var center = new Vector2(7.5f, 7.5f);
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                // Keeps pixels whose distance from the center lies in a band 1.6 wide, forming the
                // ring around the cross.
                bool ring = distance >= 4.8f && distance <= 6.4f;
                // Columns and rows 7 and 8 lie 0.5 from the center and pass, while 6 and 9 lie 1.5
                // away and fail, so each cross arm is two pixels wide.
                bool cross = Mathf.Abs(x - center.x) <= 1f || Mathf.Abs(y - center.y) <= 1f;
                texture.SetPixel(x, y, ring || cross ? Color.white : Color.clear);
            }
        }

        texture.Apply();
        beaconSprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
        return beaconSprite;
    }
}
