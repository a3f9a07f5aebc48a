using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CWRepoMonsters
{
    /// Makes a filmable moment of whatever kind Live names right now. Its value and
    /// comments come from that kind's row in world.json's "content".
    public class ModContentProvider : ContentProvider
    {
        public Func<string> Live;     // the kind going on right now, or null
        public int Instance;          // tells apart more than one of the same kind

        public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
        {
            try
            {
                int kind = ModContentEvent.IndexOf(Live?.Invoke());
                if (kind >= 0) contentEvents.Add(new ContentEventFrame(
                    new ModContentEvent { Kind = kind, Instance = Instance }, seenAmount, time));
            }
            catch (Exception e) { Log.Warn("mod content: " + e.Message); }
        }
    }

    /// A content event: the comment list and how much it is worth, read from the
    /// kind's row in world.json.
    public class ModContentEvent : ContentEvent
    {
        public const ushort BaseId = 2780;   // 16 ids
        public int Kind;
        public int Instance;

        private static Newtonsoft.Json.Linq.JObject Rows => Plugin.Cache.World.Raw["content"] as Newtonsoft.Json.Linq.JObject;

        // The kind names, in the order the rows are written; rows whose name starts with
        // an underscore are skipped.
        private static List<string> _kinds;
        /// <summary>
        /// Worked out once and kept, so a reordered world.json later on would not be picked up and
        /// would shift the ids.
        /// </summary>
        private static List<string> Kinds => _kinds ?? (_kinds = Rows?.Properties().Select(p => p.Name).Where(n => !n.StartsWith("_")).ToList() ?? new List<string>());

        /// Which of our content events a kind is, by its name.
        public static int IndexOf(string kind) => kind != null ? Kinds.IndexOf(kind) : -1;

        /// <summary>
        /// Kinds past the 16th get ids outside this range, and Owns reports them as not ours.
        /// </summary>
        public static bool Owns(ushort id) => id >= BaseId && id < BaseId + 16;
        private JObject Row => Kind >= 0 && Kind < Kinds.Count ? Rows[Kinds[Kind]] as JObject : null;

        public override float GetContentValue() => ((float?)Row?["value"]) ?? 100f;
        public override ushort GetID() => (ushort)(BaseId + Kind);
        /// The kind's name, or the mod's own when the kind is unknown.
        public override string GetName() => Kind < 0 || Kind >= Kinds.Count ? "ContentRepo" : Kinds[Kind];
        /// <summary>
        /// For example, kind 2 and instance 5 give 28020005. This stays unique only while Instance
        /// is below 10000.
        /// </summary>
        public override int GetUniqueID() => 28000000 + Kind * 10000 + Instance;

        // One fallback line when the row has none; every line carries the mod's prefix.
        public override string[] GetAllComments()
        {
            string[] txt = (Row?["comments"] as JArray)?.Select(x => (string)x).ToArray();
            if (txt == null || txt.Length == 0) txt = new[] { "what is going on" };
            return txt.Select(x => "CWRM:" + x).ToArray();
        }

        public override Comment GenerateComment()
        {
            string[] s = GetAllComments();
            return new Comment(s[UnityEngine.Random.Range(0, s.Length)]);
        }

        // The Kind travels in the ID, so all that rides the wire is which instance fired.
        public override void Serialize(Zorro.Core.Serizalization.BinarySerializer serializer) => serializer.WriteInt(Instance);
        /// <summary>
        /// The Kind is not read here; it has to be set from the ID on the receiving side.
        /// </summary>
        public override void Deserialize(Zorro.Core.Serizalization.BinaryDeserializer deserializer) => Instance = deserializer.ReadInt();
    }
}
