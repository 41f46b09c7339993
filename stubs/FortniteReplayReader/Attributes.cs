// Stand-in du paquet Unreal.Core : seuls les membres que Coffres.ReplayReader appelle.
using Unreal.Core.Models.Enums;

namespace Unreal.Core.Attributes;

/// <summary>La classe qui reçoit les propriétés du groupe d'export de ce chemin.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class NetFieldExportGroupAttribute(string path, ParseMode minimalParseMode = ParseMode.Normal) : Attribute
{
    public string Path { get; } = path;
    public ParseMode MinimalParseMode { get; } = minimalParseMode;
}

/// <summary>La propriété qui reçoit l'export de ce nom, lu selon son type.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NetFieldExportAttribute(string name, RepLayoutCmdType type) : Attribute
{
    public string Name { get; } = name;
    public RepLayoutCmdType Type { get; } = type;
}
