/*
 * Declares three issue severity levels, numbered 0, 1 and 2 in declaration order.
 */
namespace DalveDex.Data.Validation;

public enum IssueSeverity
{
    Information,
    Warning,
    Error
}
