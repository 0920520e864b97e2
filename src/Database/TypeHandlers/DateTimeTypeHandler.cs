using System.Data;
using Dapper;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.TypeHandlers;

public class DateTimeTypeHandler : SqlMapper.TypeHandler<DateTime>
{
    /// <summary>
    /// Written with the current culture's default format, so Parse must run under the same culture
    /// to read the value back.
    /// </summary>
    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        parameter.Value = value.ToString();
        parameter.DbType = DbType.DateTime;
    }

    public override DateTime Parse(object value)
    {
        return DateTime.Parse((string)value);
    }
}
