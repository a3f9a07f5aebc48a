// Plain stand-in for the game (not the real thing): filmable content events, their providers and comments.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core.Serizalization;

/// <summary>Something filmed that is worth views; sent over the wire as its id plus its own bytes.</summary>
public abstract class ContentEvent
{
    public abstract float GetContentValue();
    public abstract ushort GetID();
    public abstract string GetName();
    public abstract int GetUniqueID();
    public abstract string[] GetAllComments();
    public abstract Comment GenerateComment();
    public abstract void Serialize(BinarySerializer serializer);
    public abstract void Deserialize(BinaryDeserializer deserializer);
}

/// <summary>A content event as seen in one frame of the camera.</summary>
public class ContentEventFrame
{
    public ContentEvent contentEvent;
    public float seenAmount;
    public float time;

    public ContentEventFrame(ContentEvent contentEvent, float seenAmount, float time)
    {
        this.contentEvent = contentEvent;
        this.seenAmount = seenAmount;
        this.time = time;
    }
}

/// <summary>A thing in the world that adds content events when a camera sees it.</summary>
public abstract class ContentProvider : MonoBehaviour
{
    public abstract void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time);
}

/// <summary>Turns a content event id back into an empty event of its kind.</summary>
public static class ContentEventIDMapper
{
    /// <summary>The game's own events by id (the host fills it).</summary>
    public static readonly Dictionary<ushort, Func<ContentEvent>> Events = new Dictionary<ushort, Func<ContentEvent>>();

    /// <summary>The game's own lookup; null for an id it does not know.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ContentEvent GetContentEvent(ushort id) => Events.TryGetValue(id, out Func<ContentEvent> make) ? make() : null;
}

/// <summary>A viewer comment on a filmed video.</summary>
public class Comment
{
    public string Text;
    /// <summary>True when the comment names a player.</summary>
    public bool Detailed;
    /// <summary>The named player's name, or null.</summary>
    public string Player;

    public Comment(string text)
    {
        Text = text;
    }
}

/// <summary>Shows comments; their text is a localization key.</summary>
public static class CommentUI
{
    /// <summary>Localized texts by key (the host fills it).</summary>
    public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

    /// <summary>The game's own lookup: the localized text, or the key itself when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalizedText(Comment comment) =>
        comment.Text != null && Texts.TryGetValue(comment.Text, out string text) ? text : comment.Text;
}
