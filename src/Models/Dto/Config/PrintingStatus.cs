namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    /// <summary>
    /// The configuration's integer printingStatus of a terminal; 0 means the terminal prints
    /// nothing.
    /// </summary>
    public enum PrintingStatus
    {
        SpecialGril = 1,
        PickList = 2
    }
}
