/*
 * Mutable per-modifier view for templates: the amount, default amount, name and smart-grill flag.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Razor;

public sealed class TemplateModifierInfo
{
    public decimal Amount { get; set; }

    public string Name { get; set; }

    public decimal DefaultAmount { get; set; }

    public bool SmartGrill { get; set; }
}
