/*
 * Holds per-tank input flags (whether local input drives it, whether network input is accepted)
 * and a participant id, with setters that other code can call at runtime.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerInputAuthority2D : MonoBehaviour
{
    [SerializeField] private bool hasLocalInput = true;
    [SerializeField] private bool acceptsNetworkInput;
    [SerializeField] private string participantId = "";

    public bool HasLocalInput => hasLocalInput;
    public bool AcceptsNetworkInput => acceptsNetworkInput;
    public string ParticipantId => participantId;

    public void SetLocalInput(bool value)
    {
        hasLocalInput = value;
    }

    public void SetAcceptsNetworkInput(bool value)
    {
        acceptsNetworkInput = value;
    }

    public void SetParticipantId(string value)
    {
        // A null id is stored as an empty string, so ParticipantId never returns null.
        participantId = value ?? "";
    }
}
