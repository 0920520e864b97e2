/*
 * Carries a single nullable column name that a query result can be mapped onto.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.Models;

internal sealed class TableColumnInfo
{
    public string? Name { get; set; }
}
