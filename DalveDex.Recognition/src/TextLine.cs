/*
 * A positioned line of recognised text whose Original returns Raw when set, else Text.
 */
namespace DalveDex.Recognition;

public sealed record TextLine(string Text, double X, double Y, double Confidence, ValueSource Source, string? Raw = null)
{
    public string Original => Raw ?? Text;
}
