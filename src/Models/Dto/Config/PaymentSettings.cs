/*
 * Links a payment type id to the view mode used for orders paid that way.
 */
using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class PaymentSettings
    {
        public Guid PaymentTypeId { get; set; }
        public string ViewMode { get; set; }
    }
}
