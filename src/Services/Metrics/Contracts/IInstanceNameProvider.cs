namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts {
    /// <summary>
    /// Gives the performance counter instance name of the process the plugin runs in.
    /// </summary>
    public interface IInstanceNameProvider {
        string GetInstanceName();
    }
}
