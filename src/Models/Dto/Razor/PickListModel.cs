/*
 * Mutable model passed to a pick-list template. It carries the kitchen order, one tag group, a
 * line name, a personal queue type code and a Guid-to-text combo tag lookup, plus the logger and
 * plugin context service.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Razor;

public sealed class PickListModel
{
    public IKitchenOrder KitchenOrder { get; set; }

    public IProductTagGroup SgTag { get; set; }

    public string LineName { get; set; }

    public string PersonalQueueTypeCode { get; set; }

    public IReadOnlyDictionary<Guid, string> ComboTagDictionary  { get; set; }

    public IPluginLogger Log { get; set; }
    
    public IPluginContextService ContextService { get; set; }
}
