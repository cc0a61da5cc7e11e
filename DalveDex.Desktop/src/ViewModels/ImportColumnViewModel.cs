using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Data.Import;

namespace DalveDex.Desktop.ViewModels;

/// <summary>One column of the imported table and the role it is read as.</summary>
/// <remarks>
/// Changing a role tells the owner through the callback given at construction.
/// </remarks>
public sealed partial class ImportColumnViewModel : ObservableObject
{
    private readonly Action<ImportColumnViewModel> onRoleChanged;

    public ImportColumnViewModel(
        int index,
        string header,
        string sample,
        ColumnRole role,
        Action<ImportColumnViewModel> onRoleChanged)
    {
        ArgumentNullException.ThrowIfNull(onRoleChanged);
        this.onRoleChanged = onRoleChanged;

        Index = index;
        Header = header;
        Sample = sample;
        // The field is set directly rather than through Role, because the generated setter would
        // run OnRoleChanged and call the owner back before this object is even handed to it.
        this.role = role;
    }

    /// <summary>The column's zero-based position in the source table.</summary>
    public int Index { get; }

    /// <summary>The header the file gave the column, or an empty string.</summary>
    public string Header { get; }

    /// <summary>A short run of the column's non-empty values, for the operator to choose by.</summary>
    public string Sample { get; }

    /// <summary>Every role the import speaks, including the one that leaves a column out.</summary>
    public static IReadOnlyList<ColumnRole> AvailableRoles { get; } = Enum.GetValues<ColumnRole>();

    [ObservableProperty]
    private ColumnRole role;

    /// <summary>
    /// This runs after the new value is stored, so the owner reads the updated Role from the
    /// instance it is passed. Setting the same role again raises nothing.
    /// </summary>
    partial void OnRoleChanged(ColumnRole value) => onRoleChanged(this);
}
