/*
 * Hosts a kitchen order balancer plugin. The constructor builds a dependency injection container,
 * stops early through the context service when the plugin is disabled or not on the main terminal,
 * then prepares the SQLite schema, the configuration and the compiled print templates. After that
 * it subscribes to order and kitchen order changes, adds menu buttons and external operations, and
 * starts the background services. Each subscription, button, operation and the container itself
 * goes into one composite disposable, so Dispose releases them all. Order and kitchen order events
 * are only handed to the order event manager, which does the actual processing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Database;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.BackgroundServices;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using IServiceProvider = System.IServiceProvider;

namespace Brarovo.Front.Api.KdsBalancerPlugin
{
    [PluginLicenseModuleId(21016318)]
    public sealed class KDSBalancerPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<EntityChangedEventArgs<IKitchenOrder>>
    {
        /// <summary>
        /// Filled by RegisterServices before the provider is built; anything added after
        /// BuildServiceProvider would not reach that provider.
        /// </summary>
        private readonly IServiceCollection _services;
        private readonly IPluginContextService _pluginContextService;
        private readonly IButtonService _buttonService;
        /// <summary>
        /// Collects every registration the plugin makes, so one Dispose call undoes them all in the
        /// order they were added.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        private readonly IOrderEventManager _orderEventManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IBumpService _bumpService;
        private readonly IPluginLogger _logger;
        private readonly ITerminalService _terminalService;

        public KDSBalancerPlugin()
        {
            _services = new ServiceCollection();
            RegisterServices();

            // All later services come from this one provider, and most are singletons, so each
            // interface resolves to the same instance for the plugin's lifetime.
            var provider = _services.BuildServiceProvider();
            _pluginContextService = provider.GetRequiredService<IPluginContextService>();
            // The context service is resolved first so these checks run before the database or the
            // network is touched. Both checks run, so both reasons can be reported.
            ShutdownIfDisabledOrNotMainTerminal(_pluginContextService);

            var dbContext = provider.GetRequiredService<IDbContext>();
            // Blocks until the schema exists, so repositories never see a missing table. GetResult
            // rethrows the original exception rather than an AggregateException, so a schema
            // failure aborts construction.
            dbContext.InitSchemaAsync().GetAwaiter().GetResult();

            _configurationManager = provider.GetRequiredService<IConfigurationManager>();
            // Must come before anything resolves PluginConfiguration: that singleton is built from
            // GetConfiguration on first resolve and then kept unchanged.
            _configurationManager.InitializeConfiguration(CancellationToken.None);

            _orderEventManager = provider.GetRequiredService<IOrderEventManager>();
            _buttonService = provider.GetRequiredService<IButtonService>();
            _bumpService = provider.GetRequiredService<IBumpService>();
            _logger = provider.GetRequiredService<IPluginLogger>();
            var razorRunnerService = provider.GetRequiredService<IRazorRunnerService>();
            _terminalService = provider.GetRequiredService<ITerminalService>();

            // Gives the Razor compiler the modules named here, the one holding PluginContext and
            // the one holding JsonConvert, so templates can use their types; this has to happen
            // before AddPrintTemplates compiles anything.
            razorRunnerService.UpdateRazorAssemblyReference(
                typeof(PluginContext).Assembly.ManifestModule.Name,
                new List<string> { typeof(Newtonsoft.Json.JsonConvert).Assembly.ManifestModule.Name });

            var settings = provider.GetRequiredService<PluginSettings>();
            AddPrintTemplates(razorRunnerService, settings);

            // The plugin observes both event streams itself through its two OnNext overloads.
            _subscriptions = new CompositeDisposable
            {
                _pluginContextService.SubscribeKitchenOrderChangedEvent(this),
                _pluginContextService.SubscribeOrderChangedEvent(this),
            };

            RegisterPluginMenuButtons();
            RegisterWindowsServiceMenuButtons();
            RegisterExternalOperations();

            // Unhandled exceptions in the application domain are logged only; this handler does
            // not stop or recover anything. Dispose removes it again.
            AppDomain.CurrentDomain.UnhandledException += ProcessUnhandledException;
            // Registering the removal as a disposable ties the handler's lifetime to Dispose.
            _subscriptions.Add(Disposable.Create(() => AppDomain.CurrentDomain.UnhandledException -= ProcessUnhandledException));

            StartBackgroundServices(provider);
            // The container goes in last, so Dispose releases everything above before it disposes
            // the singletons, which stops the background services.
            _subscriptions.Add(provider);
            // Not awaited, so the constructor returns without waiting for the web fetch.
            Task.Run(() => _configurationManager.RegisterConfigurationFetchFromBraratroWebAsync(CancellationToken.None));

            // Runs last, once the event subscriptions and the external operations are in place.
            _terminalService.EmergencySetBatchTerminalStatus();
        }

        /// <summary>
        /// Only enqueues; the order event manager does the processing, so this stays short on the
        /// notifying thread.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            _orderEventManager.Enqueue(value);
        }

        public void OnNext(EntityChangedEventArgs<IKitchenOrder> value)
        {
            _orderEventManager.Enqueue(value);
        }

        /// <summary>
        /// A stream error is logged and nothing else is done.
        /// </summary>
        public void OnError(Exception error)
        {
            _logger.Error(error, "Error while processing order event.");
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// The services come from the container as singletons. A fault in any one of them is logged
        /// and does not affect the others.
        /// </summary>
        private void StartBackgroundServices(ServiceProvider provider)
        {
            // OnlyOnFaulted means the continuation runs only when a start task fails; on success
            // or cancellation it is skipped. The returned tasks are not kept.
            provider.GetRequiredService<AutoBumpService>().StartAsync(CancellationToken.None)
                .ContinueWith(t => HandleFaultedTask(t), TaskContinuationOptions.OnlyOnFaulted);

            provider.GetRequiredService<CacheClearingService>().StartAsync(CancellationToken.None)
                .ContinueWith(t => HandleFaultedTask(t), TaskContinuationOptions.OnlyOnFaulted);

            provider.GetRequiredService<MetricPublisher>().StartAsync(CancellationToken.None)
                .ContinueWith(t => HandleFaultedTask(t), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void AddPrintTemplates(IRazorRunnerService razorRunnerService, PluginSettings settings)
        {
            // Templates are looked up in a Templates folder next to the plugin assembly. For
            // example, an assembly in C:\Plugins\Kds with the setting grill.cshtml yields
            // C:\Plugins\Kds\Templates\grill.cshtml; Path.Combine returns a rooted setting
            // unchanged.
            var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Each template is compiled under a fixed name bound to the model type passed with it.
            AddTemplate(razorRunnerService,
                Path.Combine(assemblyPath, "Templates", settings.SpecialGrillTemplatePath),
                "SpecialGrillTemplate",
                typeof(Models.Dto.Razor.SpecGrillModel));

            AddTemplate(razorRunnerService,
                Path.Combine(assemblyPath, "Templates", settings.PickListTemplatePath),
                "PickListTemplate",
                typeof(Models.Dto.Razor.PickListModel));
        }

        /// <summary>
        /// Each of its three failures, a missing file, a failed read or a failed compile, is logged
        /// and reported through Shutdown; nothing is compiled in those cases.
        /// </summary>
        private void AddTemplate(IRazorRunnerService razorRunnerService, string path, string templateName, Type modelType)
        {
            string template;
            if (!File.Exists(path))
            {
                var fileNotFoundError = $"No template with name [{templateName}] was found!.";
                _logger.Error(fileNotFoundError);
                _pluginContextService.Shutdown(fileNotFoundError);
                return;
            }

            try
            {
                template = File.ReadAllText(path);
            }
            catch
            {
                var fileNotFoundError = $"No template with name [{templateName}] was found!.";
                _logger.Error(fileNotFoundError);
                _pluginContextService.Shutdown(fileNotFoundError);
                return;
            }

            try
            {
                razorRunnerService.Compile(template, templateName, modelType);
            }
            catch (Exception ex)
            {
                var templateCompileError = $"Failed to compile template with name [{templateName}]!.";
                // Only the exception message is logged, not the stack trace.
                _logger.Error(templateCompileError + Environment.NewLine + ex.Message);
                _pluginContextService.Shutdown(templateCompileError);
            }
        }

        private static void ShutdownIfDisabledOrNotMainTerminal(IPluginContextService pluginContextService)
        {
            // Read from the application settings file, not from PluginSettings.
            if (!KdsBalancerPlugin.Properties.Settings.Default.IsEnabled)
            {
                pluginContextService.Shutdown("Плагин не настроен для запуска");
            }

            // The host terminal's settings decide this; a non-main terminal gets its own shutdown
            // reason.
            if (!pluginContextService.GetHostTerminalSettings().IsMainTerminal)
            {
                pluginContextService.Shutdown("Плагин должен быть запущен на главной кассе");
            }
        }

        private void RegisterServices()
        {
            // Transient, so each resolve creates a new adapter, unlike the singletons below.
            _services.AddTransient<ICloudContext, CloudContextAdapter>();
            _services.AddSingleton<CloudApi.Client.CloudApiClient>();
            _services.AddSingleton<CloudService>();
            // Settings are read once, on the first resolve, and kept for the plugin's lifetime.
            _services.AddSingleton<PluginSettings>(sp =>
            {
                var settingsManager = new SettingsManager(sp.GetRequiredService<ILog>());
                return settingsManager.GetSettings();
            });
            _services.AddSingleton<PluginConfiguration>(sp => sp.GetRequiredService<IConfigurationManager>().GetConfiguration());
            _services.AddSingleton<IPluginContextService, PluginContextService>();
            _services.AddSingleton<IBraratroWebClient, BraratroWebClient>();
            _services.AddSingleton<IButtonService, ButtonService>();
            _services.AddSingleton<IExternalDataManager, ExternalDataManager>();
            _services.AddSingleton<IConfigurationManager, ConfigurationManager>();
            _services.AddSingleton<ICloudApiConnectionService, CloudApiConnectionService>();
            _services.AddSingleton<IFileConfigurationService, FileConfigurationService>();
            _services.AddSingleton<IExternalConfigurationService, ExternalConfigurationService>();
            _services.AddSingleton<ICloudApiClient, CloudApiClientAdapter>();
            _services.AddSingleton<CloudApi.Client.ICloudServiceFactory, CloudServiceFactory>();
            // Resolves the host's logger from PluginContext when first requested.
            _services.AddSingleton<ILog>(_ => PluginContext.Log);
            _services.AddSingleton<IPluginLogger, PluginLogger>();
            _services.AddSingleton<Services.Metrics.Contracts.IInstanceNameProvider, DefaultInstanceNameProvider>();
            _services.AddSingleton<IRazorRunnerService, RazorRunnerService>();
            _services.AddSingleton<IHashService, HashService>();
            _services.AddSingleton<IPrintDocumentGenerator, PrintDocumentGenerator>();
            // Registered under its own type TimeProvider, so consumers that take TimeProvider get
            // the system clock.
            _services.AddSingleton(TimeProvider.System);
            _services.AddSingleton<ISpecGrillDataProvider, SpecGrillDataProvider>();
            _services.AddSingleton<IDbContext>(sp =>
            {
                var logger = sp.GetRequiredService<IPluginLogger>();
                var context = sp.GetRequiredService<IPluginContextService>();
                var settings = sp.GetRequiredService<PluginSettings>();
                // ReadWriteCreate creates Application.db in the plugin's data storage folder when
                // it is missing; the cache is private to each connection and foreign keys are
                // enforced on every connection opened with this string.
                var connectionStringBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = $"{context.GetDataStorageDirectoryPath()}/Application.db",
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                    Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Private,
                    ForeignKeys = true
                };
                return new DbContext(connectionStringBuilder.ToString(), logger, settings);
            });
            _services.AddSingleton<Integration.Combo.IComboSpecificationClient>(sp =>
            {
                var settings = sp.GetRequiredService<PluginSettings>();
                // Constructing the Uri throws when the configured URL is null or malformed, which
                // surfaces on first resolve of this client.
                return new Integration.Combo.ComboSpecificationClient(new Uri(settings.KouComboServiceUrl), settings.KouCrmId, settings.KouPassword);
            });
            _services.AddSingleton<IComboSpecificationProvider, ComboSpecificationProvider>();
            _services.AddSingleton<IKitchenOrderUpdaterContextFactory, KitchenOrderUpdaterContextFactory>();
            _services.AddSingleton<IRoutingRepository, RoutingRepository>();
            _services.AddSingleton<IOrderRepository, OrderRepository>();
            _services.AddSingleton<IHistoryRepository, HistoryRepository>();
            _services.AddSingleton<IOrderItemSlipRepository, OrderItemSlipRepository>();
            _services.AddSingleton<IBalanceResultRepository, BalanceResultRepository>();
            _services.AddSingleton<IComboTagService, ComboTagService>();
            // Metrics are registered before the provider and publisher that consume them;
            // resolution happens later, so this order only keeps the list together.
            AddMetrics();
            _services.AddSingleton<IMetricProvider, MetricProvider>();
            _services.AddSingleton<MetricPublisher>();
            _services.AddSingletonAs<ByOrderBalancer, IBalancer, IHasCache>();
            _services.AddSingletonAs<OrderFilter, IOrderFilter, IHasCache>();
            _services.AddSingletonAs<OrderDataExtractor, IOrderDataExtractor, IHasCache>();
            _services.AddSingletonAs<TerminalRouter, ITerminalRouter, IHasCache>();
            _services.AddSingletonAs<HistoryManager, IHistoryManager, IHasCache>();
            _services.AddSingleton<IPrintService, PrintService>();
            _services.AddSingleton<IExternalDataAdapter, ExternalDataAdapter>();
            _services.AddSingleton<IKitchenOrderUpdaterService, KitchenOrderUpdaterService>();
            // The queue carries event and bump contexts as one tuple, which the bump and order
            // event managers share.
            _services.AddSingleton<IEventQueueManager<(EventContext, BumpContext)>, PipelineManager>();
            _services.AddSingleton<IBumpService, BumpService>();
            _services.AddSingleton<IOrderEventManager, OrderEventManager>();
            _services.AddSingleton<AutoBumpService>();
            _services.AddSingleton<CacheClearingService>();
            _services.AddSingleton<ITerminalService, TerminalService>();
        }

        private void AddMetrics()
        {
            // Finds every concrete class implementing IMetric in the assembly that declares the
            // interface, so a new metric class needs no line here.
            var metricTypes = typeof(Services.Metrics.Contracts.IMetric).Assembly
                .GetTypes()
                .Where(type => typeof(Services.Metrics.Contracts.IMetric).IsAssignableFrom(type) &&
                               !type.IsInterface &&
                               !type.IsAbstract);

            foreach (var metricType in metricTypes)
            {
                // TryAddSingleton keeps a single registration per concrete type even if it is
                // added twice.
                _services.TryAddSingleton(metricType);
                // Forwards IMetric to the concrete registration, so a class X resolves as X and
                // also appears in IEnumerable<IMetric> as the same instance.
                _services.AddSingleton(typeof(Services.Metrics.Contracts.IMetric), sp =>
                    (Services.Metrics.Contracts.IMetric)sp.GetRequiredService(metricType));
            }
        }

        /// <summary>
        /// Disposing the composite releases the event subscriptions, the menu buttons, the external
        /// operations and the domain's exception handler, then disposes the container with its
        /// singletons, because all of them were added to it.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
        }

        /// <summary>
        /// Регитрирует элементы меню плагинов.
        /// </summary>
        private void RegisterPluginMenuButtons()
        {
            // The button handler starts the update on the thread pool and returns at once; any
            // failure is logged, not shown to the user.
            _subscriptions.Add(_buttonService.AddButtonToPluginsMenu("KDS: обновить конфигурацию", _ =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        _configurationManager.UpdateConfigurationFromBraratroWeb(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Error updating configuration from braratroWeb.");
                    }
                });
            }));
            // The plugins-menu handlers receive the bump methods directly, matching the signature
            // this menu passes.
            _subscriptions.Add(_buttonService.AddButtonToPluginsMenu("KDS: сбросить все заказы", _bumpService.BumpAllOrders));
            _subscriptions.Add(_buttonService.AddButtonToPluginsMenu("KDS: сбросить заказы терминала", _bumpService.BumpOrdersFromTerminal));
            _subscriptions.Add(_buttonService.AddButtonToPluginsMenu("KDS: сбросить заказ", _bumpService.BumpOrder));
        }

        /// <summary>
        /// Регитрирует элементы меню windows сервиса.
        /// </summary>
        private void RegisterWindowsServiceMenuButtons()
        {
            _subscriptions.Add(_buttonService.AddButtonToWindowsServiceMenu("KDS: обновить конфигурацию", _ =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        _configurationManager.UpdateConfigurationFromBraratroWeb(CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Error updating configuration from braratroWeb.");
                    }
                });
            }));
            // The Windows service menu passes only a context, so each bump call gets a tuple of
            // that context and null.
            _subscriptions.Add(_buttonService.AddButtonToWindowsServiceMenu("KDS: сбросить все заказы", ctx => _bumpService.BumpAllOrders((ctx, null))));
            _subscriptions.Add(_buttonService.AddButtonToWindowsServiceMenu("KDS: сбросить заказы терминала", ctx => _bumpService.BumpOrdersFromTerminal((ctx, null))));
            _subscriptions.Add(_buttonService.AddButtonToWindowsServiceMenu("KDS: сбросить заказ", ctx => _bumpService.BumpOrder((ctx, null))));
        }

        /// <summary>
        /// Регистрирует внешние операции.
        /// </summary>
        private void RegisterExternalOperations()
        {
            // All six operations share one plugin identifier and take and return strings; each
            // returned registration is disposable, so Dispose unregisters it.
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "GetTerminalStatus", _terminalService.GetTerminalStatus));
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "ChangeTerminalStatus", _terminalService.ChangeTerminalStatus));
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "GetLastOrders", _terminalService.GetTerminalOrdersHistory));
            // Bump requests from outside go through the same bump service used by the menu
            // buttons.
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "Bump", _bumpService.ProcessExternalRequest));
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "GetTerminals", _terminalService.GetTerminals));
            _subscriptions.Add(_pluginContextService.RegisterExternalOperation<string, string>("Brarovo.Front.Api.KDSBalancerPlugin", "SetBatchTerminalStatus", _terminalService.SetBatchTerminalStatus));
        }

        /// <summary>
        /// The null-conditional keeps the handler from throwing itself; the exception object is
        /// logged through its string form.
        /// </summary>
        private void ProcessUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
            _logger.Error($"Unhandled domain exception: {e?.ExceptionObject}");

        /// <summary>
        /// task.Exception is an AggregateException holding the failure of the background service's
        /// start task.
        /// </summary>
        private void HandleFaultedTask(Task task) =>
            _logger.Error(task.Exception, "Фоновый сервис завершился с ошибкой!");
    }
}
