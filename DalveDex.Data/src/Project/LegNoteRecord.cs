/*
 * Immutable From-To note record; Observation is optional and defaults to empty.
 */
namespace DalveDex.Data.Project;

public sealed record LegNoteRecord(
    string From,
    string To,
    string Designation,
    string Label,
    string Observation = "");
