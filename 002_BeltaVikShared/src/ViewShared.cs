/*
 * Carries an id, a token and a keep-until time as text.
 */
namespace BeltaVik.Shared;

public class ViewShared
{
    public string Id { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public string KeepUntil { get; set; } = string.Empty;
}
