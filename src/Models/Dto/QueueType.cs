/*
 * Mutable queue-type settings: an id, code and name, a flag for using all cooking places, and an
 * explicit list of cooking-place ids.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

public sealed class QueueType
{
    public string Id { get; set; }

    public int Code { get; set; }

    public string Name { get; set; }

    public bool UseAllCookingPlaces { get; set; }

    public List<Guid> CookingPlaces { get; set; }
}
