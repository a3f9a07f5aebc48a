// Plain stand-in for the game (not the real thing): things a player can use, and the sounds of things hitting.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player can look at and use; its hover text shows while looked at.</summary>
public class Interactable : MonoBehaviour
{
    public virtual string hoverText { get; set; }

    /// <summary>Whether this player may use it now.</summary>
    public virtual bool IsValid(Player player) => true;

    public virtual void Interact(Player player)
    {
    }
}

/// <summary>Plays a thing's hit sound when it collides hard enough, at most every 0.1 s.</summary>
public class PhysicsSound : MonoBehaviour
{
    // Seconds since the last hit sound.
    private float counter = 1f;

    private void Update()
    {
        counter += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (counter < 0.1f || collision.relativeVelocity.magnitude < 1f)
            return;
        counter = 0f;
        AudioSource source = GetComponent<AudioSource>();
        if (source != null)
            source.Play();
    }
}

/// <summary>Plays step sounds on a mesh's surface.</summary>
public class SoundOnMesh : MonoBehaviour
{
}
