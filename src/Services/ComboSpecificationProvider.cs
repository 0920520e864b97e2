/*
 * Serves combo specifications from the process-wide memory cache and fetches them from the combo
 * specification client when the cache has no usable entry. A fetched list is stored under one
 * fixed key with an absolute expiry taken from plugin settings, but only when the list is not
 * empty. An empty result is therefore returned without being cached, and the next call fetches
 * again. Callers see only the combos whose kitchen tag is not blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using Brarovo.Front.Api.Integration.Combo;
using Brarovo.Front.Api.Integration.Combo.Common;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    internal class ComboSpecificationProvider : IComboSpecificationProvider
    {
        /// <summary>
        /// MemoryCache.Default is shared across the whole process, so the fixed key below is what
        /// keeps this list apart from other cached entries.
        /// </summary>
        private readonly MemoryCache _cache = MemoryCache.Default;

        private const string CacheKey = "KOU.ComboServiceCachedCombos";
        
        public ComboSpecificationProvider(
            ILog log,
            IComboSpecificationClient comboSpecificationClient,
            PluginSettings pluginSettings)
        {
            if (pluginSettings == null)
            {
                throw new ArgumentNullException(nameof(pluginSettings));
            }

            // Zero is accepted and gives an expiry of the current moment. For example, a timeout
            // of 15 makes a stored list expire 15 minutes after the fetch.
            if (pluginSettings.KouComboExpirationTimeoutInMinutes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pluginSettings.KouComboExpirationTimeoutInMinutes));
            }

            _log = log ?? throw new ArgumentNullException(nameof(log));
            _comboSpecificationClient = comboSpecificationClient ?? throw new ArgumentNullException(nameof(comboSpecificationClient));

            _comboSettingsCacheExpirationTimeoutInMinutes = pluginSettings.KouComboExpirationTimeoutInMinutes;
        }

        private readonly ILog _log;
        private readonly IComboSpecificationClient _comboSpecificationClient;
        private readonly int _comboSettingsCacheExpirationTimeoutInMinutes;

        private IReadOnlyList<ComboSpecification> GetAvailableCombos()
        {
            var result = _comboSpecificationClient.GetCombos();

            if (result.Any())
            {
                _cache.Set(CacheKey, result, DateTimeOffset.UtcNow.AddMinutes(_comboSettingsCacheExpirationTimeoutInMinutes));

                _log.InfoFormat("Updated combos cache. New count: {0}. Combo data: '{1}'",
                    result.Count.ToString(),
                    JsonConvert.SerializeObject(result));
            }

            return result;
        }

        private IReadOnlyList<ComboSpecification> GetAvailableCachedCombos()
        {
            // Contains and Get are two separate lookups, so an entry that expires between them
            // falls through to a fresh fetch. A value of some other type under the key also falls
            // through.
            if (_cache.Contains(CacheKey) && _cache.Get(CacheKey) is IReadOnlyList<ComboSpecification> cachedCombos)
            {
                return cachedCombos;
            }

            return GetAvailableCombos();
        }

        /// <summary>
        /// The filter builds a new list on each call, and the cached list itself stays unfiltered.
        /// </summary>
        public IReadOnlyList<ComboSpecification> GetCombosWithKitchenTags()
            => GetAvailableCachedCombos()
                .Where(x => !string.IsNullOrWhiteSpace(x.KitchenTag))
                .ToList();
    }
}
