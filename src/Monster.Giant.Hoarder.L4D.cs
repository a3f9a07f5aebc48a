/*
 * Drives the behaviour of three monster kinds in the shared Monster class: a giant that watches,
 * hears, chases, grabs and eats; a hoarder that carries artifact pickups and gnomes to a nest and
 * attacks whoever takes them; and L4D-style monsters that share setup, per-behaviour dispatch,
 * roaming, target keeping and perch seeking. The giant keeps a per-target awareness meter in
 * _gMeter, and a stare counter, _gStare, that sight and sound both feed. The hoarder's _claimed
 * set and _nestItems list stop two monsters from fetching the same thing and let the nest be
 * watched for theft. Every path changes behaviour only through SetState, and timing inside a state
 * reads _stateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters;

public partial class Monster : MonoBehaviour
{
	/// <summary>
	/// Awareness runs in 0.1 s ticks. For each target, the meter rises while the target is seen and
	/// falls while it is not. The best currently seen target then either triggers a chase, a stare,
	/// an investigation or, during a chase, a target switch.
	/// </summary>
	private void GiantWatch(float dt)
	{
		if ((_gSee += dt) < 0.1f)
		{
			return;
		}
		float elapsed = _gSee;
		_gSee = 0f;
		// The "eye" body slot is used when present, with Eye as the fallback. GiantChase and
		// GiantExtras repeat this choice.
		Vector3 eye = (Body.Slot("eye") != null) ? Body.Slot("eye").position : Eye;
		Target best = null;
		float bestMeter = 0f;
		foreach (Target candidate in Target.All())
		{
			_gMeter.TryGetValue(candidate.Key, out var meter);
			float distance = Vector3.Distance(eye, candidate.Head);
			// Targets closer than 3 m skip the view-cone test, so they are noticed from behind. A
			// blocked linecast always hides a target.
			bool seen = distance < Def.SeeRange && (distance < 3f || Vector3.Angle(transform.forward, Flat(candidate.Head - eye)) < S("view_angle", 70f)) && !Physics.Linecast(eye, candidate.Head, SightMask, QueryTriggerInteraction.Ignore);
			if (seen)
			{
				// The weight runs from 1 to 3. It is 1 for a target that is crouched and still,
				// and 3 for one that stands and moves.
				float weight = 1f + (candidate.Crouching ? 0f : 1f) + (candidate.Moving ? 1f : 0f);
				// Example with scrutiny 1: a standing, moving target 10 m away gives 0.1 /
				// max(0.5, 2.1) * 3 ≈ 0.143 per tick. The meter fills in about 0.7 s. The 0.5
				// floor caps how fast very close targets fill.
				meter = Mathf.Clamp01(meter + elapsed / Mathf.Max(0.5f, distance * 0.21f) * S("scrutiny", 1f) * weight);
			}
			else
			{
				// Unseen targets lose 0.33 per second, so a full meter drains in about 3 s.
				meter = Mathf.Max(0f, meter - elapsed * 0.33f);
			}
			_gMeter[candidate.Key] = meter;
			// Only a target seen this tick can win, so a high meter left over from earlier never
			// picks the target.
			if (seen && meter > bestMeter)
			{
				bestMeter = meter;
				best = candidate;
			}
		}
		if (State == MState.Chase)
		{
			// A switch needs a different key, a meter over 0.35, at least 2 s since the last
			// switch, and a new target nearer by ground distance than the current one.
			if (best != null && ValidTarget() && !object.Equals(best.Key, _target.Key) && bestMeter > 0.35f && Time.time - _gSwitched > 2f && Vector3.Distance(best.Ground, transform.position) < Vector3.Distance(_target.Ground, transform.position))
			{
				Log.Info($"{Def.Name} #{NetId} switches to {best.Name}");
				_gSwitched = Time.time;
				Acquire(best);
			}
			return;
		}
		if (best == null)
		{
			GiantHear();
			return;
		}
		if (bestMeter >= 1f)
		{
			Log.Info($"{Def.Name} #{NetId} spots {best.Name}: chase");
			GiantStartChase(best);
			return;
		}
		// A half-filled meter makes the giant stare. _gStare builds across ticks and is reset only
		// when the giant gives up. After more than 3 s of staring, the giant walks to the target's
		// ground point, snapped to the navmesh within 5 m when that is possible.
		if (bestMeter > 0.35f)
		{
			_gLookAt = best.Center;
			_gStare += elapsed;
			if (_gStare > 3f && State != MState.Investigate)
			{
				Log.Info($"{Def.Name} #{NetId} stared at {best.Name} long enough: comes to look");
				_gGoal = (NavMesh.SamplePosition(best.Ground, out var hit, 5f, NavMesh.AllAreas) ? hit.position : best.Ground);
				SetState(MState.Investigate);
			}
			else if (State == MState.Roam)
			{
				SetState(MState.Stalk);
			}
		}
	}

	/// <summary>
	/// Hearing works only while roaming. A sound at 0.2 perceived loudness or more turns the head
	/// for 1.5 s. Because of the _gLookUntil - 1 check, a new sound is taken at most every 0.5 s.
	/// Each sound taken adds 0.3 to the same stare counter that sight uses.
	/// </summary>
	private void GiantHear()
	{
		if (State != MState.Roam)
		{
			return;
		}
		Hearing.Heard heard = Hearing.Loudest(transform.position, Def.HearRange);
		if (!(heard.Perceived < 0.2f) && !(Time.time < _gLookUntil - 1f))
		{
			_gLookAt = heard.Pos;
			_gLookUntil = Time.time + 1.5f;
			_gStare += 0.3f;
			if (_gStare > 3f)
			{
				Log.Info($"{Def.Name} #{NetId} heard enough: comes to look");
				_gGoal = (NavMesh.SamplePosition(heard.Pos, out var hit, 5f, NavMesh.AllAreas) ? hit.position : heard.Pos);
				SetState(MState.Investigate);
			}
		}
	}

	/// <summary>
	/// Returns the highest meter and its key, or 0 and a null key when the dictionary is empty or
	/// all meters are zero. On a tie, the entry met first in enumeration keeps the win.
	/// </summary>
	private float GiantMaxMeter(out object key)
	{
		key = null;
		float max = 0f;
		foreach (KeyValuePair<object, float> entry in _gMeter)
		{
			if (entry.Value > max)
			{
				max = entry.Value;
				key = entry.Key;
			}
		}
		return max;
	}

	/// <summary>
	/// Resets the lost, blocked and switch timers so that the new chase starts fresh. It enters
	/// Notice rather than Chase directly.
	/// </summary>
	private void GiantStartChase(Target t)
	{
		Acquire(t);
		_gSwitched = Time.time;
		_gLost = 0f;
		_gLostFor = 0f;
		_gBlocked = 0f;
		_gLastSeen = t.Ground;
		SetState(MState.Notice);
	}

	private void GiantChase(float dt)
	{
		if (!ValidTarget())
		{
			GiantGiveUp("target gone");
			return;
		}
		Vector3 eye = (Body.Slot("eye") != null) ? Body.Slot("eye").position : Eye;
		// Unlike GiantWatch, this check ignores the view angle. A target in range with a clear
		// line stays seen while it is behind the giant.
		if (Vector3.Distance(eye, _target.Head) < Def.SeeRange && !Physics.Linecast(eye, _target.Head, SightMask, QueryTriggerInteraction.Ignore))
		{
			_gLost = 0f;
			_gLostFor = 0f;
			_gLastSeen = _target.Ground;
		}
		else if ((_gLost += dt) > S("lost_after", 3f))
		{
			_gLostFor += dt;
			if (_gLostFor > S("give_up_after", 9f))
			{
				GiantGiveUp("lost them");
				return;
			}
			// On reaching the last seen spot within 2 m flat, the giant picks another point with
			// PickPointNear around it and keeps searching.
			if (Vector3.Distance(Flat(transform.position), Flat(_gLastSeen)) < 2f)
			{
				_gLastSeen = PickPointNear(_gLastSeen, 3f, 12f);
			}
			GiantMove(_gLastSeen, Def.ChaseSpeed * 0.7f, dt);
			return;
		}
		// When GiantMove returns false, the giant turns to face the target. It gives up once
		// _gBlocked, cleared at chase start, passes 8.
		if (!GiantMove(_target.Ground, Def.ChaseSpeed, dt))
		{
			FaceTowards(_target.Center, dt, 180f);
			if (_gBlocked > 8f)
			{
				GiantGiveUp(_target.Name + " is somewhere it doesn't fit");
				return;
			}
		}
		if (InReach(_target, Def.Radius + Def.AttackRange))
		{
			GiantGrab(_target);
		}
	}

	private void GiantGiveUp(string why)
	{
		Log.Info($"{Def.Name} #{NetId} gives up ({why})");
		if (_target != null)
		{
			// Zeroing the meter means that this target must be noticed again from nothing before
			// the next chase.
			_gMeter[_target.Key] = 0f;
		}
		_target = null;
		TargetActor = -1;
		_gStare = 0f;
		_gGoalSet = false;
		SetState(MState.Roam);
	}

	/// <summary>
	/// A player is held through MasterHold for the length of the kill clip, or 6.75 s when there is
	/// no kill clip. A dummy instead gets a HeldAt delegate that follows the "hold" slot, or falls
	/// back to a point at 70% of body height.
	/// </summary>
	private void GiantGrab(Target t)
	{
		Log.Info($"{Def.Name} #{NetId} grabs {t.Name}");
		_gVictim = t;
		ClipData killClip = Def.ClipFor("kill");
		float killLength = ((killClip != null) ? killClip.Length : 6.75f);
		if (t.Player != null)
		{
			MonsterNet.Instance.MasterHold(t.ActorId, NetId, killLength);
		}
		else if (t.Dummy != null)
		{
			Transform hand = Body.Slot("hold");
			t.Dummy.HeldAt = delegate
			{
				return (hand != null) ? hand.position : (transform.position + Vector3.up * Def.Height * 0.7f);
			};
		}
		SetState(MState.Kill);
	}

	private void GiantEat()
	{
		ClipData killClip = Def.ClipFor("kill");
		float killLength = ((killClip != null) ? killClip.Length : 6.75f);
		// The kill hit lands once eat_kill_at seconds (4.6 by default) pass. If the victim is
		// still valid after the hit, it is released at once; clearing _gVictim also stops a second
		// hit.
		if (_gVictim != null && _gVictim.Valid && _stateTime > S("eat_kill_at", 4.6f))
		{
			Log.Info($"{Def.Name} #{NetId} eats {_gVictim.Name}");
			Hit(_gVictim, Vector3.down);
			if (_gVictim.Valid)
			{
				GiantLetGo();
			}
		}
		// When the kill clip ends, the victim is released. The giant then chases the nearest
		// target it can see, or gives up and roams.
		if (!(_stateTime < killLength))
		{
			GiantLetGo();
			Target nearest = Target.All().Where((Target t) => CanSee(t)).OrderBy((Target t) => Vector3.Distance(t.Ground, transform.position))
				.FirstOrDefault();
			if (nearest != null)
			{
				GiantStartChase(nearest);
			}
			else
			{
				GiantGiveUp("ate");
			}
		}
	}

	private void GiantLetGo()
	{
		if (_gVictim == null)
		{
			return;
		}
		if (_gVictim.Player != null)
		{
			// Passing -1 and a 0 duration to MasterHold ends the player hold that GiantGrab
			// started.
			MonsterNet.Instance.MasterHold(_gVictim.ActorId, -1, 0f);
		}
		if (_gVictim.Dummy != null)
		{
			_gVictim.Dummy.HeldAt = null;
			// The dummy is dropped to the ground found by a 20 m downward cast that starts 1 m
			// above it. If nothing is hit, it stays where it is.
			if (CastWorld(_gVictim.Dummy.transform.position + Vector3.up, Vector3.down, 20f, out var hit))
			{
				_gVictim.Dummy.transform.position = hit.point;
			}
		}
		_gVictim = null;
	}

	/// <summary>
	/// Picks the animation clip for the current state and writes the playback rate into pace.
	/// Example: speed 3 with chase_anim_speed 4 gives a pace of 0.75. The pace is clamped to 0.4 to
	/// 1.6, and stays unchanged for idle and kill.
	/// </summary>
	private ClipData GiantClip(float speed, ref float pace)
	{
		switch (State)
		{
		case MState.Chase:
		{
			if (!(speed > 0.3f))
			{
				return Def.ClipFor("idle");
			}
			bool chaseSideways = GiantSideways();
			pace = Mathf.Clamp(speed / S(chaseSideways ? "chase_side_anim_speed" : "chase_anim_speed", Def.ChaseSpeed), 0.4f, 1.6f);
			if (!chaseSideways)
			{
				return Def.ClipFor("chase", "walk");
			}
			return Def.ClipFor("chase_side", "chase");
		}
		case MState.Kill:
			return Def.ClipFor("kill", "idle");
		default:
			if (!(speed > 0.3f))
			{
				return Def.ClipFor("idle");
			}
			bool walkSideways = GiantSideways();
			pace = Mathf.Clamp(speed / S(walkSideways ? "walk_side_anim_speed" : "walk_anim_speed", Def.WalkSpeed), 0.4f, 1.6f);
			if (!walkSideways)
			{
				return Def.ClipFor("walk");
			}
			return Def.ClipFor("walk_side", "walk");
		}
	}

	private bool GiantSideways()
	{
		// The velocity is moved into local space. Sideways means the lateral part exceeds 1.5
		// times the forward part; for example, local (2, 0, 1) counts as sideways.
		Vector3 local = Quaternion.Inverse(transform.rotation) * new Vector3(_velocity.x, 0f, _velocity.z);
		return Mathf.Abs(local.x) > Mathf.Abs(local.z) * 1.5f;
	}

	/// <summary>
	/// Each frame this blends the reach pose toward the chased target, plays the eat sound once per
	/// kill, and fires footstep sounds from the walk cycle phase.
	/// </summary>
	private void GiantExtras(float speed, float dt)
	{
		Target chased = null;
		if (State == MState.Chase && TargetActor != -1)
		{
			foreach (Target t in Target.All())
			{
				if (t.ActorId == TargetActor)
				{
					chased = t;
					break;
				}
			}
		}
		Vector3 eye = (Body.Slot("eye") != null) ? Body.Slot("eye").position : Eye;
		bool reaching = chased != null && Vector3.Distance(transform.position, chased.Ground) < S("reach_range", 8f) && !Physics.Linecast(eye, chased.Center, SightMask, QueryTriggerInteraction.Ignore);
		// This is frame-rate independent smoothing toward 0.9 or 0. The faster rate on the way out
		// (15 against 6) drops the arm sooner than it raises it.
		_gReach = Mathf.Lerp(_gReach, reaching ? 0.9f : 0f, 1f - Mathf.Exp(-(reaching ? 6f : 15f) * dt));
		Body.ReachWeight = _gReach;
		if (chased != null)
		{
			Body.ReachPoint = chased.Center + Vector3.up * 0.5f;
		}
		if (State == MState.Kill)
		{
			// _gEatSound limits the eat sound to one play per Kill state. It is cleared in every
			// other state.
			if (!_gEatSound && _stateTime > 0.767f)
			{
				_gEatSound = true;
				PlayOnce("eat", 1f);
			}
		}
		else
		{
			_gEatSound = false;
		}
		float currentPhase = Body.CurrentPhase;
		float prevPhase = _gPhase;
		ClipData current = Body.Current;
		// On a clip change, the previous phase is set equal to the current one. Without this, the
		// phase jump between clips would fire a false step.
		if (current != _gClip)
		{
			_gClip = current;
			prevPhase = currentPhase;
		}
		_gPhase = currentPhase;
		if (current == null || speed < 0.3f || current == Def.ClipFor("idle") || current == Def.ClipFor("kill"))
		{
			return;
		}
		float[] marks = ((current == Def.ClipFor("chase") || current == Def.ClipFor("chase_side")) ? new float[2] { 0.017f, 0.5f } : new float[2] { 0.0115f, 0.495f });
		foreach (float mark in marks)
		{
			// The check allows for the phase wrapping round. Example: prev 0.98 and current 0.02
			// with mark 0.017 count as a crossing, because 0.02 >= 0.017 after the loop.
			if ((currentPhase >= prevPhase) ? (prevPhase < mark && currentPhase >= mark) : (prevPhase < mark || currentPhase >= mark))
			{
				PlayOnce("step", Def.StepVolume);
				PlayOnce("rumble", 0.5f);
			}
		}
	}

	private void ThinkHoarder(float dt)
	{
		// The nest is fixed at wherever the hoarder stands on its first think tick.
		if (!_hoardNestSet)
		{
			_hoardNestSet = true;
			_hoardNest = transform.position;
		}
		KeepHeldInHands(dt);
		// The nest is checked every 0.25 s rather than every frame.
		if ((_nestCheck -= dt) <= 0f)
		{
			_nestCheck = 0.25f;
			WatchNest();
		}
		switch (State)
		{
		case MState.Chase:
		case MState.Windup:
		case MState.Attack:
		case MState.Recover:
			HoarderAngry(dt);
			break;
		case MState.Fetch:
			HoarderFetch(dt);
			break;
		case MState.Investigate:
			MoveTowards(_hoardNest, Def.WalkSpeed, dt);
			// The held item is dropped on arrival within 1 m, or after 30 s even if the hoarder
			// never gets there.
			if (Vector3.Distance(Flat(transform.position), Flat(_hoardNest)) < 1f || _stateTime > 30f)
			{
				DropAtNest();
			}
			break;
		default:
			if (State != MState.Roam)
			{
				SetState(MState.Roam);
			}
			// Loot is scanned every 0.75 s. LookForLoot can switch the state, so Roam runs only if
			// the state is still Roam.
			if ((_hoardLook -= dt) <= 0f)
			{
				_hoardLook = 0.75f;
				LookForLoot();
			}
			if (State == MState.Roam)
			{
				Roam(dt);
			}
			break;
		}
		StickToGround();
	}

	private void WatchNest()
	{
		// Iterating backward keeps RemoveAt from skipping the next entry.
		for (int i = _nestItems.Count - 1; i >= 0; i--)
		{
			Pickup pickup = _nestItems[i];
			bool gone = pickup == null || pickup.Rigidbody == null;
			// An item counts as taken once it is more than 3 m, measured flat, from the nest.
			bool taken = !gone && Vector3.Distance(Flat(pickup.Rigidbody.position), Flat(_hoardNest)) > 3f;
			if (!(gone || taken))
			{
				continue;
			}
			_nestItems.RemoveAt(i);
			if (taken)
			{
				Monster thief = MonsterNet.Instance.Monsters.Values.FirstOrDefault((Monster m) => m != null && m.Def.Behaviour == "thrower" && m._heldPickup == pickup);
				// If a thrower now holds the item, the hoarder goes to rob it back instead of
				// blaming a target. It does not do this while chasing or holding something.
				if (thief != null && State != MState.Chase && !Holding)
				{
					Log.Info($"{Def.Name} #{NetId}: {thief.Def.Name} took from the nest, going to rob it back");
					ReleaseGoals();
					_goalRugrat = thief;
					SetState(MState.Fetch);
					continue;
				}
				// An item still moving faster than 1 m/s is dropped from the list without blame.
				if (pickup.Rigidbody.linearVelocity.sqrMagnitude > 1f)
				{
					continue;
				}
			}
			// Blame falls on the nearest valid target within 14 m of the nest, for items that are
			// taken and for items that are gone.
			Target blamed = null;
			float nearest = 14f;
			foreach (Target t in Target.All())
			{
				if (t.Valid && Vector3.Distance(t.Ground, _hoardNest) < nearest)
				{
					nearest = Vector3.Distance(t.Ground, _hoardNest);
					blamed = t;
				}
			}
			if (blamed != null)
			{
				GetAngry(blamed, "took from its nest");
			}
		}
	}

	/// <summary>
	/// Drops anything held and frees claims so that other monsters can fetch those items. It then
	/// starts a chase that lasts until Def.AngryTime runs out.
	/// </summary>
	private void GetAngry(Target t, string why)
	{
		if (Holding)
		{
			DropHeld();
		}
		ReleaseGoals();
		Unclaim();
		_angryUntil = Time.time + Def.AngryTime;
		Acquire(t);
		Log.Info($"{Def.Name} #{NetId} is angry at {t.Name} ({why})");
		if (State != MState.Chase)
		{
			SetState(MState.Chase);
		}
	}

	/// <summary>
	/// The fight cycle runs Chase, then Windup once in reach, then Attack after Def.Windup. The
	/// single hit lands at 0.1 s into the attack and needs the target within 1.5 times reach.
	/// Recover follows at 0.3 s, then Chase again after Def.Cooldown.
	/// </summary>
	private void HoarderAngry(float dt)
	{
		if (!ValidTarget() || Time.time > _angryUntil)
		{
			Log.Info($"{Def.Name} #{NetId} calms down");
			_target = null;
			TargetActor = -1;
			SetState(MState.Roam);
			return;
		}
		switch (State)
		{
		case MState.Chase:
			MoveTowards(_target.Ground, Def.ChaseSpeed, dt);
			if (InReach(_target, Def.AttackRange + Def.Radius))
			{
				SetState(MState.Windup);
			}
			break;
		case MState.Windup:
			FaceTowards(_target.Center, dt, 720f);
			if (_stateTime > Def.Windup)
			{
				_hitDone = false;
				SetState(MState.Attack);
			}
			break;
		case MState.Attack:
			if (!_hitDone && _stateTime > 0.1f)
			{
				_hitDone = true;
				if (InReach(_target, (Def.AttackRange + Def.Radius) * 1.5f))
				{
					Hit(_target, (_target.Center - transform.position).normalized);
				}
			}
			if (_stateTime > 0.3f)
			{
				SetState(MState.Recover);
			}
			break;
		case MState.Recover:
			if (_stateTime > Def.Cooldown)
			{
				SetState(MState.Chase);
			}
			break;
		}
	}

	private void LookForLoot()
	{
		// While holding something, the hoarder heads home instead of searching.
		if (Holding)
		{
			SetState(MState.Investigate);
			return;
		}
		float radius = Def.SearchRadius;
		// A thrower carrying loot within the search radius takes priority. The first one found is
		// chosen, not the nearest.
		foreach (Monster thrower in MonsterNet.Instance.Monsters.Values)
		{
			if (thrower != null && thrower.Def.Behaviour == "thrower" && thrower.Holding && thrower.State != MState.Flee && Vector3.Distance(thrower.transform.position, transform.position) < radius)
			{
				_goalRugrat = thrower;
				_goalPickup = null;
				_goalGnome = null;
				Log.Info($"{Def.Name} #{NetId} goes to rob {thrower.Def.Name} #{thrower.NetId}");
				SetState(MState.Fetch);
				return;
			}
		}
		Pickup nearestPickup = null;
		float bestDistance = radius;
		foreach (Pickup pickup in UnityEngine.Object.FindObjectsOfType<Pickup>())
		{
			if (!(pickup == null) && !(pickup.Rigidbody == null) && !_claimed.Contains(pickup) && !_nestItems.Contains(pickup) && Settled(pickup))
			{
				Item item = (pickup.itemInstance != null) ? pickup.itemInstance.item : null;
				// Only artifact pickups are collected.
				if (!(item == null) && item.itemType == Item.ItemType.Artifact)
				{
					float distance = Vector3.Distance(transform.position, pickup.Rigidbody.position);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						nearestPickup = pickup;
					}
				}
			}
		}
		// Gnomes compete with pickups through the same bestDistance. A gnome replaces the chosen
		// pickup only when it is closer.
		Monster nearestGnome = null;
		foreach (Monster gnome in MonsterNet.Instance.Monsters.Values)
		{
			if (!(gnome == null) && !(gnome.Def.Behaviour != "gnome") && gnome.CanBeGrabbed && !_claimed.Contains(gnome))
			{
				float distance = Vector3.Distance(transform.position, gnome.transform.position);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					nearestGnome = gnome;
					nearestPickup = null;
				}
			}
		}
		if (!(nearestPickup == null) || !(nearestGnome == null))
		{
			_goalPickup = nearestPickup;
			_goalGnome = nearestGnome;
			_goalRugrat = null;
			// Exactly one of the two is non-null here, and that one is claimed.
			_claimed.Add((object)nearestGnome ?? nearestPickup);
			SetState(MState.Fetch);
		}
	}

	private void HoarderFetch(float dt)
	{
		// The goal comes from the thief first, then the gnome, then the pickup. It is null when
		// none of them remains.
		Vector3? goal = ((_goalRugrat != null) ? new Vector3?(_goalRugrat.transform.position) : ((_goalGnome != null) ? new Vector3?(_goalGnome.transform.position) : ((_goalPickup != null && _goalPickup.Rigidbody != null) ? new Vector3?(_goalPickup.Rigidbody.position) : null)));
		// The fetch is abandoned if the thief stops holding or flees, the gnome can no longer be
		// grabbed, the pickup is moving, or 25 s pass.
		if (!goal.HasValue || (_goalRugrat != null && (!_goalRugrat.Holding || _goalRugrat.State == MState.Flee)) || (_goalGnome != null && !_goalGnome.CanBeGrabbed) || (_goalPickup != null && _goalPickup.Rigidbody.linearVelocity.sqrMagnitude > 1f) || _stateTime > 25f)
		{
			ReleaseGoals();
			SetState(MState.Roam);
			return;
		}
		// The hoarder walks 1.4 times faster when chasing a thief.
		MoveTowards(goal.Value, (_goalRugrat != null) ? (Def.WalkSpeed * 1.4f) : Def.WalkSpeed, dt);
		if (!(Vector3.Distance(Flat(transform.position), Flat(goal.Value)) > 1.1f))
		{
			if (_goalRugrat != null)
			{
				RobRugrat(_goalRugrat);
			}
			else if (_goalGnome != null)
			{
				_heldGnome = _goalGnome;
				_gnomeHome = _goalGnome._owner;
				_goalGnome.BeCarriedBy(this);
			}
			else
			{
				_heldPickup = _goalPickup;
				_heldPickup.Rigidbody.isKinematic = true;
			}
			_goalPickup = null;
			_goalGnome = null;
			_goalRugrat = null;
			Log.Info($"{Def.Name} #{NetId} grabbed {(_heldGnome != null ? "a gnome" : (_heldPickup != null) ? _heldPickup.itemInstance.item.displayName : "nothing")}");
			// Robbing can yield nothing, so the next state depends on whether anything is actually
			// held.
			SetState(Holding ? MState.Investigate : MState.Roam);
		}
	}

	/// <summary>
	/// Moves the thrower's pickup or gnome into the hoarder's hands and claims it. The robbed
	/// thrower becomes the gnome's home, and it is unclaimed and made to flee.
	/// </summary>
	private void RobRugrat(Monster baby)
	{
		if (baby._heldPickup != null)
		{
			_heldPickup = baby._heldPickup;
			baby._heldPickup = null;
			_heldPickup.Rigidbody.isKinematic = true;
			_claimed.Add(_heldPickup);
		}
		else if (baby._heldGnome != null)
		{
			_heldGnome = baby._heldGnome;
			baby._heldGnome = null;
			_gnomeHome = baby;
			_heldGnome.BeCarriedBy(this);
			_claimed.Add(_heldGnome);
		}
		baby.Unclaim();
		baby.StartFlee();
		Log.Info($"{Def.Name} #{NetId} robbed {baby.Def.Name} #{baby.NetId}!");
	}

	/// <summary>
	/// Only pickups and gnomes are entries in _claimed; the thief goal is simply cleared.
	/// </summary>
	private void ReleaseGoals()
	{
		if (_goalPickup != null)
		{
			_claimed.Remove(_goalPickup);
		}
		if (_goalGnome != null)
		{
			_claimed.Remove(_goalGnome);
		}
		_goalPickup = null;
		_goalGnome = null;
		_goalRugrat = null;
	}

	private void DropAtNest()
	{
		// The drop spot is within ±0.8 m of the nest on x and z, and 0.4 m up.
		Vector3 spot = _hoardNest + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0.4f, UnityEngine.Random.Range(-0.8f, 0.8f));
		if (_heldPickup != null && _heldPickup.Rigidbody != null)
		{
			Pickup heldPickup = _heldPickup;
			heldPickup.Rigidbody.position = spot;
			heldPickup.transform.position = spot;
			heldPickup.Rigidbody.isKinematic = false;
			heldPickup.ForceSync();
			_claimed.Remove(heldPickup);
			// Only pickups join _nestItems, so only they are watched for theft. A dropped gnome is
			// placed at ground level, loses its owner, and is frozen.
			_nestItems.Add(heldPickup);
		}
		if (_heldGnome != null)
		{
			Monster heldGnome = _heldGnome;
			_claimed.Remove(heldGnome);
			heldGnome.transform.position = spot - Vector3.up * 0.4f;
			heldGnome._owner = null;
			heldGnome.SetState(MState.Frozen);
		}
		_heldPickup = null;
		_heldGnome = null;
		_gnomeHome = null;
		Log.Info($"{Def.Name} #{NetId} adds to its nest ({_nestItems.Count} items)");
		SetState(MState.Roam);
	}

	public bool IsL4D => Def.Behaviour.StartsWith("l4d_");

	/// <summary>
	/// True while latched or killing. A charger also counts during Attack with a target when
	/// _l4dCarry is set.
	/// </summary>
	public bool L4DHolding
	{
		get
		{
			if (!IsL4D)
			{
				return false;
			}
			if (State != MState.Latched && State != MState.Kill)
			{
				if (Def.Behaviour == "l4d_charger" && State == MState.Attack && TargetActor != -1)
				{
					return _l4dCarry;
				}
				return false;
			}
			return true;
		}
	}

	private void L4DSetup()
	{
		// The shove trigger is a child on the Interactable layer. Example: Radius 0.5 and Height
		// 1.4 give a 0.75 m sphere placed 0.7 m up; the height is capped at 1 m and the radius
		// never falls below 0.6.
		GameObject shove = new GameObject("Shove");
		shove.layer = LayerMask.NameToLayer("Interactable");
		shove.transform.SetParent(transform, false);
		shove.transform.localPosition = Vector3.up * Mathf.Min(1f, Def.Height * 0.5f);
		shove.AddComponent<SphereCollider>().radius = Mathf.Max(0.6f, Def.Radius * 1.5f);
		shove.AddComponent<ShoveOff>().Monster = this;
		if (Def.Behaviour == "l4d_smoker")
		{
			_tongue = new GameObject("Tongue").AddComponent<LineRenderer>();
			_tongue.transform.SetParent(transform, false);
			// The tongue material is built once, when _tongueMat is null, and reused after that.
			if (_tongueMat == null)
			{
				_tongueMat = new Material(Plugin.Cache.LitShader())
				{
					name = "CWRM smoker tongue"
				};
				_tongueMat.SetColor("_BaseColor", new Color(0.55f, 0.16f, 0.2f));
				_tongueMat.SetFloat("_Smoothness", 0.7f);
			}
			_tongue.sharedMaterial = _tongueMat;
			_tongue.startWidth = 0.05f;
			_tongue.endWidth = 0.035f;
			_tongue.positionCount = 2;
			_tongue.enabled = false;
		}
		// Only the master client puts the witch in Sit.
		if (PhotonNetwork.IsMasterClient && Def.Behaviour == "l4d_witch")
		{
			SetState(MState.Sit);
		}
	}

	private void ThinkL4D(float dt)
	{
		// Both cooldowns count down every tick, and nothing here stops them going below zero.
		_l4dCd -= dt;
		_l4dThrowCd -= dt;
		// Flee overrides every behaviour but the witch's.
		if (State == MState.Flee && Def.Behaviour != "l4d_witch")
		{
			L4DRetreat(dt);
			StickToGround();
			return;
		}
		switch (Def.Behaviour)
		{
		case "l4d_hunter":
			ThinkHunterL4D(dt);
			break;
		case "l4d_charger":
			ThinkChargerL4D(dt);
			break;
		case "l4d_smoker":
			ThinkSmokerL4D(dt);
			break;
		case "l4d_witch":
			ThinkWitchL4D(dt);
			break;
		case "l4d_tank":
			ThinkTankL4D(dt);
			break;
		}
		// A hunter in Attack is not snapped to the ground.
		if (State != MState.Attack || Def.Behaviour != "l4d_hunter")
		{
			StickToGround();
		}
	}

	private void L4DRoam(float dt)
	{
		if (State != MState.Roam)
		{
			SetState(MState.Roam);
		}
		Roam(dt);
		// The monster roams at least 1 s before it looks for targets, and it ignores targets that
		// are already pinned.
		if (!(_stateTime < 1f))
		{
			Target target = FindSeen();
			if (target != null && !Pins.Instance.IsPinned(target.ActorId))
			{
				Acquire(target);
				L4DPerchReset();
				SetState(MState.Notice);
			}
		}
	}

	private bool L4DKeepTarget(float dt)
	{
		// A pinned target is kept only when it is this monster's own victim. An unseen target is
		// kept until _l4dLost reaches _giveUpAfter.
		if (ValidTarget() && (!Pins.Instance.IsPinned(_target.ActorId) || _l4dVictim?.Key == _target.Key))
		{
			if (CanSee(_target))
			{
				_l4dLost = 0f;
				_lastSeen = _target.Ground;
				return true;
			}
			if ((_l4dLost += dt) < _giveUpAfter)
			{
				return true;
			}
		}
		// Failing that, any seen unpinned target is taken over. Otherwise the monster roams, and
		// the method returns false.
		Target target = FindSeen();
		if (target != null && !Pins.Instance.IsPinned(target.ActorId))
		{
			Acquire(target);
			_l4dLost = 0f;
			return true;
		}
		_target = null;
		TargetActor = -1;
		SetState(MState.Roam);
		return false;
	}

	private float FlatDist(Vector3 a, Vector3 b)
	{
		return Vector3.Distance(Flat(a), Flat(b));
	}

	private bool L4DElevated
	{
		get
		{
			if (_target != null)
			{
				// Elevated means standing at least perch_min metres (1.5 by default) above the
				// target's ground.
				return transform.position.y - _target.Ground.y >= S("perch_min", 1.5f);
			}
			return false;
		}
	}

	private void L4DPerchReset()
	{
		_perch = null;
		_perchDone = false;
		_perchSearch = 0f;
	}

	/// <summary>
	/// Returns true only while walking to a perch. The search ends for good once the monster is
	/// elevated, is within 3 m flat, finds no perch, runs past perch_time (8 s by default), or
	/// arrives within 0.8 m.
	/// </summary>
	private bool L4DSeekPerch(float dt)
	{
		if (_perchDone || _target == null)
		{
			return false;
		}
		if (L4DElevated || FlatDist(transform.position, _target.Ground) < 3f)
		{
			_perchDone = true;
			_perch = null;
			return false;
		}
		if (!_perch.HasValue)
		{
			// While _perchSearch is positive, no new perch is looked for.
			if ((_perchSearch -= dt) > 0f)
			{
				return false;
			}
			_perch = FindPerch();
			if (!_perch.HasValue)
			{
				_perchDone = true;
				return false;
			}
			_perchUntil = Time.time + S("perch_time", 8f);
			Log.Info($"{Def.Name} #{NetId} heads for high ground {_perch.Value.y - _target.Ground.y:F1} m up");
		}
		if (Time.time > _perchUntil || FlatDist(transform.position, _perch.Value) < 0.8f)
		{
			_perchDone = true;
			_perch = null;
			return false;
		}
		MoveTowards(_perch.Value, Def.ChaseSpeed, dt);
		return true;
	}
}
