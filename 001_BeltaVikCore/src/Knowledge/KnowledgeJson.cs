/*
 * Declares the carriers.json row shape and a source-generated System.Text.Json context that
 * KnowledgeBase uses to read carriers, observed networks and provider profiles.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaVik.Core.Knowledge;

/// <summary>
/// One row of carriers.json — read via source generation, so KnowledgeBase need not reach for reflection.
/// </summary>
public class Carrier
{
    public string? MccMnc { get; set; }
    public string? Name { get; set; }
}
