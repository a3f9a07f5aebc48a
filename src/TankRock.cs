using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace CWRepoMonsters;

/*
 * The Tank Top's thrown boulder. A lob fired from the barrel at whichever target its
 * roll was on, using gravity to work out the angle so it arrives.
 * The host checks the flying rock against every target and passes a hit on to the
 * monster; anything in the way on the default layers stops it.
 */
public class TankRock : MonoBehaviour
{
    /// <summary>
    /// Fires a rock from the barrel at the target with the given actor id, or straight
    /// ahead when no such target is found.
    /// </summary>
    public static void Throw(Monster tank, Transform rockModel, Vector3 from, int targetActor, float speed)
    {
        // With no matching actor id this default of 10 units ahead is kept. If ids repeat, the
        // last match wins.
        Vector3 aim = from + tank.transform.forward * 10;
        foreach (Target target in Target.All())
        {
            if (target.ActorId == targetActor)
            {
                aim = target.Center;
            }
        }

        GameObject rock = Object.Instantiate(rockModel.gameObject, from, rockModel.rotation);
        rock.SetActive(true);
        rock.name = "Tank rock";
        TankRock r = rock.AddComponent<TankRock>();
        r._tank = tank;
        Vector3 across = new Vector3(aim.x - from.x, 0, aim.z - from.z);
        // Flight time comes from horizontal distance over speed, floored at 0.3 s so a target
        // right beside the barrel doesn't get a near-zero time and a huge vertical speed.
        float time = Mathf.Max(0.3f, across.magnitude / speed);
        // Solves y = vy*t + 0.5*g*t^2 for vy so the arc lands on the aim height after time t. With
        // g = -9.81, t = 1 and a one-metre drop, vy = -1 + 4.905 = 3.905.
        r._vel = across / time + Vector3.up * ((aim.y - from.y) / time - 0.5f * Physics.gravity.y * time);
        AudioClip fly = tank.Def.Sound("rock_loop");
        if (fly != null)
        {
            r._loop = rock.AddComponent<AudioSource>();
            r._loop.clip = fly;
            r._loop.loop = true;
            r._loop.spatialBlend = 1;
            r._loop.maxDistance = 40;
            r._loop.Play();
        }
    }

    private Monster _tank;
    private Vector3 _vel;
    private float _life;
    private AudioSource _loop;

    private void Update()
    {
        float dt = Time.deltaTime;
        _life += dt;
        Vector3 from = transform.position;
        _vel += Physics.gravity * dt;
        Vector3 to = from + _vel * dt;
        transform.Rotate(new Vector3(400, 130, 0) * dt, Space.Self);

        bool wallHit = Physics.Linecast(from, to, out RaycastHit wall, HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical), QueryTriggerInteraction.Ignore);
        // Only the host decides player hits. Other clients skip this and stop only on walls, so
        // their copy may fly on until the wall or the timeout.
        if (PhotonNetwork.IsMasterClient && _tank != null)
        {
            foreach (Target target in Target.All())
            {
                // This tests the end of this frame's step, not the whole segment, so a very fast
                // rock could pass a player between frames.
                if (Vector3.Distance(target.Center, to) < 1.1f)
                {
                    _tank.TankRockHit(target, _vel);
                    Smash(to);
                    return;
                }
            }
        }

        if (wallHit)
        {
            Smash(wall.point);
            return;
        }

        // Position moves only after both checks, so a smash never leaves the rock past the wall.
        transform.position = to;
        if (_life > 4)
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// The rock reached something: this is the sound and removing it.
    /// </summary>
    private void Smash(Vector3 at)
    {
        AudioClip smash = _tank != null ? _tank.Def.Sound("rock_hit") : null;
        if (smash != null)
        {
            AudioSource.PlayClipAtPoint(smash, at);
        }

        Object.Destroy(gameObject);
    }
}
