using System.Data;
using System.Globalization;
using Dapper;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.TypeHandlers;

public class DateTimeTypeHandler : SqlMapper.TypeHandler<DateTime>
{
    /// <summary>
    /// Written as invariant "yyyy-MM-dd HH:mm:ss.FFFFFFF" text with no offset, so SQLite's date
    /// functions read it as the local wall-clock time and Parse reads it back to the tick under any
    /// culture; the kind is not kept.
    /// </summary>
    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        parameter.Value = value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        parameter.DbType = DbType.DateTime;
    }

    public override DateTime Parse(object value)
    {
        return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
    }
}
