namespace RenmenoBtRaw {
    using System;
    using System.Collections.Generic;

    public static class CTraceStream {
        /// <summary>
        /// please add new streams to the bottom of this list
        /// </summary>
        public enum TraceStream {

            /// <summary>format: ExceptionInstance.{0}</summary>
            ExceptionInstance = 0,

            /// <summary>format: ExceptionInstance.{0}.MiniDump</summary>
            ExceptionInstanceMiniDump = 1
        }

        /// <summary>
        /// Builds the name table once on first use; later calls return early because aStreamNames
        /// is no longer null.
        /// </summary>
        private static void vInit() {
            try {
                if (null != aStreamNames) {
                    return;
                }
                aStreamNames = new Dictionary<TraceStream, string>();
                aStreamNames.Add(TraceStream.ExceptionInstance, "ExceptionInstance.{0}");
                aStreamNames.Add(TraceStream.ExceptionInstanceMiniDump, "ExceptionInstance.{0}.MiniDump");
            } catch (Exception ex) {
                CTrace.vLogException(ex, null, null, false);
            }
        }

        private static Dictionary<TraceStream, string> aStreamNames = null;

        /// <summary>
        /// Returns the stream name with aArgs filled into its format, or null when eTraceStream has no
        /// entry or formatting fails, such as when aArgs holds fewer values than the format needs.
        /// </summary>
        public static string strStreamName(TraceStream eTraceStream, object[] aArgs) {
            try {
                // initialize collection list
                vInit();

                // An enum value cast from an int outside the list has no entry and falls through
                // to null.
                if (aStreamNames.ContainsKey(eTraceStream)) {
                    return string.Format(aStreamNames[eTraceStream], aArgs);
                }
            } catch (Exception ex) {
                CTrace.vLogException(ex, null, null, false);
            }
            return null;
        }
    }
}
