/*
 * Appends timestamped, leveled lines to a log file that init opens under a given folder, and close
 * releases it. All members share one lock object, so lines from several threads never interleave.
 * Every operation swallows its own exceptions, so a logging failure never reaches the caller.
 * Until init succeeds, or after close, writes are silently dropped because the writer is null.
 * Errors can be filtered by numbered blocks registered through enable, while info lines are
 * written whenever the writer is open.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Setup.Controls
{
    static class Logger
    {
        public enum Building_Block
        {
            General
        }

        private static readonly object m_Lock = new object();
        /// <summary>
        /// Block numbers registered by enable; adding a number twice leaves the set unchanged.
        /// </summary>
        private static readonly HashSet<int> m_EnabledBlocks = new HashSet<int>();
        private static StreamWriter m_Writer = null;

        public static void init(string szAppName, string szFolder)
        {
            lock (m_Lock)
            {
                try
                {
                    Directory.CreateDirectory(szFolder);
                    // Append mode keeps lines from earlier runs; for example, folder C:\Logs and
                    // name Setup give C:\Logs\Setup.log.
                    m_Writer = new StreamWriter(szFolder + "\\" + szAppName + ".log", true);
                    m_Writer.AutoFlush = true;
                }
                catch (Exception)
                {
                    // A failed open leaves logging disabled instead of throwing to the caller.
                    m_Writer = null;
                }
            }
        }

        public static void enable(int iBlock)
        {
            lock (m_Lock)
            {
                m_EnabledBlocks.Add(iBlock);
            }
        }

        public static void log_info(string szMessage, string szClassName, string szMethod)
        {
            write("INFO", szMessage, szClassName, szMethod);
        }

        // A block of -1 is no block: the error is always written
        public static void log_error(string szMessage, int iBlock, string szClassName, string szMethod)
        {
            lock (m_Lock)
            {
                // C# locks are reentrant, so calling write, which takes the same lock, from inside
                // this block does not deadlock.
                if (iBlock == -1 || m_EnabledBlocks.Contains(iBlock))
                    write("ERROR", szMessage, szClassName, szMethod);
            }
        }

        public static void close()
        {
            lock (m_Lock)
            {
                try
                {
                    if (m_Writer != null)
                        m_Writer.Close();
                }
                catch (Exception)
                {
                }
                m_Writer = null;
            }
        }

        private static void write(string szLevel, string szMessage, string szClassName, string szMethod)
        {
            lock (m_Lock)
            {
                try
                {
                    if (m_Writer != null)
                        m_Writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + szLevel + " " + szClassName + "." + szMethod + ": " + szMessage);
                }
                catch (Exception)
                {
                }
            }
        }

    } // end: class Logger

} // end: namespace Setup.Controls
