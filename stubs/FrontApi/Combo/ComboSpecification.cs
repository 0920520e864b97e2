// Stand-in for the combo service client, written for this project.
namespace Brarovo.Front.Api.Integration.Combo.Common;

/// <summary>A combo as the combo service describes it.</summary>
public sealed class ComboSpecification
{
    /// <summary>The promotion the combo comes from.</summary>
    public Guid SourceActionId { get; set; }

    /// <summary>The tag printed on the kitchen items of the combo.</summary>
    public string KitchenTag { get; set; }
}
