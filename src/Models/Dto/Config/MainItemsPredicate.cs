/*
 * Same shape as AdjacentItemsPredicate, except ProductionPlaceCode here is a Guid rather than a
 * string.
 */
using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class MainItemsPredicate
    {
        public Guid ProductionPlaceCode { get; set; }

        public string PreparationStatusCode { get; set; }

        public string BumpToStatusCode { get; set; }
    }
}
