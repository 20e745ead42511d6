/*
 * Filters diagnostic messages through a bit mask of levels and writes accepted ones to the Windows
 * event log. Critical hands its arguments to LogTextAndData, which either formats them as text or,
 * when the first argument is a byte array, logs a length line followed by a hex dump built row by
 * row in LogData. LogText does the filtering and assembly: it finds the calling method by walking
 * the stack past every Log frame, prefixes its file, line and name as LogFormat asks, adds a tag
 * for the level and formats the arguments. An entry reaches the event log only after
 * EnableEventLog succeeded and only when its level is exactly CRITICAL.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;


namespace Logging
{
    /// <summary>
    /// All state is static, so the masks, the event log flag and the EventLog object are shared by
    /// every caller in the process.
    /// </summary>
    static class Log
    {
        /// <summary>
        /// Each level is a distinct power of two, so several can be OR-ed into LogLevel and a
        /// call's level tested against it with a single AND.
        /// </summary>
        enum LOGLVL
        {
            CRITICAL = 1,
            WARN  = 2,
            TRACE = 4,
            ENTRY = 8,
            INFO  = 16,
            INFO2 = 32,
            MEM   = 64,
            MUTEX = 128,
            PERIODICAL = 256,
        };

        /// <summary>
        /// Format options are bit flags combined into LogFormat; LogText reads FILE and FUNC to
        /// decide which caller details to prefix.
        /// </summary>
        enum LOGFMT
        {
            COLOR = 1,
            TIME = 2,
            THRID = 4,
            FILE = 8,
            FUNC = 16,
        };
        /* Default loglevel and format */

        // ERROR + INFO + ENTRY + WARN
        static int LogLevel = ((int)LOGLVL.CRITICAL | (int)LOGLVL.INFO  | (int)LOGLVL.ENTRY |
                               (int)LOGLVL.WARN);

        // FILE + FUNC
        static int LogFormat = ((int)LOGFMT.FILE | (int)LOGFMT.FUNC);

        // Data log
        static int DataPerLine = 16;

        /// <summary>
        /// Set only by an EnableEventLog call that got through without an exception and cleared by
        /// DisableEventLog; LogText checks it before touching SystemEventLog.
        /// </summary>
        static bool EnableLogToEventLog = false;


        /// <summary>
        /// Created on the first successful enable and kept by later ones, which only change its
        /// Source; DisableEventLog disposes it and sets it back to null.
        /// </summary>
        static EventLog SystemEventLog = null;
        public static void EnableEventLog(string logName, string displayName)
        {
            try
            {
                /* Verify that source exists */
                try
                {
                    if (EventLog.SourceExists(displayName) == false)
                    {
                        Info("Creating event source: {0} for log: {1}", displayName, logName);
                        EventLog.CreateEventSource(displayName, logName);
                        Thread.Sleep(1000); // Wait for system to register it
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    /* Required privileges might also be required when running source creation */
                    Info("Unable to creating event source: {0} for log: {1}", displayName, logName);
                    Info("SecurityException: {0}", e.ToString());
                    // Creation is attempted even though the existence check failed; if it throws
                    // as well, the outer catch leaves event logging off.
                    EventLog.CreateEventSource(displayName, logName);
                    Thread.Sleep(1000); // Wait for system to register it
                }

                if(SystemEventLog == null)
                {
                    SystemEventLog     = new EventLog(logName);
                }
                // Source is set on every call, so a later EnableEventLog with another display name
                // redirects entries on the existing object, and its logName is not used once the
                // object exists.
                SystemEventLog.Source = displayName;

                EnableLogToEventLog = true;
            }
            catch(Exception e)
            {
                Info("Caught exception: {0}", e.ToString());
            }
        }
        /// <summary>
        /// The flag is cleared before the object is disposed so LogText stops writing first; if
        /// logging was never enabled, the null dereference is swallowed and only the flag changes.
        /// </summary>
        public static void DisableEventLog()
        {
            try
            {
                EnableLogToEventLog = false;
                SystemEventLog.Close();
                SystemEventLog.Dispose();
                SystemEventLog = null;
            }
            catch (Exception)
            {
                /* Silently ignore */
            }
        }

        /* Log an event to windows event viewer */
        private static void LogToEventLog(string Message)
        {
            // Write errors are swallowed so a failing event log never propagates into the code
            // that logged.
            try
            {
                SystemEventLog.WriteEntry(Message);
                SystemEventLog.Close();
            }
            catch (Exception)
            {
                /* Silently ignore */
            }
        }

        /* Log formatted string */
        private static void LogText(int level, string fmt, params object[] paramArray)
        {
            // Calls whose level shares no bit with LogLevel return without work; with the default
            // mask 27 (CRITICAL, WARN, ENTRY, INFO), TRACE, INFO2, MEM, MUTEX and PERIODICAL are
            // dropped.
            if((level & LogLevel) != 0)
            {
                string str = "";

                // The stack is inspected only when FILE or FUNC is enabled.
                if((LogFormat & ((int)LOGFMT.FILE | (int)LOGFMT.FUNC)) != 0)
                {
                    try
                    {
                        string filepath, linenr, func;

                        /* We have to jump 3 frames to bypass LogText */
                        int framenr = 3;

                        /* Skip Log.cs, if not */
                        StackFrame sf;
                        do
                        {
                            // Frames are counted from LogText itself: for Critical the chain is
                            // LogText 0, LogTextAndData 1, Critical 2, caller 3; for a hex-dump
                            // row LogData adds a frame, so frame 3 is Critical, still in Log, and
                            // the loop moves on to frame 4.
                            sf = new StackFrame(framenr++, true);
                        }
                        while(sf.GetMethod().DeclaringType == typeof(Log));

                        // File name and line come from symbol files; without them the path is
                        // null, which makes the FILE branch throw so the catch below supplies the
                        // fixed tag instead.
                        filepath = sf.GetFileName();
                        linenr   = sf.GetFileLineNumber().ToString();
                        func     = sf.GetMethod().ToString();

                        /* filepath shall be formatted? */
                        if((LogFormat & (int)LOGFMT.FILE) != 0)
                        {
                            /* Only show file name not the complete path -> shorten out messages */
                            if(filepath.LastIndexOf('\\') != -1)
                            {
                                filepath = filepath.Substring(filepath.LastIndexOf('\\') + 1);
                            }

                            /* filepath : linenr */
                            str += filepath + ":" + linenr + " ";
                        }

                        /* func shall be formatted? */
                        if((LogFormat & (int)LOGFMT.FUNC) != 0)
                        {
                            string fmtfunc;

                            // MethodBase.ToString gives return type, name and parameters, e.g.
                            // "Byte Connect()": cutting at the last '(' leaves "Byte Connect", and
                            // cutting after the last space leaves "Connect".
                            fmtfunc = func;
                            /* Hide everything after param list */
                            if(fmtfunc.LastIndexOf('(') != -1)
                            {
                                fmtfunc = fmtfunc.Substring(0, fmtfunc.LastIndexOf('('));
                            }

                            /* Hide return data */
                            if(fmtfunc.LastIndexOf(' ') != -1)
                            {
                                fmtfunc = fmtfunc.Substring(fmtfunc.LastIndexOf(' ') + 1);
                            }

                            str += fmtfunc + ": ";
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure reading stack or symbol data still yields an entry, tagged
                        // with this fixed text instead of file and method.
                        str += "HidUms: ";
                    }
                }

                /* Prefix special log levels */
                if ((level & (int)LOGLVL.CRITICAL) != 0)
                {
                    // Only the first matching tag is added, in the order CRITICAL, WARN, ENTRY,
                    // MUTEX, so a combined level gets one prefix and other levels get none.
                    str += "ERROR: ";
                }
                else if ((level & (int)LOGLVL.WARN) != 0)
                {
                    str += "WARNING: ";
                }
                else if ((level & (int)LOGLVL.ENTRY) != 0)
                {
                    str += "<-->";
                }
                else if ((level & (int)LOGLVL.MUTEX) != 0)
                {
                    str += "@@@ ";
                }

                // Without arguments fmt is used as plain text, so braces in it are not parsed;
                // with arguments a malformed fmt makes string.Format throw, which LogTextAndData
                // swallows, dropping the entry.
                if(paramArray != null && paramArray.Length > 0)
                {
                    str += string.Format(fmt, paramArray);
                }
                else
                {
                    str += fmt;
                }

                /* Log only fatal errors and error detect conditions */
                if(EnableLogToEventLog && level == (int)LOGLVL.CRITICAL)
                {
                    // The equality test means a level combining CRITICAL with other bits is not
                    // written to the event log.
                    LogToEventLog(str);
                }
            }
        }

        /* Log binary data */
        private static void LogData(int level, byte[] data, int index, int length)
        {
            // Each row covers DataPerLine bytes as "0001:  xx xx ... xx  xx ...    text"; the
            // prefix is the row number in hex, not the byte offset.
            if((level & LogLevel) != 0)
            {
                string buffer = "";
                string str    = "";
                int offset;

                // Reads data[index] through data[index+length-1]; a length of 0 or less logs
                // nothing, and a range past the array end throws, caught in LogTextAndData after
                // the rows already emitted.
                for(offset = 0; offset < length; ++offset)
                {

                    /* Start new line with hex printout */
                    if(offset % DataPerLine == 0)
                    {
                        // offset/DataPerLine is the row index: byte 32 opens row "0002: ", while
                        // byte 35 opens no row.
                        buffer = String.Format("{0:x4}: ", offset/DataPerLine);
                        str    = "";
                    }

                    /* Space between two columns */
                    if(offset % DataPerLine == DataPerLine/2)
                    {
                        // The extra space in both columns after the eighth byte splits each row
                        // into two halves.
                        buffer += " ";
                        str    += " ";
                    }

                    /* Print byte in HX format - leading '0' for values below 16 */
                    buffer += string.Format(" {0:x2}", data[index + offset]);

                    /* Add HX value as text as well */
                    if(data[index + offset] < 32 || data[index + offset] > 126)
                    {
                        // Bytes outside printable ASCII 32 to 126 show as '.' in the text column.
                        str += ".";
                    }
                    else
                    {
                        str += (char)data[index + offset];
                    }

                    /* HEX:TEXT is one log entry */
                    if (offset % DataPerLine == DataPerLine - 1)
                    {
                        // A full row is emitted as soon as its last byte is added; a final partial
                        // row is emitted after the loop.
                        LogText(level, buffer + "    " + str);
                    }
                }

                /* Pad for formatting - starting new row */
                if(offset % DataPerLine != 0)
                {
                    /* Space between two columns */
                    if (offset % DataPerLine <= DataPerLine / 2)
                    {
                        // When the partial row stopped at or before DataPerLine/2, the loop never
                        // added the split space, so it is added here to keep the hex column
                        // aligned; e.g. length 5 adds the space and then 11 blanks of three
                        // characters each.
                        buffer += " ";
                    }

                    for(; offset % DataPerLine != 0; offset++)
                    {
                        buffer += "   ";
                    }

                    LogText(level, buffer + "    " + str);
                }
            }
        }

        /***** PUBLIC LOG INTERFACE (SHALL ONLY BE USED FROM C# SOURCES *****/
        private static void LogTextAndData(int level, string fmt, params object[] paramArray)
        {
            // All failures, including those from formatting and the hex dump, are swallowed so
            // logging never throws into the caller.
            try
            {
                // The byte-array form is chosen only when the first argument's runtime type is
                // exactly byte[]; a null first argument throws here and the whole call is dropped.
                if(paramArray.Length >= 1 && Object.ReferenceEquals(paramArray[0].GetType(), new byte[1].GetType()))
                {
                    int offset, length;

                    /* Only log printable charachters in length */
                    if(paramArray.Length >= 3)
                    {
                        /* paramArray[1] = offset, paramArray[2] = number of bytes*/
                        offset = (Int32) paramArray[1];
                        // Offset and length must be boxed Int32 values; any other numeric type
                        // makes the unboxing cast throw and nothing is logged.
                        length = (Int32) paramArray[2];
                    }
                    else if(paramArray.Length >= 2)
                    {
                        /* paramArray[1] = number of bytes (from 0)*/
                        offset = 0;
                        // e.g. (buf, 20) dumps buf[0] through buf[19].
                        length = (Int32) paramArray[1];
                    }
                    else
                    {
                        /* Entire array is used */
                        offset = 0;
                        length = ((byte[]) paramArray[0]).Length;
                    }

                    // fmt is reused as a format string with the length as {0}, e.g. "Data
                    // received" with 20 bytes gives "Data received  [20 bytes]"; an fmt with its
                    // own placeholders is filled with the length.
                    LogText(level, fmt + "  [{0} bytes]", length);
                    LogData(level, (byte[]) paramArray[0], offset, length);
                }
                else
                {
                    LogText(level, fmt, paramArray);
                }
            }
            catch (Exception)
            {
                /*Silently ignore*/
            }
        }

        #region Logging interface
        /// <summary>
        /// Arguments may be ordinary format arguments, or a byte array optionally followed by
        /// offset and length, as LogTextAndData decides.
        /// </summary>
        public static void Critical(string fmt, params object[] paramArray)
        {
            LogTextAndData((int)LOGLVL.CRITICAL, fmt, paramArray);
        }
        public static void Entry()
        {
        }
        public static void Entry(string fmt, params object[] paramArray)
        {
        }
        public static void Exit()
        {
        }
        public static void Exit(string fmt, params object[] paramArray)
        {
        }
        public static void Warning(string fmt, params object[] paramArray)
        {
        }
        public static void Trace(string fmt, params object[] paramArray)
        {
        }
        public static void Info(string fmt, params object[] paramArray)
        {
        }
        public static void Info2(string fmt, params object[] paramArray)
        {
        }
        public static void Memory(string fmt, params object[] paramArray)
        {
        }
        public static void Mutex(string fmt, params object[] paramArray)
        {
        }
        #endregion
    }
}
