namespace CustomBuildings.Shared;

/// <summary>
/// A wall panel element of an exterior (see <see cref="ExteriorInfo.Panels"/>). Nothing reads a
/// panel's fields yet, so any listed in a file are read as empty panels.
/// </summary>
public class ExteriorPanel
{
}
