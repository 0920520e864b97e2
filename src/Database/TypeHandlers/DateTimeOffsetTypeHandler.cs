/*
 * Lets Dapper store DateTimeOffset values as round-trip "o" text in a string parameter and read
 * them back by parsing that text, so the offset and fractional seconds are kept.
 */
using System.Data;
using Dapper;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.TypeHandlers;

public class DateTimeOffsetTypeHandler : SqlMapper.TypeHandler<DateTimeOffset>
{
    public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
    {
        parameter.Value = value.ToString("o");
        parameter.DbType = DbType.String;
    }

    public override DateTimeOffset Parse(object value)
    {
        return DateTimeOffset.Parse((string)value);
    }
}
