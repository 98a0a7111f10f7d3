/*
 * Turns an exception and its chain of inner exceptions into text, one "[TypeName]: message" entry
 * per exception, optionally followed by each stack trace. Both methods use a per-thread
 * StringBuilder that is cleared at the start of each call.
 */
namespace Launcher.Code.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class ExceptionUtil
    {
        public static string GetExceptionMessage(Exception e)
        {
            if (e == null)
            {
                return "exception is null";
            }

            (m_Builder ??= new StringBuilder()).Clear();
            // The counter starts at 0 and is tested with <= 10 before it is incremented, so the
            // walk stops after eleven entries.
            m_SafeCount = 0;
            
            while (e != null && m_SafeCount <= 10)
            {
                m_SafeCount++;
                m_Builder.AppendLine($"[{e.GetType().Name}]: {e.Message}");
                e = e.InnerException;
            }
            
            // ToString copies the text, so the returned string stays valid when the builder is
            // reused by the next call.
            return m_Builder.ToString();
        }

        public static string GetExceptionMessageWithStackTrace(Exception e)
        {
            if (e == null)
            {
                return "exception is null";
            }

            (m_Builder ??= new StringBuilder()).Clear();
            m_SafeCount = 0;
            
            while (e != null && m_SafeCount <= 10)
            {
                m_Builder.AppendLine($"[{e.GetType().Name}]: {e.Message}");
                m_Builder.AppendLine("Stack Trace: ");
                m_Builder.AppendLine(e.StackTrace);
                e = e.InnerException;
            }

            return m_Builder.ToString();
        }

        //每个线程各用一个，避免同时格式化时互相覆盖
        [ThreadStatic]
        private static StringBuilder m_Builder;
        [ThreadStatic]
        private static int m_SafeCount;
    }
}
