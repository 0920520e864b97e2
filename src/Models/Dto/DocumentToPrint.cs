/*
 * Mutable carrier that links an item id to a document string, a print count and a hash.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto
{
    public sealed class DocumentToPrint
    {
        public System.Guid ItemId { get; set; }
        public string DocumentString { get; set; }
        public int PrintCount { get; set; }
        public string Hash { get; set; }
    }
}
