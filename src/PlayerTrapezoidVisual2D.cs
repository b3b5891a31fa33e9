/*
 * Generates the tank's body sprite: a white trapezoid drawn into a new texture and tinted through
 * the SpriteRenderer color. It then resizes a capsule collider and sends a ride height to a field
 * mover so both match the shape. It runs in edit mode too, rebuilding on enable, on each inspector
 * change and on SetColor.
 */
using UnityEngine;

[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public class PlayerTrapezoidVisual2D : MonoBehaviour
{
    [SerializeField] private Color color = Color.white;
    [SerializeField, Min(0.05f)] private float topWidth = 0.62f;
    [SerializeField, Min(0.05f)] private float bottomWidth = 1f;
    [SerializeField, Min(0.05f)] private float height = 1f;
    [SerializeField, Min(8)] private int textureSize = 64;
    [SerializeField, Min(1f)] private float pixelsPerUnit = 64f;
    [SerializeField] private bool syncCollider = true;
    [SerializeField] private bool syncRideHeight = true;

    private SpriteRenderer spriteRenderer;
    private Sprite generatedSprite;

    public void SetColor(Color value)
    {
        color = value;
        UpdateVisual();
    }

    private void OnEnable()
    {
        UpdateVisual();
    }

    private void OnValidate()
    {
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        spriteRenderer = spriteRenderer != null ? spriteRenderer : GetComponent<SpriteRenderer>();
        // A new texture and sprite are created on every call, including every inspector change,
        // and the ones the previous call made are destroyed.
        if (generatedSprite != null)
        {
            DestroyImmediate(generatedSprite.texture);
            DestroyImmediate(generatedSprite);
        }

        generatedSprite = CreateTrapezoidSprite();
        spriteRenderer.sprite = generatedSprite;
        spriteRenderer.color = color;
        SyncBodyToVisual();
    }

    private Sprite CreateTrapezoidSprite()
    {
        // Resolution in pixels per unit is the larger of pixelsPerUnit and textureSize over the
        // wider edge. With the defaults it is 64, giving a 64×64 texture; with bottomWidth 2 it is
        // max(64, 32) = 64, giving 128×64.
        float maxWidth = Mathf.Max(topWidth, bottomWidth, 0.05f);
        float safeHeight = Mathf.Max(height, 0.05f);
        float resolution = Mathf.Max(Mathf.Max(1f, pixelsPerUnit), textureSize / maxWidth);

        int textureWidth = Mathf.Max(8, Mathf.CeilToInt(maxWidth * resolution));
        int textureHeight = Mathf.Max(8, Mathf.CeilToInt(safeHeight * resolution));
        Texture2D texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;

        Color transparent = Color.clear;
        Color fill = Color.white;
        // Half-widths are in pixel units across pixel centers 0 to width-1, so the wider edge
        // spans the texture. topWidth 0.62 on 64 pixels gives 0.62 × 63 × 0.5 ≈ 19.5 each side of
        // 31.5.
        float bottomHalf = bottomWidth / maxWidth * (textureWidth - 1f) * 0.5f;
        float topHalf = topWidth / maxWidth * (textureWidth - 1f) * 0.5f;
        float bottomY = 0f;
        float topY = textureHeight - 1f;
        float centerX = (textureWidth - 1f) * 0.5f;
        Vector2 bottomLeft = new Vector2(centerX - bottomHalf, bottomY);
        Vector2 bottomRight = new Vector2(centerX + bottomHalf, bottomY);
        Vector2 topRight = new Vector2(centerX + topHalf, topY);
        Vector2 topLeft = new Vector2(centerX - topHalf, topY);

        // Each pixel is tested against the two triangles that split the trapezoid along bottomLeft
        // to topRight; pixels on an edge count as inside.
        for (int y = 0; y < textureHeight; y++)
        {
            for (int x = 0; x < textureWidth; x++)
            {
                Vector2 point = new Vector2(x, y);
                bool inside = PointInTriangle(point, bottomLeft, topLeft, topRight)
                              || PointInTriangle(point, bottomLeft, topRight, bottomRight);
                texture.SetPixel(x, y, inside ? fill : transparent);
            }
        }

        texture.Apply();
        // Center pivot at this resolution gives a world size of about maxWidth by height.
        return Sprite.Create(texture, new Rect(0f, 0f, textureWidth, textureHeight), new Vector2(0.5f, 0.5f), resolution);
    }

    /// <summary>
    /// The sprite is centered, so -bounds.min.y is half its height; times the vertical scale, it
    /// becomes the ride height. The capsule gets the unscaled sprite size, floored at 0.05 per
    /// axis.
    /// </summary>
    private void SyncBodyToVisual()
    {
        if (spriteRenderer == null || spriteRenderer.sprite == null)
            return;

        Bounds bounds = spriteRenderer.sprite.bounds;
        float scaleY = Mathf.Abs(transform.localScale.y);
        float rideHeight = -bounds.min.y * scaleY;

        if (syncCollider && TryGetComponent(out CapsuleCollider2D collider))
        {
            collider.size = new Vector2(Mathf.Max(0.05f, bounds.size.x), Mathf.Max(0.05f, bounds.size.y));
            collider.offset = Vector2.zero;
        }

        if (syncRideHeight && TryGetComponent(out PlayerFieldMover2D mover))
            mover.SetRideHeight(rideHeight);
    }

    /// <summary>
    /// Each TriangleSign tells which side of an edge the point is on. The signs are flipped for
    /// clockwise triangles so either winding works, and zero counts as inside.
    /// </summary>
    private static bool PointInTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
    {
        float winding = TriangleSign(a, b, c);
        float ab = TriangleSign(point, a, b);
        float bc = TriangleSign(point, b, c);
        float ca = TriangleSign(point, c, a);

        if (winding < 0f)
        {
            ab = -ab;
            bc = -bc;
            ca = -ca;
        }

        return ab >= 0f && bc >= 0f && ca >= 0f;
    }

    /// <summary>
    /// Twice the signed area of triangle abc; its sign gives the winding.
    /// </summary>
    private static float TriangleSign(Vector2 a, Vector2 b, Vector2 c)
    {
        return (a.x - c.x) * (b.y - c.y) - (b.x - c.x) * (a.y - c.y);
    }
}
