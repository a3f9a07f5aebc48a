// Plain stand-in for the Unity engine (not the real thing): the Animator component (on/off only; nothing is animated).
namespace UnityEngine
{
    /// <summary>Plays no animation; only its enabled flag is kept.</summary>
    public class Animator : Behaviour { }
}
