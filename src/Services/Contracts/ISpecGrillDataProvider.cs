using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Gives the special grill document data for one kitchen order item on a terminal, keeping
    /// track of what was already printed there.
    /// </summary>
    public interface ISpecGrillDataProvider
    {
        IEnumerable<SpecGrillDocumentData> GetData(IKitchenOrder order, IProductTagGroup sgTag, IProductTagGroup psgTag, string cashName, string lineName, Terminal terminal, Guid itemId);
    }
}
