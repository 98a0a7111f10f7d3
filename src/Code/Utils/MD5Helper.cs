/*
 * Computes MD5 digests as hex strings for strings and files, and compares file digests for
 * equality. GetMD5 and GetFileMD5 return lowercase hex, while GetStrongMD5Hash returns uppercase.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Code.Utils
{
    /// <summary>
    /// MD5帮助类
    /// </summary>
    public static class MD5Helper
    {
        /// <summary>
        /// 获取强MD5哈希值
        /// 先用MD5加密输入字符串，得到一个组合字符串
        /// 再对组合字符串使用固定秘钥和MD5加密，得到第一步
        /// 最后对第一步结果再使用MD5加密，因为第一步的结果全是MD5加密组合起来的字符串，再使用MD5加密确保所有字符串都按统一规则加密
        /// </summary>
        /// <param name="input">加密数据</param>
        /// <param name="key">秘钥</param>
        public static string GetStrongMD5Hash(string input, string key = "YOUR_MD5_KEY")
        {
            // Each part is the uppercase 32-character hex of an MD5 digest with the dashes
            // stripped. The 64-character concatenation is then hashed again the same way.
            string _combinedString = BitConverter.ToString(MD5.HashData(Encoding.Default.GetBytes(input))).Replace("-", "")
                              + BitConverter.ToString(MD5.HashData(Encoding.Default.GetBytes(key))).Replace("-", "");
            return BitConverter.ToString(MD5.HashData(Encoding.Default.GetBytes(_combinedString))).Replace("-", "");
        }

        /// <summary>
        /// 将字符串转换为MD5哈希值
        /// </summary>
        /// <param name="input">加密数据</param>
        public static string GetMD5(string input)
        {
            StringBuilder _sb = new StringBuilder();
            byte[] _bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
            for (int i = 0; i < _bytes.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, giving 32 characters.
                _sb.Append(_bytes[i].ToString("x2"));
            }
            return _sb.ToString();
        }

        /// <summary>
        /// 计算文件MD5值并比较
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="md5">md5值</param>
        /// <returns>两个MD5值是否相等</returns>
        public static bool CompareFileMD5(string filePath, string md5)
        {
            // This is an ordinal, case-sensitive comparison. A missing or unreadable file gives
            // null and so false, unless md5 is also null.
            return GetFileMD5(filePath) == md5;
        }

        /// <summary>
        /// 比较同路径两个文件MD5值
        /// </summary>
        /// <param name="filePath1">文件路径1</param>
        /// <param name="filePath2">文件路径2</param>
        /// <returns>两个MD5值是否相等</returns>
        public static bool CompareTwoFileMD5(string filePath1, string filePath2)
        {
            string _md51 = GetFileMD5(filePath1);
            string _md52 = GetFileMD5(filePath2);
            // The null check keeps two missing files from counting as equal.
            return _md51 != null && _md51 == _md52;
        }

        /// <summary>
        /// 获取文件MD5值
        /// </summary>
        /// <param name="path">字符串路径</param>
        /// <returns>返回string</returns>
        public static string GetFileMD5(string path)
        {
            if (!File.Exists(path))
                return null;
            string _md5Str = null;
            StringBuilder _sb = new StringBuilder();
            try
            {
                // MD5.HashData reads the stream to its end. Any exception while opening or reading
                // is swallowed, leaving the result null.
                using (FileStream _fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    byte[] _retval = MD5.HashData(_fileStream);
                    for (int i = 0; i < _retval.Length; i++)
                        _sb.Append(_retval[i].ToString("x2"));
                    _md5Str = _sb.ToString();
                }
            }
            catch (Exception) { }
            finally
            {
                _sb.Clear();
            }
            return _md5Str;
        }
    }
}
