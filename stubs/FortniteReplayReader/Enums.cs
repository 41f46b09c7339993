// Stand-in du paquet Unreal.Core : seuls les membres que Coffres.ReplayReader appelle.
namespace Unreal.Core.Models.Enums;

public enum ParseMode { Minimal, Normal, Full }

public enum RepLayoutCmdType { Property, PropertyBool, PropertyInt, PropertyUInt32, PropertyFloat, PropertyDouble, PropertyString, PropertyName, PropertyObject }
