/*
 * Downloads one URL into savePath plus ".tmp", resumes a partial temporary file with an HTTP Range
 * request, checks the result by size and an optional MD5, then moves it to savePath. DownloadAsync
 * drives the flow: CheckServerSupport probes the server for the total size and picks the resume
 * point, Download streams the body through CopyToWithProgressAsync, Verify checks the file and
 * DownloadComplete renames it. The steps do not throw for ordinary failures; each writes its
 * outcome into m_DownloadResult. They also share m_ResumePosition, m_TotalSize, m_DownloadedSize
 * and m_RetryCount, so they must run in this order on one instance.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Launcher.Code.Utils
{
    /// <summary>
    /// 下载结果类型
    /// </summary>
    public enum DownloadResultType
    {
        /// <summary>
        /// This is the first member, value 0, so a default DownloadResult reads as Completed.
        /// </summary>
        Completed,
        /// <summary>
        /// Set only when the caller's token was cancelled. Never retried.
        /// </summary>
        Canceled,
        /// <summary>
        /// Set for a TimeoutException or for an OperationCanceledException the caller did not
        /// request, which is how an HttpClient timeout surfaces. Retried with backoff.
        /// </summary>
        Timeout,
        /// <summary>
        /// Size or MD5 mismatch after a full download. The temporary file is deleted and
        /// DownloadAsync does not retry.
        /// </summary>
        VerifyFailed,
        /// <summary>
        /// Covers a failed status code, a missing Content-Length, a rename failure or any other
        /// exception. Retried unless m_RetryCount was raised to its maximum.
        /// </summary>
        Exception
    }

    public struct DownloadResult
    {
        public DownloadResultType type;
        public string errorMsg;

        public DownloadResult(DownloadResultType type, string errorMsg = "")
        {
            this.type = type;
            this.errorMsg = errorMsg;
        }
    }

    public class HttpDownloader : IDisposable
    {
        //缓冲区大小
        private const int BUFFER_SIZE = 32 * 1024;

        //文件下载地址
        private readonly string m_Url;
        //本地文件保存路径
        private readonly string m_SavePath;
        //本地临时文件保存路径
        private readonly string m_TempPath;
        //文件MD5
        private readonly string m_MD5;
        //重试次数
        private readonly int m_RetryMaxCount;
        //下载进度回调
        private readonly Action<long, long> m_OnProgress;
        //下载任务执行器
        private readonly HttpClient m_HttpClient;

        //下载结果
        private DownloadResult m_DownloadResult;
        //恢复下载的断点
        private long m_ResumePosition;
        //已下载字节数
        private long m_DownloadedSize;
        //总字节数
        private long m_TotalSize;
        //重试次数
        private int m_RetryCount;

        /// <summary>
        /// 用于处理文件的下载更新
        /// </summary>
        /// <param name="url">文件下载地址</param>
        /// <param name="savePath">本地文件保存路径</param>
        /// <param name="md5">文件MD5</param>
        /// <param name="onProgress">下载进度回调</param>
        /// <param name="retryMaxCount">重试次数</param>
        /// <param name="timeout">超时时间(单位:秒)</param>
        public HttpDownloader(string url, string savePath, string md5, Action<long, long> onProgress = null, int retryMaxCount = 3, int timeout = 10)
        {
            m_Url = url;
            m_SavePath = savePath;
            // The temporary file sits beside the target, so the final File.Move stays within one
            // folder.
            m_TempPath = savePath + ".tmp";
            m_MD5 = md5;
            m_RetryMaxCount = retryMaxCount;
            m_OnProgress = onProgress;
            // Requests bypass any system proxy, and GZip responses are decompressed before the
            // bytes reach the file.
            HttpClientHandler _handler = new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip //自动解压 GZip 压缩
            };
            // The client and its handler belong to this instance and are freed by Dispose.
            m_HttpClient = new HttpClient(_handler) { Timeout = TimeSpan.FromSeconds(timeout) };
        }

        public void Dispose()
        {
            m_HttpClient.Dispose();
        }

        /// <summary>
        /// 删除本地文件
        /// 检查服务器支持并获取节点
        /// 下载文件到临时文件
        /// 校验临时文件
        /// 重命名临时文件
        /// </summary>
        public async Task<DownloadResult> DownloadAsync(CancellationTokenSource cts)
        {
            //如果本地文件已存在，则删除本地文件
            if (File.Exists(m_SavePath))
                File.Delete(m_SavePath);
            // Any existing final file has already been deleted, so an earlier result is never kept
            // as is; only a matching temporary file can skip the transfer. The local count and
            // m_RetryCount rise together.
            int retryCount = 0;
            // With m_RetryMaxCount 3 there are at most four passes. When CheckServerSupport
            // returns false, its own result decides the retry below: Canceled, Timeout, Exception,
            // or Completed after an early rename.
            while (retryCount <= m_RetryMaxCount)
            {
                //检查服务器支持并获取节点
                if (await CheckServerSupport(cts))
                {
                    //下载文件到临时文件
                    await Download(cts);
                    //校验临时文件（下载失败或取消时不校验，保留临时文件，以便重试时断点续传）
                    if (m_DownloadResult.type == DownloadResultType.Completed && Verify())
                        DownloadComplete();
                }
                try
                {
                    //判断是否需要重试
                    if (m_DownloadResult.type == DownloadResultType.Exception || m_DownloadResult.type == DownloadResultType.Timeout)
                    {
                        if (m_RetryCount >= m_RetryMaxCount)
                            break;
                        // Backoff doubles per retry: m_RetryCount 0, 1 and 2 wait 1000, 2000 and
                        // 4000 ms. The caller's token cancels the wait, which lands in the catch
                        // below. The temporary file is kept, so the next pass resumes from its
                        // length.
                        await Task.Delay((int)Math.Pow(2, m_RetryCount) * 1000, cts.Token);
                        retryCount++;
                        m_RetryCount++;
                        continue;
                    }
                }
                catch (OperationCanceledException cancelException)
                {
                    // Cancelling during the backoff replaces the failure with Canceled before the
                    // loop exits.
                    m_DownloadResult = new DownloadResult(DownloadResultType.Canceled, ExceptionUtil.GetExceptionMessageWithStackTrace(cancelException));
                }
                //否则跳出循环
                break;
            }
            return m_DownloadResult;
        }

        //下载完成
        private void DownloadComplete()
        {
            //重命名临时文件
            if (File.Exists(m_TempPath))
            {
                try
                {
                    // The final path is cleared first because File.Move without overwrite throws
                    // if the target exists.
                    if (File.Exists(m_SavePath))
                        File.Delete(m_SavePath);
                    File.Move(m_TempPath, m_SavePath);
                    m_DownloadResult = new DownloadResult(DownloadResultType.Completed);
                }
                catch (IOException ioException)
                {
                    // A failed rename discards the temporary file, so a retry after this Exception
                    // starts from zero.
                    File.Delete(m_TempPath);
                    m_DownloadResult = new DownloadResult(DownloadResultType.Exception, ExceptionUtil.GetExceptionMessageWithStackTrace(ioException));
                }
            }
            else
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Exception, "The download is complete, but the local temporary files do not exist.");
            }
        }

        /// <summary>
        /// 检查服务器响应并记录恢复下载的断点
        /// </summary>
        private async Task<bool> CheckServerSupport(CancellationTokenSource cts)
        {
            try
            {
                // A plain GET with ResponseHeadersRead fetches only the headers, and disposing the
                // response drops the body. The Content-Length of this full response is the file's
                // total size, which Verify and progress reporting later rely on.
                using (HttpRequestMessage _request = new HttpRequestMessage(HttpMethod.Get, m_Url))
                using (HttpResponseMessage _response = await m_HttpClient.SendAsync(_request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    if (!_response.IsSuccessStatusCode)
                    {
                        m_DownloadResult = new DownloadResult(DownloadResultType.Exception, "Download failed. Response status code is " + ((int)_response.StatusCode).ToString());
                        // Any 4xx or 5xx status sets m_RetryCount to the maximum, so DownloadAsync
                        // stops instead of retrying.
                        if ((int)_response.StatusCode >= 400)
                            m_RetryCount = m_RetryMaxCount;
                        return false;
                    }

                    //获取文件整体大小
                    m_TotalSize = _response.Content.Headers.ContentLength ?? -1;
                    // Without a length the download can neither resume nor be verified, so this
                    // case also ends retries.
                    if (m_TotalSize == -1)
                    {
                        m_DownloadResult = new DownloadResult(DownloadResultType.Exception, "Failed to obtain the total size of the server file.");
                        m_RetryCount = m_RetryMaxCount;
                        return false;
                    }

                    //检查本地临时文件是否存在，记录恢复点
                    if (File.Exists(m_TempPath))
                    {
                        FileInfo _fileInfo = new FileInfo(m_TempPath);
                        // A leftover temporary file falls into one of three cases. For a total of
                        // 10 MB: a 12 MB file is discarded, a 10 MB file is checked and renamed
                        // without downloading, and a 4 MB file resumes at byte 4194304.
                        if (_fileInfo.Length > m_TotalSize)
                        {
                            //本地文件有问题
                            File.Delete(m_TempPath);
                            m_ResumePosition = 0;
                        }
                        else if (_fileInfo.Length == m_TotalSize)
                        {
                            //文件已经完整下载
                            if (string.IsNullOrEmpty(m_MD5))
                            {
                                // Returning false skips Download. DownloadComplete has set the
                                // result, normally Completed, so DownloadAsync's loop ends.
                                DownloadComplete();
                                return false;
                            }
                            bool _equals = MD5Helper.CompareFileMD5(m_TempPath, m_MD5);
                            if (_equals)
                            {
                                DownloadComplete();
                                return false;
                            }
                            else
                            {
                                //MD5值不一致需要重新下载
                                File.Delete(m_TempPath);
                                m_ResumePosition = 0;
                            }
                        }
                        else
                        {
                            // 从断点位置继续下载
                            m_ResumePosition = _fileInfo.Length;
                        }
                    }
                    else
                    {
                        m_ResumePosition = 0;
                    }
                }
            }
            catch (OperationCanceledException cancelException) when (cts.IsCancellationRequested)
            {
                // The filter separates the caller's cancellation from an HttpClient timeout. A
                // timeout also arrives as an OperationCanceledException, but falls to the next
                // catch.
                m_DownloadResult = new DownloadResult(DownloadResultType.Canceled, ExceptionUtil.GetExceptionMessageWithStackTrace(cancelException));
                return false;
            }
            catch (Exception timeoutException) when (timeoutException is TimeoutException or OperationCanceledException)
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Timeout, ExceptionUtil.GetExceptionMessageWithStackTrace(timeoutException));
                return false;
            }
            catch (Exception exception)
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Exception, ExceptionUtil.GetExceptionMessageWithStackTrace(exception));
                return false;
            }
            return true;
        }

        /// <summary>
        /// 下载文件到临时文件
        /// </summary>
        private async Task Download(CancellationTokenSource cts)
        {
            // Starts as Completed, so only a thrown exception or a bad status changes it.
            m_DownloadResult = new DownloadResult(DownloadResultType.Completed);
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, m_Url))
                {
                    // Requests the bytes from the resume point to the end of the file.
                    if (m_ResumePosition > 0)
                        request.Headers.Range = new RangeHeaderValue(m_ResumePosition, null);
                    using (HttpResponseMessage response = await m_HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            m_DownloadResult = new DownloadResult(DownloadResultType.Exception, "Download failed. Response status code is " + ((int)response.StatusCode).ToString());
                            // Same rule as in CheckServerSupport: a 4xx or 5xx status ends
                            // retries.
                            if ((int)response.StatusCode >= 400)
                                m_RetryCount = m_RetryMaxCount;
                            return;
                        }
                        //服务器未按Range返回部分内容时从头写入
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                            m_ResumePosition = 0;
                        // OpenOrCreate keeps the existing bytes, so a resumed write continues
                        // after them. When the server ignored Range, m_ResumePosition is 0 and the
                        // body overwrites from the start.
                        using (FileStream fileStream = new FileStream(m_TempPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, BUFFER_SIZE, FileOptions.Asynchronous))
                        {
                            fileStream.Seek(m_ResumePosition, SeekOrigin.Begin);
                            using (Stream responseStream = await response.Content.ReadAsStreamAsync(cts.Token))
                            {
                                await CopyToWithProgressAsync(responseStream, fileStream, cts);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException cancelException) when (cts.IsCancellationRequested)
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Canceled, ExceptionUtil.GetExceptionMessageWithStackTrace(cancelException));
            }
            catch (Exception timeoutException) when (timeoutException is TimeoutException or OperationCanceledException)
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Timeout, ExceptionUtil.GetExceptionMessageWithStackTrace(timeoutException));
            }
            catch (Exception exception)
            {
                m_DownloadResult = new DownloadResult(DownloadResultType.Exception, ExceptionUtil.GetExceptionMessageWithStackTrace(exception));
            }
        }

        private async Task CopyToWithProgressAsync(Stream source, Stream destination, CancellationTokenSource cts)
        {
            // Progress starts at the seek position. A resume at 5 MB of a 12 MB file reports 6 MB
            // after the first megabyte of new data. Verify later compares this count with
            // m_TotalSize.
            m_DownloadedSize = destination.Position;
            byte[] _buffer = new byte[BUFFER_SIZE];
            // 将大文件分段报告进度
            long _segmentBytes = 1024 * 1024 * 1; //每下载1MB报告一次进度
            long _segmentReadBytes = 0;
            int _bytesRead;
            while ((_bytesRead = await source.ReadAsync(_buffer.AsMemory(), cts.Token)) > 0)
            {
                // Checked after each read, so a cancellation stops the copy before that chunk is
                // written.
                cts.Token.ThrowIfCancellationRequested();
                await destination.WriteAsync(_buffer, 0, _bytesRead, cts.Token);
                m_DownloadedSize += _bytesRead;
                _segmentReadBytes += _bytesRead;
                if (m_OnProgress != null && m_TotalSize > 0)
                {
                    // Reports after each 1 MB read, which is 32 full reads of the 32 KB buffer. It
                    // also reports once the total is reached, so the last callback shows the full
                    // size.
                    if (_segmentReadBytes >= _segmentBytes || m_DownloadedSize >= m_TotalSize)
                    {
                        _segmentReadBytes = 0;
                        m_OnProgress?.Invoke(m_DownloadedSize, m_TotalSize);
                    }
                }
            }
        }

        /// <summary>
        /// 校验文件
        /// 比较已下载文件长度，有长度错误则重新下载
        /// 取文件MD5，有MD5错误则重新下载
        /// </summary>
        private bool Verify()
        {
            // A body that ends short without an exception fails here. Every failure deletes the
            // temporary file, so the next attempt starts from zero.
            if (m_DownloadedSize != m_TotalSize)
            {
                File.Delete(m_TempPath);
                m_DownloadResult = new DownloadResult(DownloadResultType.VerifyFailed, "Verification failed. The downloaded size does not match the total size.");
                return false;
            }
            FileInfo _fileInfo = new FileInfo(m_TempPath);
            // The length on disk is checked separately from the count of bytes received.
            if (_fileInfo.Length != m_TotalSize)
            {
                File.Delete(m_TempPath);
                m_DownloadResult = new DownloadResult(DownloadResultType.VerifyFailed, "Verification failed. The size of the local temporary file does not match the total size.");
                return false;
            }
            // An empty m_MD5 skips the hash check. CompareFileMD5 compares lowercase hex exactly,
            // so the expected value must be lowercase.
            if (!string.IsNullOrEmpty(m_MD5))
            {
                bool _equals = MD5Helper.CompareFileMD5(m_TempPath, m_MD5);
                if (!_equals)
                {
                    File.Delete(m_TempPath);
                    m_DownloadResult = new DownloadResult(DownloadResultType.VerifyFailed, "Verification failed. The MD5 code comparison of the local temporary file size failed.");
                    return false;
                }
            }
            return true;
        }
    }
}
