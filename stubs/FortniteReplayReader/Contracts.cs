// Stand-in du paquet Unreal.Core : seuls les membres que Coffres.ReplayReader appelle.
namespace Unreal.Core.Contracts;

/// <summary>Un groupe d'export décodé.</summary>
public interface INetFieldExportGroup { }
