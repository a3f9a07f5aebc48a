// Plain stand-in for the game (not the real thing): the player's key bindings and camera shake.
using UnityEngine;

/// <summary>The player's key bindings and whether the game takes input now.</summary>
public static class GlobalInputHandler
{
    public static readonly InputKey WalkForwardKey = new InputKey(KeyCode.W);
    public static readonly InputKey WalkBackwardKey = new InputKey(KeyCode.S);
    public static readonly InputKey WalkLeftKey = new InputKey(KeyCode.A);
    public static readonly InputKey WalkRightKey = new InputKey(KeyCode.D);

    /// <summary>True while a menu or text field has the keyboard (the host sets it).</summary>
    public static bool inputBlocked;

    public static bool CanTakeInput() => !inputBlocked;
}

/// <summary>One bound key.</summary>
public class InputKey
{
    public KeyCode key;

    public InputKey(KeyCode key)
    {
        this.key = key;
    }

    public bool GetKey() => Input.GetKey(key);
}

/// <summary>The camera's feel effects; the one on the camera is <see cref="instance"/>.</summary>
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public PerlinShake perlin;

    private void Awake()
    {
        instance = this;
        perlin = gameObject.Need<PerlinShake>();
    }
}

/// <summary>Shakes the camera; a shake is weaker the farther its source, none past its range.</summary>
public class PerlinShake : MonoBehaviour
{
    /// <summary>The strength now (0 when still).</summary>
    public float shake;
    private float until;

    public void AddShake(Vector3 position, float amount, float duration, float scale, float range)
    {
        float d = Vector3.Distance(transform.position, position);
        if (d > range)
            return;
        shake = Mathf.Max(shake, amount * (1f - d / range));
        until = Mathf.Max(until, Time.time + duration);
    }

    private void Update()
    {
        if (Time.time > until)
            shake = 0f;
    }
}
