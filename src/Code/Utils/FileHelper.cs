/*
 * Static helpers that read or write a whole file as bytes or text, synchronously or
 * asynchronously, with every such read and write serialized through one shared semaphore
 * regardless of path, plus two chunked copy routines that report progress. Reads return null for
 * an empty path or a missing file. Writes return false for an empty path or payload; otherwise
 * they call PathHelper.CheckAndCompletePath to create the folder and an empty file before writing.
 * When an async caller passes no CancellationTokenSource, one is borrowed from
 * CancellationTokenSourcePool and returned in finally. The copy routines do not take the
 * semaphore.
 */
namespace Launcher.Code.Utils
{
    /// <summary>
    /// 文件帮助类
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 文件锁（不限定线程，异步读写在await之后可以在其它线程释放）
        /// </summary>
        private static readonly SemaphoreSlim m_FileLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 读取文件字节串(同步)
        /// </summary>
        /// <param name="path">文件路径</param>
        public static byte[] ReadBytes(string path)
        {
            // Null or empty paths and missing files yield null rather than an exception. The
            // existence check runs before the lock is taken, so an I/O exception from the read
            // itself still propagates, after finally has released the lock.
            if (string.IsNullOrEmpty(path))
                return null;
            if (!File.Exists(path))
                return null;
            byte[] bytes = null;
            try
            {
                m_FileLock.Wait();
                bytes = File.ReadAllBytes(path);
            }
            finally
            {
                m_FileLock.Release();
            }
            return bytes;
        }

        /// <summary>
        /// 读取文本文件的内容(同步)
        /// </summary>
        /// <param name="path">文件路径</param>
        public static string ReadText(string path)
        {
            // Same contract as ReadBytes. File.ReadAllText detects the encoding from a byte order
            // mark and otherwise decodes as UTF-8.
            if (string.IsNullOrEmpty(path))
                return null;
            if (!File.Exists(path))
                return null;
            string _content = null;
            try
            {
                m_FileLock.Wait();
                _content = File.ReadAllText(path);
            }
            finally
            {
                m_FileLock.Release();
            }
            return _content;
        }

