// 替代品：LitJson 不能从此处的 NuGet 获取，这是按启动器的调用写的最小实现，
// 只含启动器用到的成员，解析交给 System.Text.Json。
using System.Text.Json;

namespace LitJson;
/// <summary>
/// Json文本有误或无法写出时抛出
/// </summary>
public class JsonException : Exception
{
    public JsonException(string message, Exception inner = null) : base(message, inner) { }
}

/// <summary>
/// 把Json文本解析成JsonData
/// </summary>
public static class JsonMapper
{
    public static JsonData ToObject(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return Convert(document.RootElement);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new JsonException(e.Message, e);
        }
    }

    /// <summary>
    /// 启动器只用 T = JsonData
    /// </summary>
    public static T ToObject<T>(string json)
    {
        // Unlike LitJson, which maps the text onto any type T, this stub only casts the parsed
        // JsonData, so any T other than JsonData or object throws InvalidCastException.
        return (T)(object)ToObject(json);
    }

    private static JsonData Convert(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                JsonData obj = new JsonData();
                obj.SetJsonType(JsonType.Object);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    obj[property.Name] = Convert(property.Value);
                }
                return obj;
            case JsonValueKind.Array:
                JsonData array = new JsonData();
                array.SetJsonType(JsonType.Array);
                foreach (JsonElement item in element.EnumerateArray())
                {
                    array.Add(Convert(item));
                }
                return array;
            case JsonValueKind.String:
                return new JsonData(element.GetString());
            case JsonValueKind.Number:
                return element.TryGetInt64(out long value) ? new JsonData(value) : new JsonData(element.GetDouble());
            case JsonValueKind.True:
            case JsonValueKind.False:
                return new JsonData(element.GetBoolean());
            default:
                return null;
        }
    }
}
