/*
 * Mutable model for a template that renders one kitchen order product item. Besides the order and
 * item, it holds two tag groups, line and cash names, a cancel flag, the modifier rows, the logger
 * and the context service.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Razor;

public sealed class SpecGrillModel
{
    public IKitchenOrder KitchenOrder { get; set; }

    public IProductTagGroup SgTag { get; set; }

    public IProductTagGroup PsgTag { get; set; }

    /// <summary>
    /// The setter is internal, so templates can read the line name, and CashName below, while only
    /// code in this assembly can assign them.
    /// </summary>
    public string LineName { get; internal set; }

    public string CashName { get; internal set; }

    public bool IsCancel { get; set; }

    /// <summary>
    /// Each tuple is one modifier row: its parent id, amount, next item id, name, default amount,
    /// smart-grill flag and deleted flag.
    /// </summary>
    public List<(Guid? parentId, decimal amount, Guid nextItemId, string name, decimal modifierDefaultItemAmount, bool smartGrill, bool Deleted)> Modifiers { get; set; }

    [Obsolete]
    public List<string> ModStrings { get; set; }

    public IKitchenOrderProductItem KitchenOrderProductItem { get; set; }

    public IPluginLogger Log { get; set; }
    
    public IPluginContextService ContextService { get; set; }
}
