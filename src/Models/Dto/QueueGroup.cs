/*
 * Mutable settings bag that groups queues under an id, code, name and integer priority, with a
 * list of source strings alongside.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

public sealed class QueueGroup
{
    public string Id { get; set; }

    public int Code { get; set; }

    public string Name { get; set; }

    public int Priority { get; set; }

    public List<string> Sources { get; set; }

    public List<Queue> Queues { get; set; }
}
