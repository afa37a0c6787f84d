/*
 * Formats each message with the caller's file name, line and member, which the compiler fills in
 * at the call site, prefixes a level tag, and writes one line to whatever Console.Out is at that
 * moment. Debug messages are written only while a debugger is attached; the labels argument does
 * not affect the output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Zalrodex.Interfaces;

namespace Zalrodex.Log;

public class Logger : ILogger
{
    public void Error(string message, object labels = null, [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "")
    {
        Log(GetTreatedMessage(message, callerMemberName, callerLineNumber, callerFilePath), "ERR", Console.Out);
    }

    public void Warning(string message, object labels = null, [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "")
    {
        Log(GetTreatedMessage(message, callerMemberName, callerLineNumber, callerFilePath), "WRN", Console.Out);
    }

    public void Info(string message, object labels = null, [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "")
    {
        Log(GetTreatedMessage(message, callerMemberName, callerLineNumber, callerFilePath), "INF", Console.Out);
    }

    public void Debug(string message, object labels = null, [CallerMemberName] string callerMemberName = "", [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "")
    {
        // Without an attached debugger the message is dropped, not formatted.
        if (Debugger.IsAttached)
        {
            Log(GetTreatedMessage(message, callerMemberName, callerLineNumber, callerFilePath), "DBG", Console.Out);
        }
    }

    /// <summary>
    /// Writes to the writer it is given, which every caller sets to Console.Out as read at the time
    /// of the call.
    /// </summary>
    private static void Log(string value, string type, TextWriter writer)
    {
        var logEvent = "[" + type + "] ";

        writer.WriteLine(logEvent + value);
    }

    private static string GetTreatedMessage(string message, string callerMemberName, int callerLineNumber, string callerFilePath)
    {
        return $"[{Path.GetFileName(callerFilePath)}:{callerLineNumber}][{callerMemberName}] {message}";
    }
}
