using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Utils
{
    /// <summary>
    /// Argument checks used at the top of constructors.
    /// </summary>
    public static class CheckThat
    {
        /// <summary>
        /// Throws ArgumentNullException with the parameter's name when the value is null.
        /// </summary>
        public static void IsNotNull<T>(T value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }
}
