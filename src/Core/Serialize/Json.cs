/*
 * Converts a value to T by writing it to JSON with Newtonsoft and reading it back with the same
 * settings. camelCase renames the properties and ignoreNulls leaves null values out, so a null
 * member then keeps T's default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Core.Serialize;

public static class Json
{
    /// <summary>
    /// Converts a value to T through JSON
    /// </summary>
    public static T To<T>(object value, bool camelCase, bool ignoreNulls)
    {
        var settings = new JsonSerializerSettings
                       {
                           ContractResolver  = camelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver(),
                           NullValueHandling = ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include
                       };

        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, settings), settings);
    }
}
