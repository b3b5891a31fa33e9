using UnityEngine;

/// <summary>
/// Marks the indestructible ground at the bottom of the field, which shots treat like terrain.
/// </summary>
[DisallowMultipleComponent]
public class BottomGround2D : MonoBehaviour
{
}
