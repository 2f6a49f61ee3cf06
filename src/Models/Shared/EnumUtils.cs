/*
 * Reads enum metadata through reflection: Description and StringValue attributes, value lists as
 * ints, lookup of a member by its description, and readable names for HTTP status codes used by
 * ApiResult messages. Conversions to int go through Convert.ToInt32.
 */
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace telmeRex.ServicePlatform.Models.Shared;

public static class EnumUtils
{
    public static string GetDescription(Enum value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        var result = value.ToString();

        // Combined or undefined values match no field, so GetField returns null and the enum name
        // is returned as is.
        var attributes = value.GetType().GetField(result)?
            .GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
        if (attributes is { Length: > 0 })
        {
            result = attributes[0].Description;
        }

        return result;
    }

    public static System.Collections.IList ToList(Type type)
    {
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        var list = new System.Collections.ArrayList();

        var enumValues = Enum.GetValues(type);

        foreach (Enum value in enumValues)
        {
            // Convert.ToInt32 throws OverflowException for a member outside the int range, such as
            // a large ulong value.
            list.Add(new KeyValuePair<int, string>(Convert.ToInt32(value), GetDescription(value)));
        }

        return list;
    }

    public static IEnumerable<int> GetValues(Type type)
    {
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        return Enum.GetValues(type).Cast<Enum>().Select(value => Convert.ToInt32(value)).ToList();
    }

    public static string? GetStatusCodeDescription(int? statusCode)
    {
        if (statusCode is null)
        {
            return default;
        }

        // A code with no HttpStatusCode member, such as 499, turns into the text "499" and passes
        // the regex unchanged.
        var enumName = ((HttpStatusCode)statusCode.Value).ToString();

        // OK is returned as is because the regex would otherwise split it into "O K".
        if (statusCode == (int)HttpStatusCode.OK)
            return enumName;

        // Inserts a space before each capital not at a word start, so "InternalServerError"
        // becomes "Internal Server Error".
        return Regex.Replace(enumName, "(\\B[A-Z])", " $1");
    }
    
    public static string? GetStringValue(Enum value)
    {
        string output = null;
        Type type = value.GetType();

        if (type.GetField(value.ToString()).GetCustomAttributes(typeof(StringValue), false) is StringValue[] attrs
            && attrs.Length > 0)
        {
            output = attrs[0].Value;
        }

        return output;
    }

    public static string GetEnumDescription(this Enum enumValue)
    {
        // Unlike GetDescription, a member without a Description attribute throws instead of
        // falling back to its name.
        if (enumValue.GetType().GetField(enumValue.ToString()).GetCustomAttribute(typeof(DescriptionAttribute)) is not DescriptionAttribute attr)
            throw new ArgumentException("Item not found.", nameof(enumValue));

        return attr.Description;
    }

    public static T GetEnumValueByDescription<T>(this string description) where T : Enum 
    {
        // Members are checked in value order and the first case-insensitive match wins; any member
        // reached before the match must carry a Description, or GetEnumDescription throws.
        foreach (Enum enumValue in Enum.GetValues(typeof(T)))
        {
            if (string.Equals(enumValue.GetEnumDescription(), description, StringComparison.CurrentCultureIgnoreCase))
            {
                return (T)enumValue;
            }
        }

        throw new ArgumentException("Not found.", nameof(description));
    }
}

/// <summary>
/// Attribute holding a string for an enum member, read by GetStringValue.
/// </summary>
public class StringValue : Attribute
{
    private string _value;

    public StringValue(string value)
    {
        _value = value;
    }

    public string Value => _value;
}
