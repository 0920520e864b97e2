/*
 * Configuration entry matching items by production place and preparation status codes, with the
 * status code to bump them to.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class AdjacentItemsPredicate
    {
        public string ProductionPlaceCode { get; set; }

        public string PreparationStatusCode { get; set; }

        public string BumpToStatusCode { get; set; }
    }
}
