namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts
{
    /// <summary>
    /// Stored entity with a local-time creation date; old rows are cleared by this date once they
    /// outlive the data TTL.
    /// </summary>
    public interface IHasCreationDate
    {
        System.DateTime DateCreated { get; }
    }
}
