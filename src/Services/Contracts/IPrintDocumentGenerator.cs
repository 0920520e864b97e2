using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Generates the special grill and pick list print documents from their templates.
    /// </summary>
    internal interface IPrintDocumentGenerator
    {
        string GenerateSpecGrillDocument(SpecGrillDocumentData data);

        string GeneratePickListDocument(
            IKitchenOrder order,
            IProductTagGroup sgTag,
            string lineName,
            string personalQueueTypeCode,
            IReadOnlyDictionary<Guid, string> comboTagDictionary);
    }
}
