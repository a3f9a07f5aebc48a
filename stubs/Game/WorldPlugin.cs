// Plain stand-in for the game (not the real thing): the plug-in loader's marker attribute.
using System;

/// <summary>Marks a static class as a plug-in; the loader runs its static constructor.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningPluginAttribute : Attribute
{
    public string ID;
    public string Version;
    public bool VanillaCompatible;

    public ContentWarningPluginAttribute(string id, string version, bool vanillaCompatible)
    {
        ID = id;
        Version = version;
        VanillaCompatible = vanillaCompatible;
    }
}
