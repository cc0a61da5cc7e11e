/*
 * Holds the editable settings of a survey plan, from title-block details through text and border
 * options to the control inset. The CommunityToolkit.Mvvm source generator turns each
 * [ObservableProperty] field into a public property named with a capital first letter that raises
 * change notifications, so bindings can track it. The class must stay partial so the generator can
 * add those properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout;

namespace DalveDex.Desktop.ViewModels;

public sealed partial class SurveyPlanViewModel : ObservableObject
{
    /// <summary>
    /// The generated SelectedScale setter raises PropertyChanged only when the new value differs
    /// from the stored one.
    /// </summary>
    [ObservableProperty]
    private string selectedScale;

    [ObservableProperty]
    private string coordinateSystem;

    [ObservableProperty]
    private string client;

    [ObservableProperty]
    private string location;

    [ObservableProperty]
    private string town;

    [ObservableProperty]
    private string localGovernment;

    [ObservableProperty]
    private string state;

    [ObservableProperty]
    private string surveyor;

    [ObservableProperty]
    private string planNumber;

    [ObservableProperty]
    private int sheetIndex;

    [ObservableProperty]
    private double offsetX;

    [ObservableProperty]
    private double offsetY;

    [ObservableProperty]
    private string selectedReferencePoint;

    [ObservableProperty]
    private bool automaticTextHeight;

    /// <summary>
    /// Custom text height is kept as a string, unlike the double offsets above.
    /// </summary>
    [ObservableProperty]
    private string customTextHeight;

    [ObservableProperty]
    private bool alignNorthArrow;

    [ObservableProperty]
    private string masterFont;

    [ObservableProperty]
    private bool useMasterFont;

    [ObservableProperty]
    private bool masterBold;

    [ObservableProperty]
    private bool masterItalic;

    [ObservableProperty]
    private PlanTextCase textCase;

    [ObservableProperty]
    private string outerBorder;

    [ObservableProperty]
    private string innerBorder;

    [ObservableProperty]
    private bool autoQleaderCrowdedLabels;

    [ObservableProperty]
    private SurveyPlanMode planMode;

    [ObservableProperty]
    private ControlInsetPosition insetPosition;

    [ObservableProperty]
    private ControlInsetSize insetSize;

    /// <summary>
    /// Inset dimensions, position and scale are also held as strings.
    /// </summary>
    [ObservableProperty]
    private string insetWidth;

    [ObservableProperty]
    private string insetHeight;

    [ObservableProperty]
    private string insetX;

    [ObservableProperty]
    private string insetY;

    [ObservableProperty]
    private string insetScale;

    [ObservableProperty]
    private KeyPlanFrameShape keyPlanFrameShape;

    /// <summary>
    /// Set ControlMapX and ControlMapY through their generated properties, because assigning these
    /// fields directly skips change notification.
    /// </summary>
    [ObservableProperty]
    private double controlMapX;

    [ObservableProperty]
    private double controlMapY;
}
