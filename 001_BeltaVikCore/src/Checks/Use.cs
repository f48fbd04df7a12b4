namespace BeltaVik.Core.Checks;

public enum UseVerdict { Possible, Workaround, NotPossible, CannotTell }
public enum UseId { Website, RemoteAccess, Files, GameServer, Fediverse, Mail }
