/*
 * Adds a level tag to each message and writes it out. Errors also go to the console untruncated,
 * and every level except Debug goes to the Rhino command line, cut to at most 1000 characters.
 */
using System;
using Rhino;

namespace Telletra.Util
{
    public class Logger
    {
        private const int MAX_MESSAGE_CHAR_LENGTH = 1000;

        public enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error,
        }

        public void Log(string message, LogLevel logLevel = LogLevel.Debug)
        {
            string levelStr = "";
            switch (logLevel)
            {
                case LogLevel.Debug:
                    levelStr = "[DBG]";
                    break;
                case LogLevel.Info:
                    levelStr = "[INF]";
                    break;
                case LogLevel.Warn:
                    levelStr = "[WRN]";
                    break;
                case LogLevel.Error:
                    levelStr = "[ERR]";
                    break;
            }

            if (logLevel == LogLevel.Error)
            {
                Console.WriteLine(levelStr + " " + message);
            }

            // Truncation happens after the console write, so only the command-line copy is cut;
            // for example, a 1500-character message keeps its first 1000 characters.
            if (message.Length > MAX_MESSAGE_CHAR_LENGTH)
                message = message.Substring(0, MAX_MESSAGE_CHAR_LENGTH);

            if (logLevel != LogLevel.Debug)
            {
                RhinoApp.WriteLine(levelStr + " " + message);
            }
        }
    }
}
