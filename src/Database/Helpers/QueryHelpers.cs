/*
 * Builds column lists and VALUES tuples for SQL text from an entity type's own public instance
 * properties. The reflection work is done once per TEntity through static fields. Properties are
 * sorted by name, and ColumnNames and GetColumnValues leave out the same ones, so the nth value
 * always lines up with the nth column. Values become SQL literals directly: bools and enums as
 * bare numbers, dates as quoted text, and everything else as quoted invariant text.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Database.Helpers;

/// <summary>
/// Хэлпер для генерации запросов к БД.
/// </summary>
internal static class QueryHelpers<TEntity>
    where TEntity : class
{
    /// <summary>
    /// The round-trip format keeps fractional seconds and the offset.
    /// </summary>
    private const string DateTimeOffsetFormat = "o";

    /// <summary>
    /// Упорядоченные (по имени) <see cref="PropertyInfo"/> свойств сущности.
    /// </summary>
    private static readonly PropertyInfo[] PropertyInfos = typeof(TEntity)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
        .OrderBy(pi => pi.Name)
        .ToArray();

    /// <summary>
    /// Keeps scalar properties and strings, and leaves out nested classes and collections. String
    /// has to be named explicitly because it is IEnumerable. For example, properties Id (Guid),
    /// Items (List) and Name (string) give "Id,Name".
    /// </summary>
    private static readonly List<string> ColumnNamesInternal = PropertyInfos.Aggregate(new List<string>(), (list, pi) =>
    {
        var type = pi.PropertyType;
        if ((!IsCustomClass(type) && !typeof(IEnumerable).IsAssignableFrom(type))
            || type == typeof(string))
            list.Add(pi.Name);
        return list;
    });

    /// <summary>
    /// Имена колонок таблицы БД.
    /// Свойства, которые является сущностями или коллекциями сущностей / примитивов имен не будут.
    /// </summary>
    internal static readonly string ColumnNames 
        = string.Join(",", ColumnNamesInternal);

    /// <summary>
    /// Значения колонок по элементу.
    /// </summary>
    /// <param name="entity">Запись таблицы</param>
    internal static string GetColumnValues(TEntity entity)
    {
        List<string> columnValues = new();
        foreach (PropertyInfo pi in PropertyInfos)
        {
            Type type = pi.PropertyType;
            // Exactly the opposite of the filter in ColumnNamesInternal, which keeps values
            // aligned with ColumnNames.
            if ((IsCustomClass(type) || typeof(IEnumerable).IsAssignableFrom(type))
                && type != typeof(string))
                continue;
                
            columnValues.Add(GetPropertyValueString(entity, pi));
        }
        // Example: IsDeleted = true and Name = "it's" give "(1,'it''s')", ordered by property
        // name.
        return $"({string.Join(",", columnValues)})";
    }

    // Вернуть строковое представление значения постоянной. 
    private static string GetPropertyValueString(object? instance, PropertyInfo propertyInfo)
    {
        return ConvertValueToString(instance == null ? null : propertyInfo.GetValue(instance), propertyInfo.PropertyType);
    }

    private static string ConvertValueToString(object? value, Type propertyType)
    {
        // Numbers are written with the invariant culture, so a decimal is 1.5 and not 1,5.
        string? retVal = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        Type? underlyingType = Nullable.GetUnderlyingType(propertyType);
        if (underlyingType != null)
            propertyType = underlyingType;
        if (propertyType == typeof(Guid))
        {
            if (value == null)
                retVal = "00000000-0000-0000-0000-000000000000";
        }
        else if (propertyType == typeof(bool))
        {
            // A nullable bool or enum with no value is written as a bare NULL. True and false
            // become 1 and 0, which matches the INTEGER CHECK (x IN (0, 1)) columns.
            if (value == null)
                return "NULL";
            retVal = value.Equals(true) ? "1" : "0";
        }
        else if (propertyType.IsEnum)
        {
            if (value == null)
                return "NULL";
            // The enum is parsed from its name and written as a bare integer, so a member with
            // value 2 gives 2.
            object result = Enum.Parse(propertyType, value.ToString()!);
            return $"{(int) result}";
        }
        else if (propertyType == typeof(DateTime))
        {
            // DateTime is written to whole seconds with no offset. A null DateTime? becomes
            // DateTime.MinValue rather than NULL.
            return value == null
                ? $"'{DateTime.MinValue:yyyy-MM-dd HH:mm:ss}'"
                : $"'{((DateTime)value)
                    .ToString("yyyy-MM-dd HH:mm:ss")}'";
        }
        else if (propertyType == typeof(DateTimeOffset))
        {
            // Uses the same "o" text as DateTimeOffsetTypeHandler, so rows built here and rows
            // written through Dapper parameters share one textual form.
            return value == null
                ? $"'{DateTimeOffset.MinValue.ToString(DateTimeOffsetFormat)}'"
                : $"'{((DateTimeOffset)value).ToString(DateTimeOffsetFormat)}'";
        }
        // Doubling single quotes keeps the value inside its literal, so "it's" becomes 'it''s'. A
        // null of any other type ends up as '' rather than NULL.
        return $"'{retVal?.Replace("'", "''")}'"; 
    }

    private static bool IsCustomClass(Type propertyType)
    {
        // Interfaces are not classes, so a property typed as an interface is kept unless that
        // interface is IEnumerable.
        return !propertyType.IsValueType
               && propertyType != typeof(string)
               && propertyType.IsClass;
    }
}
