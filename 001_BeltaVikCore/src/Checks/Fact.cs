/*
 * A single labelled detail within a Finding, carrying either literal text or a key with arguments,
 * plus optional amount, currency, link, basis, agreement counts and date.
 */
namespace BeltaVik.Core.Checks;

public class Fact
{
    public string? Label { get; set; }
    public string? Text { get; set; }
    public string? Key { get; set; }
    public List<string> Args { get; set; } = [];
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public string? Link { get; set; }
    public string? Basis { get; set; }
    public int? Agree { get; set; }
    public int? Of { get; set; }
    public string? Date { get; set; }
}
