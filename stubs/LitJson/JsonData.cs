// 替代品：LitJson 不能从此处的 NuGet 获取，这是按启动器的调用写的最小实现，
// 只含启动器用到的成员，解析与写出交给 System.Text.Json。
using System.Collections;
using System.Text.Json;

namespace LitJson;
/// <summary>
/// Json值的类型
/// </summary>
public enum JsonType
{
    None,
    Object,
    Array,
    String,
    Int,
    Long,
    Double,
    Boolean
}

/// <summary>
/// 一个Json值：对象、数组、字符串、数字或布尔值（Json的null用null引用表示）
/// </summary>
public class JsonData : IEnumerable
{
    private JsonType m_Type;
    private OrderedDictionary<string, JsonData> m_Object;
    private List<JsonData> m_Array;
    private string m_String;
    private long m_Long;
    private double m_Double;
    private bool m_Boolean;

    public JsonData() { }

    internal JsonData(string value) { m_Type = JsonType.String; m_String = value; }
    internal JsonData(long value) { m_Type = value is >= int.MinValue and <= int.MaxValue ? JsonType.Int : JsonType.Long; m_Long = value; }
    internal JsonData(double value) { m_Type = JsonType.Double; m_Double = value; }
    internal JsonData(bool value) { m_Type = JsonType.Boolean; m_Boolean = value; }

    public bool IsString => m_Type == JsonType.String;

    /// <summary>
    /// 对象的键数量或数组的元素数量
    /// </summary>
    public int Count => m_Type switch
    {
        JsonType.Object => m_Object.Count,
        JsonType.Array => m_Array.Count,
        _ => throw new InvalidOperationException("JsonData is not an object or an array")
    };

    public ICollection<string> Keys => AsObject().Keys;

    public JsonData this[string key]
    {
        get => AsObject()[key];
        set
        {
            if (m_Type == JsonType.None)
            {
                SetJsonType(JsonType.Object);
            }
            AsObject()[key] = value;
        }
    }

    public JsonData this[int index] => AsArray()[index];

    public bool ContainsKey(string key)
    {
        return AsObject().ContainsKey(key);
    }

    public JsonType GetJsonType()
    {
        return m_Type;
    }

    /// <summary>
    /// 设置类型，对象和数组会被清空
    /// </summary>
    public void SetJsonType(JsonType type)
    {
        m_Type = type;
        m_Object = type == JsonType.Object ? new OrderedDictionary<string, JsonData>() : null;
        m_Array = type == JsonType.Array ? new List<JsonData>() : null;
    }

    /// <summary>
    /// 向数组添加元素
    /// </summary>
    public int Add(JsonData value)
    {
        if (m_Type == JsonType.None)
        {
            SetJsonType(JsonType.Array);
        }
        AsArray().Add(value);
        return m_Array.Count - 1;
    }

    public IEnumerator GetEnumerator()
    {
        return AsArray().GetEnumerator();
    }

    /// <summary>
    /// 写成Json文本
    /// </summary>
    public string ToJson()
    {
        using MemoryStream stream = new MemoryStream();
        using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
        {
            Write(writer, this);
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonData data)
    {
        switch (data?.m_Type)
        {
            case null: writer.WriteNullValue(); break;
            case JsonType.Object:
                writer.WriteStartObject();
                foreach (var pair in data.m_Object)
                {
                    writer.WritePropertyName(pair.Key);
                    Write(writer, pair.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonType.Array:
                writer.WriteStartArray();
                foreach (JsonData item in data.m_Array)
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            case JsonType.String: writer.WriteStringValue(data.m_String); break;
            case JsonType.Int:
            case JsonType.Long: writer.WriteNumberValue(data.m_Long); break;
            case JsonType.Double: writer.WriteNumberValue(data.m_Double); break;
            case JsonType.Boolean: writer.WriteBooleanValue(data.m_Boolean); break;
            default: throw new JsonException("JsonData has no value to write");
        }
    }

    private OrderedDictionary<string, JsonData> AsObject()
    {
        return m_Object ?? throw new InvalidOperationException("JsonData is not an object");
    }

    private List<JsonData> AsArray()
    {
        return m_Array ?? throw new InvalidOperationException("JsonData is not an array");
    }

    public static explicit operator string(JsonData data)
    {
        // A null JsonData casts to null here, unlike LitJson, whose cast reads the instance's type
        // first and so throws a NullReferenceException.
        if (data == null)
        {
            return null;
        }
        return data.m_Type == JsonType.String ? data.m_String : throw new InvalidCastException("JsonData is not a string");
    }

    public static explicit operator int(JsonData data)
    {
        return data?.m_Type == JsonType.Int ? (int)data.m_Long : throw new InvalidCastException("JsonData is not an int");
    }
}
