namespace BeltaVik.Core.Mail;

public enum ListingState { Clean, Listed, CannotTell }
public enum PortState { Open, Blocked, Unknown }
