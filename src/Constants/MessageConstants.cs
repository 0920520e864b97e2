/*
 * Russian user-facing messages: the plugin is not configured to run, and it must be started on the
 * main terminal.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    public static class MessageConstants
    {
        public const string PluginIsNotConfiguredMessage = "Плагин не настроен для запуска";

        public const string PluginShouldBeRunOnTheMainTerminal = "Плагин должен быть запущен на главной кассе";
    }
}
