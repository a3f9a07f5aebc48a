// Plain stand-in for the game (not the real thing): the player's walking, inventory, face text and camera.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Walks the player by its movement input along its look direction, with gravity and jumping,
/// keeps it on the ground below and puts the animated body parts on their targets each fixed step.
/// </summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>What the player stands on and sees through.</summary>
    public static int GroundMask => LayerMask.GetMask("Default", "Terrain", "Map", "Prop");

    public float movementSpeed = 3f;
    public float sprintMultiplier = 2f;
    public float jumpSpeed = 5f;

    private Player player;
    private float verticalSpeed;
    // The body lay as a ragdoll or was off the animation at the last step.
    private bool wasLimp;

    private void Awake()
    {
        player = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryJump()
    {
        if (!player.data.isGrounded || player.HasLockedMovement())
            return;
        verticalSpeed = jumpSpeed;
        player.data.isGrounded = false;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Player.PlayerData d = player.data;
        d.fallTime = Mathf.Max(0f, d.fallTime - dt);
        bool limp = player.Ragdoll() || !player.refs.animator.enabled;
        // When the body is handed back to the animation, the player stands where it came down.
        if (wasLimp && !limp)
            transform.position = player.CenterGroundPos();
        wasLimp = limp;
        if (player.Ragdoll())
            return;
        Vector3 start = transform.position, pos = start;
        if (!player.HasLockedMovement())
        {
            Vector3 fwd = Vector3.ProjectOnPlane(d.lookDirection, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector2 m = Vector2.ClampMagnitude(player.input.movementInput, 1f);
            float speed = movementSpeed * d.movementSlowFactor * (d.isSprinting ? sprintMultiplier : d.isCrouching ? 0.5f : 1f);
            pos += (fwd * m.y + right * m.x) * (speed * dt);
        }
        verticalSpeed -= 9.81f * dt;
        pos.y += verticalSpeed * dt;
        d.isGrounded = false;
        if (verticalSpeed <= 0f && Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.55f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            pos.y = hit.point.y;
            verticalSpeed = 0f;
            d.isGrounded = true;
        }
        d.sinceGrounded = d.isGrounded ? 0f : d.sinceGrounded + dt;
        transform.position = pos;
        Pose((pos - start) / dt, false);
    }

    /// <summary>Turns to the look direction (blended with the rotation override) and puts the
    /// parts on their animation targets: all of them, or only free ones while animated.</summary>
    public void Pose(Vector3 velocity, bool all)
    {
        Player.PlayerData d = player.data;
        Vector3 flat = Vector3.ProjectOnPlane(d.lookDirection, Vector3.up);
        Quaternion look = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : transform.rotation;
        transform.rotation = Quaternion.Slerp(look, d.rotationOvveride, d.rotationOvverideStr);
        if (!all && !player.refs.animator.enabled)
            return;
        // The animation holds the targets on the standing pose.
        if (player.refs.animator.enabled)
            player.refs.ragdoll.Stand();
        foreach (Bodypart b in player.refs.ragdoll.bodypartList)
        {
            if (b.rig == null || b.animationTarget == null || (!all && b.rig.isKinematic))
                continue;
            b.rig.position = b.animationTarget.transform.position;
            b.rig.rotation = b.animationTarget.transform.rotation;
            b.rig.linearVelocity = velocity;
        }
    }
}

/// <summary>The player's item slots.</summary>
public class PlayerInventory : MonoBehaviour
{
    public InventorySlot[] slots;

    private void Awake()
    {
        slots = new[] { new InventorySlot(0), new InventorySlot(1), new InventorySlot(2) };
    }

    /// <summary>Puts the item in the first empty slot; false when all are full.</summary>
    public bool TryAddItem(ItemDescriptor item, out InventorySlot slot)
    {
        slot = slots.FirstOrDefault(s => s.ItemInSlot == null);
        if (slot == null)
            return false;
        slot.ItemInSlot = item;
        return true;
    }
}

public class InventorySlot
{
    public int SlotID;
    public ItemDescriptor ItemInSlot;

    public InventorySlot(int slotID)
    {
        SlotID = slotID;
    }
}

/// <summary>The terminal where the face text is typed; it holds at most 3 characters.</summary>
public class PlayerCustomizer : MonoBehaviour
{
    public string faceText = "";

    /// <summary>Types the characters ('\b' rubs one out).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TypeWithKeyboard(string typed)
    {
        foreach (char c in typed)
        {
            if (c == '\b')
                faceText = faceText.Length > 0 ? faceText.Substring(0, faceText.Length - 1) : faceText;
            else if (faceText.Length < 3)
                faceText += c;
        }
    }
}

/// <summary>The visor showing the face text.</summary>
public class PlayerVisor : MonoBehaviour
{
    /// <summary>The text cut to at most 3 characters.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string SafetyCheckVisorText(string text)
    {
        if (text.Length > 3)
            text = text.Substring(0, 3);
        return text;
    }
}

/// <summary>The main camera: sits in the local player's head, looking where it looks.</summary>
public class MainCameraMovement : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player p = Player.localPlayer;
        if (p == null)
            return;
        transform.position = p.HeadPosition();
        transform.rotation = Quaternion.LookRotation(p.data.lookDirection);
    }
}
