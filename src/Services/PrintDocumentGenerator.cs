/*
 * Renders printable documents as strings from named Razor templates. Each public method copies its
 * inputs into a template-specific model, adds the plugin logger and the plugin context service so
 * the template can write to the log and query the host, and passes the template name and model to
 * the Razor runner. The text the runner produces is returned unchanged.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Razor;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.DocumentGenerator;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using RazorEngine.Text;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Сервис для генерации печатных документов из шаблонов.
    /// </summary>
    internal sealed class PrintDocumentGenerator : IPrintDocumentGenerator
    {
        /// <summary>
        /// All three dependencies are shared with every model built here, not only used by this
        /// class.
        /// </summary>
        private readonly IPluginLogger _logger;
        private readonly IRazorRunnerService _razorRunnerService;
        private readonly IPluginContextService _pluginContextService;

        /// <summary>
        /// <inheritdoc cref="PrintDocumentGenerator"/>
        /// </summary>
        public PrintDocumentGenerator(IPluginLogger logger,
            IRazorRunnerService razorRunnerService,
            IPluginContextService pluginContextService)
        {
            // The checks run before any field is set, so a generator is never built with a missing
            // dependency.
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(razorRunnerService, nameof(razorRunnerService));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));

            _logger = logger;
            _razorRunnerService = razorRunnerService;
            _pluginContextService = pluginContextService;
        }

        /// <summary>
        /// Reading data.KitchenOrder throws NullReferenceException when data is null, so callers
        /// must pass a filled object. The fields are copied one to one into the model, together
        /// with IsCancel.
        /// </summary>
        public string GenerateSpecGrillDocument(SpecGrillDocumentData data)
        {
            // The template name must match a template known to the Razor runner. Log and
            // ContextService go into the model so the template itself can log and call host
            // operations.
            var result = RunCompile("SpecialGrillTemplate", new SpecGrillModel()
            {
                KitchenOrder = data.KitchenOrder,
                SgTag = data.SgTag,
                PsgTag = data.PsgTag,
                KitchenOrderProductItem = data.KitchenOrderProductItem,
                CashName = data.CashName,
                LineName = data.LineName,
                Modifiers = data.Modifiers,
                ModStrings = data.ModStrings,
                IsCancel = data.IsCancel,
                
                Log = _logger,
                ContextService = _pluginContextService
            });
            return result;
        }

        /// <summary>
        /// Генерация документа - пик-листа
        /// </summary>
        /// <param name="order">Заказ кухни</param>
        /// <param name="personalQueueTypeCode">Код типа очереди КДС.</param>
        /// <param name="sgTag">Группа признаков</param>
        /// <param name="lineName">Имя линии для отображения на пик-листе</param>
        /// <param name="comboTagDictionary">Словарь кодов комбо для пик-листа.</param>
        /// <returns>Сформированный документ.</returns>
        public string GeneratePickListDocument(
            IKitchenOrder order, 
            IProductTagGroup sgTag, 
            string lineName,
            string personalQueueTypeCode, 
            IReadOnlyDictionary<Guid, string> comboTagDictionary)
        {
            // The combo dictionary is passed through as given, keyed by Guid, for the template to
            // look up combo codes.
            var result = RunCompile("PickListTemplate", new PickListModel()
            {
                KitchenOrder = order,
                SgTag = sgTag,
                LineName = lineName,
                PersonalQueueTypeCode = personalQueueTypeCode,
                ComboTagDictionary = comboTagDictionary,
                
                Log = _logger,
                ContextService = _pluginContextService
            });
            return result;
        }

        /// <summary>
        /// Метод обертка для запуска шаблона RazorEngine.
        /// </summary>
        /// <param name="template">Имя шаблона.</param>
        /// <param name="model">Модель данных для шаблона.</param>
        /// <returns>Результат выполнения шаблона.</returns>
        private string RunCompile(string template, object model = null)
        {
            // Both template names and model types are decided by the public methods, and this
            // wrapper adds nothing beyond forwarding.
            return _razorRunnerService.RunCompile(template, model);
        }
    }
}
