/*
 * Accepts messages through three overloads and discards them all, so logged errors leave no record
 * anywhere.
 */
using System;

namespace ZhuBaoTool
{
    /// <summary>日志记录器（空实现）</summary>
    internal static class Logger
    {
        /// <summary>无任何输出</summary>
        public static void Write(string message) {}
        public static void Write(string context, string message) {}
        public static void Write(string context, string message, System.Exception ex) {}

    }
}
