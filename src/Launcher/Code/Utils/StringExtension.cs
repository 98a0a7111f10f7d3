using System;
using System.IO;
using System.Text;

namespace Launcher.Code.Utils;
/// <summary>
/// 扩展常用的字符串方法
/// </summary>
public static class StringExtension
{
    /// <summary>
    /// 把Byte数组转换成用指定编码的字符串
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string BytesToString(this byte[] bytes, Encoding encoding)
    {
        if (bytes == null)
        {
            return null;
        }
        return encoding.GetString(bytes.AsSpan());
    }

    /// <summary>
    /// 把Byte数组转换成用指定编码的字符串（使用流能解决大数据量）
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string LargeBytesToString(this byte[] bytes, Encoding encoding)
    {
        if (bytes == null)
        {
            return null;
        }
        using MemoryStream stream = new MemoryStream(bytes);
        // StreamReader detects a leading byte order mark and drops it, and the mark can override
        // encoding. BytesToString keeps the mark as a character instead.
        using var reader = new StreamReader(stream, encoding);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// 把字符串转换成用指定编码的Byte数组
    /// </summary>
    /// <param name="text"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static byte[] StringToBytes(this string text, Encoding encoding)
    {
        // Null or empty text gives null here, not an empty array.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        return encoding.GetBytes(text);
    }

    /// <summary>
    /// 把字符串转换成用指定编码的Byte数组（使用流能解决大数据量）
    /// </summary>
    /// <param name="text"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static byte[] LargeStringToBytes(this string text, Encoding encoding)
    {
        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, encoding);
        writer.Write(text);
        // Without Flush, characters still buffered in the writer would be missing from ToArray.
        // The UTF-8 preamble is 3 bytes; an encoding without one slices off nothing.
        writer.Flush();
        //去掉StreamWriter写在开头的编码前导符（BOM），与GetBytes的结果一致
        return stream.ToArray()[encoding.GetPreamble().Length..];
    }
}//Class_end
