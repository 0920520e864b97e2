/*
 * Builds a text fingerprint of a kitchen product item, not a digest, so that two items compare
 * equal when their identity, amount, product, deletion flag and modifiers all match. Fields are
 * joined with '|', and each modifier adds "Id:Amount:Deleted".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services;

public class HashService : IHashService
{
    public string GetItemHash(IKitchenOrderProductItem productItem)
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append(productItem.Id);
        stringBuilder.Append('|');
        stringBuilder.Append(productItem.Amount);
        stringBuilder.Append('|');
        stringBuilder.Append(productItem.Product.Id);
        stringBuilder.Append('|');
        stringBuilder.Append(productItem.Deleted);

        // Modifiers are sorted by Id so the result does not depend on their stored order. Two
        // modifiers in either order give, for example, "...|False|A:1:False|B:2:True".
        IEnumerable<IKitchenOrderModifierItem> modifiers = productItem.Modifiers.OrderBy(m => m.Id);

        foreach (IKitchenOrderModifierItem modifier in modifiers)
        {
            stringBuilder.Append('|');
            stringBuilder.Append(modifier.Id);
            stringBuilder.Append(':');
            stringBuilder.Append(modifier.Amount);
            stringBuilder.Append(':');
            stringBuilder.Append(modifier.Deleted);
        }

        return stringBuilder.ToString();
    }
}
