namespace RenmenoBtRaw {
    using System;
    using System.Diagnostics;
    using System.Threading;

    public static class CTrace {
        private static int iExceptionCount = 0;

        /// <summary>
        /// Writes the exception through System.Diagnostics.Trace under the category
        /// ExceptionInstance.{n} (ExceptionInstance.{n}.MiniDump when bMiniDump is set), n counting
        /// the exceptions logged; strMessage, formatted with aArgs, goes before it when given.
        /// </summary>
        public static void vLogException(Exception ex, string strMessage, object[] aArgs, bool bMiniDump) {
            int iCount = Interlocked.Increment(ref iExceptionCount);
            string strCategory = CTraceStream.strStreamName(
                bMiniDump ? CTraceStream.TraceStream.ExceptionInstanceMiniDump : CTraceStream.TraceStream.ExceptionInstance,
                new object[] { iCount });
            string strText = ex.ToString();
            if (null != strMessage) {
                strText = string.Format(strMessage, aArgs ?? new object[0]) + Environment.NewLine + strText;
            }
            Trace.WriteLine(strText, strCategory);
        }
    }
}
