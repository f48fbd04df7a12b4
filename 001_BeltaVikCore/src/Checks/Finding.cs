/*
 * The result of one check: its id, outcome and summary key with arguments, plus Facts added by
 * chained With and WithKey calls that return the same instance.
 */
namespace BeltaVik.Core.Checks;

public class Finding
{
    public CheckId Id { get; set; }
    public Outcome Outcome { get; set; }
    public string? Summary { get; set; }
    public List<string> Args { get; set; } = [];
    public List<Fact> Facts { get; set; } = [];

    public static Finding Running(CheckId id) => new() { Id = id, Outcome = Outcome.Running };

    public Finding With(string label, string? text)
    {
        // Null or empty text adds no fact; WithKey always adds one.
        if (!string.IsNullOrEmpty(text)) Facts.Add(new Fact { Label = label, Text = text });
        return this;
    }

    public Finding WithKey(string label, string key, params string[] args)
    {
        Facts.Add(new Fact { Label = label, Key = key, Args = [.. args] });
        return this;
    }
}
