namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts
{
    /// <summary>
    /// The file path is known only after TryInitConfigurationFile runs, so call it first.
    /// </summary>
    public interface IFileConfigurationService
    {
        /// <summary>
        /// Пытается создать файл конфигурации.
        /// Возвращает флаг, доступен ли файл (созданный или найденный существующий).
        /// </summary>
        bool TryInitConfigurationFile();

        /// <summary>
        /// Получить конфигурации из конфигурационного файла.
        /// </summary>
        PluginConfiguration GetConfigurationFromFile();

        /// <summary>
        /// Обновить конфигурационный файл.
        /// </summary>
        void UpdateConfigurationFile(PluginConfiguration configuration);
    }
}
