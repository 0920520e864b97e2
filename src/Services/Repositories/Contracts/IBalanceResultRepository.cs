using System;
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

/// <summary>
/// Store for the balancer results, one per kitchen order, used to restore the queue loads after a
/// restart.
/// </summary>
public interface IBalanceResultRepository
{
    void AddOrUpdate(BalanceResult balanceResult);

    BalanceResult? Get(Guid kitchenOrderId);

    IReadOnlyCollection<BalanceResult> GetAll();
}
