using System.Data;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;

/// <summary>
/// Plugin database: opens connections, creates the schema and removes rows older than the data
/// TTL.
/// </summary>
public interface IDbContext
{
    IDbConnection CreateConnection();

    Task InitSchemaAsync();

    Task ClearOldData();
}