        /// <summary>
        /// 写文件(同步)
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="bytes">字节串</param>
        public static bool WriteBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // A zero-length array is rejected, so this method cannot produce an empty file. False
            // comes only from these input checks; I/O failures throw instead.
            if (bytes == null || bytes.Length == 0)
                return false;
            // Creates missing folders and an empty placeholder file outside the lock.
            // File.WriteAllBytes then overwrites the whole file.
            PathHelper.CheckAndCompletePath(path, true);
            try
            {
                m_FileLock.Wait();
                File.WriteAllBytes(path, bytes);
            }
            finally
            {
                m_FileLock.Release();
            }
            return true;
        }

        /// <summary>
        /// 写文件(同步)
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="content">文本内容</param>
        public static bool WriteText(string path, string content)
        {
            // An empty string is rejected just as an empty array is in WriteBytes, so text cannot
            // be cleared through this method.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(content))
                return false;
            PathHelper.CheckAndCompletePath(path, true);
            try
            {
                m_FileLock.Wait();
                File.WriteAllText(path, content);
            }
            finally
            {
                m_FileLock.Release();
            }
            return true;
        }

        /// <summary>
        /// 读取文件字节串(异步)
        /// </summary>
        /// <param name="path">文件路径</param>
        public static async Task<byte[]> ReadBytesAsync(string path, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            if (!File.Exists(path))
                return null;
            bool _createCts = false;
            // A borrowed source only supplies a token and nothing here cancels it, so such a read
            // runs to completion or failure. _createCts records that the source must go back to
            // the pool.
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            byte[] bytes = null;
            try
            {
                // Awaiting the semaphore instead of blocking frees the caller's thread. After
                // ConfigureAwait(false) the release may run on a pool thread, which SemaphoreSlim
                // permits.
                await m_FileLock.WaitAsync();
                bytes = await File.ReadAllBytesAsync(path, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // If the token is cancelled, the read throws OperationCanceledException. The lock
                // and any pooled source are still released before the exception propagates.
                m_FileLock.Release();
                if (_createCts)
                    CancellationTokenSourcePool.ReturnCts(cts);
            }
            return bytes;
        }

        /// <summary>
        /// 读取文本文件的内容(异步)
        /// </summary>
        /// <param name="path">文件路径</param>
        public static async Task<string> ReadTextAsync(string path, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            if (!File.Exists(path))
                return null;
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            string _content = null;
            try
            {
                await m_FileLock.WaitAsync();
                _content = await File.ReadAllTextAsync(path, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                m_FileLock.Release();
                if (_createCts)
                    CancellationTokenSourcePool.ReturnCts(cts);
            }
            return _content;
        }

        /// <summary>
        /// 写文件(异步)
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="bytes">字节串</param>
        public static async Task<bool> WriteBytesAsync(string path, byte[] bytes, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (bytes == null || bytes.Length == 0)
                return false;
            // Runs before any source is borrowed, so a failure while creating the folder or
            // placeholder file leaves the pool untouched.
            PathHelper.CheckAndCompletePath(path, true);
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            try
            {
                await m_FileLock.WaitAsync();
                await File.WriteAllBytesAsync(path, bytes, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                m_FileLock.Release();
                if (_createCts)
                    CancellationTokenSourcePool.ReturnCts(cts);
            }
            return true;
        }

        /// <summary>
        /// 写文件(异步)
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="content">文本内容</param>
        public static async Task<bool> WriteTextAsync(string path, string content, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(content))
                return false;
            PathHelper.CheckAndCompletePath(path, true);
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            try
            {
                await m_FileLock.WaitAsync();
                await File.WriteAllTextAsync(path, content, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                m_FileLock.Release();
                if (_createCts)
                    CancellationTokenSourcePool.ReturnCts(cts);
            }
            return true;
        }

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="dest">目标文件路径</param>
        /// <param name="onProgress">进度回调</param>
        public static async Task CopyFileAsync(string src, string dest, CancellationTokenSource cts, Action<long> onProgress = null)
        {
            // Clearing attributes such as ReadOnly on an existing destination lets FileMode.Create
            // truncate and overwrite it.
            if (File.Exists(dest))
                File.SetAttributes(dest, FileAttributes.Normal);
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            // Neither stream is opened under m_FileLock, and a missing source throws
            // FileNotFoundException here. The destination's folder must already exist.
            using (FileStream _sourceStream = new FileStream(src, FileMode.Open, FileAccess.Read))
            using (FileStream _destStream = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                byte[] _buffer = new byte[64 * 1024]; // 64k缓冲区
                int _bytesRead;
                try
                {
                    while ((_bytesRead = await _sourceStream.ReadAsync(_buffer, 0, _buffer.Length, cts.Token)) > 0)
                    {
                        await _destStream.WriteAsync(_buffer, 0, _bytesRead, cts.Token);
                        // The callback gets the size of each chunk, not a running total. A 150 KB
                        // file reports 65536, 65536 and 22528.
                        onProgress?.Invoke(_bytesRead);
                    }
                }
                catch (OperationCanceledException)
                {
                    // 捕获并重新抛出
                    throw;
                }
                catch (Exception)
                {
                    // 捕获并重新抛出
                    throw;
                }
                finally
                {
                    // The pooled source goes back before the using blocks dispose the streams.
                    if (_createCts)
                        CancellationTokenSourcePool.ReturnCts(cts);
                }
            }
        }

        /// <summary>
        /// 复制文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="dest">目标文件路径</param>
        /// <param name="onProgress">进度回调</param>
        public static async Task CopyFileAsync(string src, string dest, CancellationTokenSource cts, Action<long, long> onProgress = null)
        {
            if (File.Exists(dest))
                File.SetAttributes(dest, FileAttributes.Normal);
            bool _createCts = false;
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            // The total is read before the copy starts. A missing source throws
            // FileNotFoundException here, before any stream is opened.
            long _totalBytes = new FileInfo(src).Length;
            long _copiedBytes = 0;
            using (FileStream _sourceStream = new FileStream(src, FileMode.Open, FileAccess.Read))
            using (FileStream _destStream = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                byte[] _buffer = new byte[64 * 1024]; // 64k缓冲区
                int _bytesRead;
                try
                {
                    while ((_bytesRead = await _sourceStream.ReadAsync(_buffer, 0, _buffer.Length, cts.Token)) > 0)
                    {
                        await _destStream.WriteAsync(_buffer, 0, _bytesRead, cts.Token);
                        _copiedBytes += _bytesRead;
                        // Reports the running total against the size read above. A 150 KB file
                        // gives (65536, 153600), then (131072, 153600), then (153600, 153600).
                        onProgress?.Invoke(_copiedBytes, _totalBytes); // 报告进度
                    }
                }
                catch (OperationCanceledException)
                {
                    // 捕获并重新抛出
                    throw;
                }
                catch (Exception)
                {
                    // 捕获并重新抛出
                    throw;
                }
                finally
                {
                    if (_createCts)
                        CancellationTokenSourcePool.ReturnCts(cts);
                }
            }
        }
    }
}
