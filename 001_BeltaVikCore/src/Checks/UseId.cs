/*
 * Lists the services someone might host; Website is first and so the default value.
 */
namespace BeltaVik.Core.Checks;

/// <summary>What someone might want to run at home.</summary>
public enum UseId
{
    Website,
    RemoteAccess,
    Files,
    GameServer,
    Fediverse,
    Mail,
}
