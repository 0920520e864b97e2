/*
 * Lets Dapper write Guid values as their default hyphenated text and read them back with
 * Guid.Parse, so the TEXT Id columns hold plain strings.
 */
using System.Data;
using Dapper;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.TypeHandlers;

public sealed class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.Value = value.ToString();
        parameter.DbType = DbType.String;
    }

    public override Guid Parse(object value)
    {
        return Guid.Parse((string)value);
    }
}
