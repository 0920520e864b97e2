namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums
{
    /// <summary>
    /// Which kitchen-order external data entry is meant: the KDS data or the states.
    /// </summary>
    public enum ExternalDataType
    {
        Data,
        State
    }
}
