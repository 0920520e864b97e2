using System.Collections.Generic;
using Brarovo.Front.Api.Integration.Combo.Common;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Gives the combo specifications from the cloud combo service that carry a kitchen tag.
    /// </summary>
    internal interface IComboSpecificationProvider
    {
        IReadOnlyList<ComboSpecification> GetCombosWithKitchenTags();
    }
}
