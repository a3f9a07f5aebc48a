using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace CWRepoMonsters;

/// <summary>Records a content event for a REPO item while it is in view.</summary>
public class RepoItemContentProvider : ContentProvider
{
    public int ItemIndex = -1;

    public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
    {
        // A provider left at the default -1 records nothing.
        if (ItemIndex < 0) return;
        try { contentEvents.Add(new ContentEventFrame(new RepoItemContentEvent { ItemIndex = ItemIndex }, seenAmount, time)); }
        catch (Exception e) { Log.Warn("item content: " + e.Message); }
    }
}

public class RepoItemContentEvent : ContentEvent
{
    public const ushort BaseId = 2680;
    public int ItemIndex;

    /// <summary>
    /// Ids 2680 to 2699 belong to items. They start above the 64-id monster block that ends at
    /// 2663 and end below the cocoons' block that starts at 2700.
    /// </summary>
    public static bool Owns(ushort id) => id >= BaseId && id < BaseId + 20;

    ItemDef Def => ItemIndex >= 0 && ItemIndex < Plugin.Cache.Items.Count ? Plugin.Cache.Items[ItemIndex] : null;

    public override float GetContentValue() => Def?.ContentValue ?? 50f;
    public override ushort GetID() => (ushort)(BaseId + ItemIndex);
    public override string GetName() => "REPO " + (Def?.Name ?? "Item");
    /// <summary>
    /// Every item sighting shares unique id 0.
    /// </summary>
    public override int GetUniqueID() => 0;
    public override string[] GetAllComments() => (Def?.Comments ?? new[] { "what is that" }).Select(c => "CWRM:" + c).ToArray();
    public override Comment GenerateComment() { var all = GetAllComments(); return new Comment(all[UnityEngine.Random.Range(0, all.Length)]); }
    /// <summary>
    /// Nothing is serialized. The receiver recovers ItemIndex only from the event id.
    /// </summary>
    public override void Serialize(BinarySerializer serializer) { }
    public override void Deserialize(BinaryDeserializer deserializer) { }
}
