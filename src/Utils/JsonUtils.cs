using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Utils
{
    public static class JsonUtils
    {
        /// <summary>
        /// Writes and reads the concrete type name of every object, so a value stored through an
        /// interface is read back as the same type.
        /// </summary>
        public static JsonSerializerSettings AllTypeNameHandlingSettings { get; } = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All
        };
    }
}
