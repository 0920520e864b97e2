using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Plugin log with one minimum level; messages below it are dropped.
    /// </summary>
    public interface IPluginLogger
    {
        void Information(string message);

        void Warning(string message);

        void Error(string message);

        void Error(Exception exception, string message);
    }
}
