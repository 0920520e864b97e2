using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

/// <summary>
/// Builds a text fingerprint of a product item, so that a changed item gives a different string.
/// </summary>
public interface IHashService
{
    string GetItemHash(IKitchenOrderProductItem productItem);
}
