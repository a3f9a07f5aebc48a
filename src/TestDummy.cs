/*
 * On the master client each dummy runs its own wander, knockback, death and respawn logic in
 * MasterTick, while other clients only ease position and yaw toward values pushed in through
 * ApplyNet. Create builds the whole object from the test_player config entry and registers it in
 * the static All list, which OnDestroy clears again. Health and Dead change in MasterHit, in
 * MasterTick's respawn branch and in ApplyNet, and each change rewrites the floating label. Claim,
 * Slow and HeldAt let carrying and web effects override the normal walk on the master.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

// Moving mannequin for testing. It wanders around its home point, takes damage through MasterHit,
// goes down at zero health and respawns after a while.
namespace CWRepoMonsters;

public class TestDummy : MonoBehaviour
{
    /// <summary>
    /// Holds every dummy between its Create call and its OnDestroy.
    /// </summary>
    public static readonly List<TestDummy> All = new();
    public int NetId;
    public float Health;
    public bool Dead;
    public float Yaw;
    public bool Moving { get; private set; }

    private JObject _cfg;
    private Vector3 _home, _goal, _knock, _netPos, _lastPos;
    /// <summary>
    /// _respawn is a countdown in seconds; float.MaxValue keeps a claimed dummy down indefinitely.
    /// </summary>
    private float _wait, _respawn, _netYaw;
    private TextMesh _label;
    private Transform _body;
    private bool _claimed;
    /// <summary>
    /// _slow multiplies walk speed only while Time.time is before _slowUntil; _knockedFor counts
    /// down the seconds spent knocked over.
    /// </summary>
    private float _slow = 1f, _slowUntil, _knockedFor;

    private float MaxHealth => (float)_cfg["health"];
    public bool Knocked => _knockedFor > 0f;
    public System.Func<Vector3> HeldAt;     // master only: non-null while the spider is carrying this dummy

    public static TestDummy Create(int netId, Vector3 pos, float yaw)
    {
        var go = new GameObject($"Test Player #{netId}");
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        var d = go.AddComponent<TestDummy>();
        // Keys read from this entry later are health, color, respawn_seconds, wander_radius and
        // walk_speed.
        d._cfg = (JObject)Plugin.Cache.World.Field["test_player"];
        // Home, goal, network target and last position all start at the spawn point, so the first
        // tick neither walks nor reports Moving and just picks a wander goal.
        d.NetId = netId; d.Yaw = yaw; d._home = pos; d._goal = pos; d._netPos = pos; d._lastPos = pos; d._netYaw = yaw;
        d.Health = d.MaxHealth;

        var body = new GameObject("Body").transform;
        body.SetParent(go.transform, false);
        d._body = body;
        BuildMannequin(body, WorldDef.Col(d._cfg["color"]));

        // Kinematic body, so only this script moves the dummy while the capsule covering the 1.8 m
        // figure still receives hits.
        var cap = go.AddComponent<CapsuleCollider>(); cap.height = 1.8f; cap.radius = 0.35f; cap.center = Vector3.up * 0.9f;
        go.AddComponent<Rigidbody>().isKinematic = true;

        var labelGo = new GameObject("Label");
        labelGo.transform.SetParent(go.transform, false);
        labelGo.transform.localPosition = Vector3.up * 2.2f;
        d._label = labelGo.AddComponent<TextMesh>();
        d._label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        d._label.GetComponent<MeshRenderer>().sharedMaterial = d._label.font.material;
        d._label.characterSize = 0.04f; d._label.fontSize = 48; d._label.anchor = TextAnchor.LowerCenter;
        d._label.color = Color.black;
        labelGo.AddComponent<FaceCamera>();
        d.UpdateLabel();

        All.Add(d);
        return d;
    }

    // Primitive mannequin: torso + head + visor + legs.
    private static void BuildMannequin(Transform parent, Color color)
    {
        var mat = new Material(Plugin.Cache.LitShader()) { name = "CWRM test player" };
        mat.SetColor("_BaseColor", color);
        var visor = new Material(Plugin.Cache.LitShader()) { name = "CWRM test player visor" };
        visor.SetColor("_BaseColor", new Color(0.08f, 0.08f, 0.1f));
        visor.SetFloat("_Smoothness", 0.8f);
        Part(PrimitiveType.Capsule, parent, new Vector3(0f, 0.75f, 0f), new Vector3(0.55f, 0.6f, 0.5f), mat);
        Part(PrimitiveType.Sphere, parent, new Vector3(0f, 1.5f, 0f), new Vector3(0.62f, 0.6f, 0.62f), mat);
        Part(PrimitiveType.Sphere, parent, new Vector3(0f, 1.52f, 0.22f), new Vector3(0.48f, 0.3f, 0.25f), visor);
        Part(PrimitiveType.Capsule, parent, new Vector3(-0.15f, 0.2f, 0f), new Vector3(0.2f, 0.22f, 0.2f), mat);
        Part(PrimitiveType.Capsule, parent, new Vector3(0.15f, 0.2f, 0f), new Vector3(0.2f, 0.22f, 0.2f), mat);
    }

    private static void Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        // Primitive colliders are removed so the root capsule is the dummy's only collider.
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// Master: the spider just attached — wait to be thrown or released instead of respawning.
    public void Claim() { if (Dead) _respawn = float.MaxValue; else _claimed = true; }

    /// Master: a web slows this dummy for a while.
    public void Slow(float factor, float seconds) { _slow = factor; _slowUntil = Time.time + seconds; }

    /// <summary>
    /// CeilToInt keeps a dummy at 0.2 health showing 1 HP rather than 0.
    /// </summary>
    private void UpdateLabel() => _label.text = Dead ? "Test Player (down)" : $"Test Player  {Mathf.CeilToInt(Health)} HP";

    private void OnDestroy() => All.Remove(this);

    /// Master: a player's hit connected.
    public void MasterHit(float damage, Vector3 force, float ragdoll)
    {
        // Hits on a downed dummy are ignored, so neither damage nor knockback stacks while dead.
        if (Dead) return;
        Health -= damage;
        // Only the horizontal force is kept, scaled to 12 percent; force (10, 5, 0) adds (1.2, 0,
        // 0) of pending shove.
        _knock += new Vector3(force.x, 0f, force.z) * 0.12f;
        // Ragdoll values below 2 cause no knockdown; larger ones can lengthen the current
        // knockdown but never shorten it.
        if (ragdoll >= 2f) _knockedFor = Mathf.Max(_knockedFor, ragdoll);
        // A dummy claimed before dying gets an endless respawn timer so it stays down.
        if (Health <= 0f) { Health = 0f; Dead = true; _respawn = _claimed ? float.MaxValue : (float)_cfg["respawn_seconds"]; Log.Info($"{name} is down"); }
        UpdateLabel();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (PhotonNetwork.IsMasterClient) MasterTick(dt);
        else
        {
            // Frame-rate independent smoothing: at 60 fps each frame closes 1 - e^-0.2, about 18
            // percent of the remaining gap.
            transform.position = Vector3.Lerp(transform.position, _netPos, 1f - Mathf.Exp(-12f * dt));
            Yaw = Mathf.LerpAngle(Yaw, _netYaw, 1f - Mathf.Exp(-12f * dt));
        }
        transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
        float tilt = Dead || Knocked ? 85f : 0f;     // flop forward when down or knocked
        _body.localRotation = Quaternion.Slerp(_body.localRotation, Quaternion.Euler(-tilt, 0f, 0f), 1f - Mathf.Exp(-8f * dt));
        // The 0.0004 threshold on squared distance means more than 2 cm moved since the previous
        // frame.
        Moving = !Dead && (transform.position - _lastPos).sqrMagnitude > 0.0004f;
        // tiny walk bob so it doesn't read as a statue
        _body.localPosition = Vector3.up * (Moving ? Mathf.Abs(Mathf.Sin(Time.time * 8f)) * 0.04f : 0f);
        _lastPos = transform.position;
    }

    private void MasterTick(float dt)
    {
        if (HeldAt != null && !Dead) { transform.position = HeldAt() - Vector3.up * 1f; return; }   // dangling from the spider
        // A dead dummy skips the carry branch above and only counts down; starting from
        // float.MaxValue it never reaches zero.
        if (Dead)
        {
            _respawn -= dt;
            if (_respawn <= 0f) { Dead = false; Health = MaxHealth; transform.position = _home; UpdateLabel(); }
            return;
        }
        // Knockback is applied even while knocked over; at 60 fps about 13 percent of the pending
        // shove is moved and removed per frame.
        if (_knock.sqrMagnitude > 0.0001f) { transform.position += _knock * Mathf.Min(1f, dt * 8f); _knock = Vector3.Lerp(_knock, Vector3.zero, dt * 8f); }
        if (_knockedFor > 0f) { _knockedFor -= dt; return; }     // stays down until it gets back up
        if (_wait > 0f) { _wait -= dt; return; }
        Vector3 to = _goal - transform.position; to.y = 0f;
        // Within 0.3 m of the goal it pauses 1 to 3 seconds, then picks a new goal in a disc of
        // wander_radius around home, not around its current spot.
        if (to.magnitude < 0.3f)
        {
            _wait = Random.Range(1f, 3f);
            Vector2 c = Random.insideUnitCircle * (float)_cfg["wander_radius"];
            _goal = _home + new Vector3(c.x, 0f, c.y);
            return;
        }
        // Turns at most 240 degrees per second; the walk below follows the goal direction whether
        // or not facing has caught up.
        Yaw = Mathf.MoveTowardsAngle(Yaw, Quaternion.LookRotation(to).eulerAngles.y, 240f * dt);
        // walk_speed 2 with a web factor of 0.5 gives 1 m/s until _slowUntil passes.
        float speed = (float)_cfg["walk_speed"] * (Time.time < _slowUntil ? _slow : 1f);
        // The step is capped at the remaining distance so the dummy never overshoots its goal.
        transform.position += to.normalized * Mathf.Min(speed * dt, to.magnitude);
    }

    public void ApplyNet(Vector3 pos, float yaw, float hp, bool dead, bool knocked)
    {
        _netPos = pos; _netYaw = yaw;
        // Clients receive knocked only as a flag; any positive _knockedFor makes Knocked true so
        // the body tilts.
        _knockedFor = knocked ? 0.5f : 0f;
        // The label is rewritten only when health or the down state actually changes.
        if (hp != Health || dead != Dead) { Health = hp; Dead = dead; UpdateLabel(); }
    }
}
