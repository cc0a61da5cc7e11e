/*
 * Holds three fixed lists of display strings for control order, monument kind and source, each
 * built once and exposed through a read-only list interface.
 */
namespace DalveDex.Survey.Control;

public static class ControlVocabulary
{
    /// <summary>
    /// The four numbered orders come first, in rank order, followed by classes that carry no
    /// numbered order.
    /// </summary>
    public static IReadOnlyList<string> Orders { get; } = ["First order", "Second order", "Third order", "Fourth order", "GNSS observed", "Traverse station", "Unclassified"];
    public static IReadOnlyList<string> Monuments { get; } = ["Concrete pillar", "Concrete beacon", "Iron pin", "Steel rod", "Rock mark", "Nail and washer", "Temporary peg"];
    public static IReadOnlyList<string> Sources { get; } = ["Government control", "Client supplied", "Previous survey", "GNSS observation", "Total station traverse"];
}
