/*
 * Describes one recorded monster sighting as a content event. MonsterIndex picks the definition
 * from Plugin.Cache.Monsters, which supplies the value, name and comments, with defaults when the
 * index is out of range. Serialize and Deserialize carry only NetId and WorldPosition.
 */
using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace CWRepoMonsters;

/// <summary>Content event for a monster sighting; ids start at 2600.</summary>
public class RepoContentEvent : ContentEvent
{
    public const ushort BaseId = 2600;
    public const string CommentPrefix = "CWRM:";

    public int MonsterIndex; public int NetId; public Vector3 WorldPosition;

    /// <summary>
    /// Covers ids 2600 to 2663, one for each monster index 0 to 63, matching GetID; for example,
    /// index 5 gives 2605.
    /// </summary>
    public static bool Owns(ushort id) => id >= BaseId && id < BaseId + 64;

    MonsterDef Def => MonsterIndex >= 0 && MonsterIndex < Plugin.Cache.Monsters.Count ? Plugin.Cache.Monsters[MonsterIndex] : null;

    public override float GetContentValue() => Def?.ContentValue ?? 50f;
    public override ushort GetID() => (ushort)(BaseId + MonsterIndex);
    public override string GetName() => "REPO " + (Def?.Name ?? "Monster");
    // Unique per monster via NetId.
    public override int GetUniqueID() => 26000000 + NetId;
    public override string[] GetAllComments()
    {
        var comments = Def?.Comments ?? new[] { "what IS that" };
        var res = new string[comments.Length];
        for (var i = 0; i < comments.Length; i++) res[i] = CommentPrefix + comments[i];
        return res;
    }
    public override Comment GenerateComment()
    {
        var all = GetAllComments();
        // Random.Range with int bounds excludes the upper bound, so any comment can be picked and
        // the index never runs past the end.
        return new Comment(all[UnityEngine.Random.Range(0, all.Length)]);
    }

    public override void Serialize(BinarySerializer serializer) { serializer.WriteInt(NetId); serializer.WriteFloat3(WorldPosition); }
    public override void Deserialize(BinaryDeserializer deserializer) { NetId = deserializer.ReadInt(); WorldPosition = deserializer.ReadFloat3(); }
}
