/*
 * Logging contract with four severity levels. Each call takes a message and an optional labels
 * object, and the compiler fills in the calling member, line number and file path through the
 * Caller attributes. Callers therefore pass only the first two arguments; passing the others
 * explicitly would replace the compiler-supplied values.
 */
using System.Runtime.CompilerServices;

namespace Zalrodex.Interfaces;

public interface ILogger
{
    void Error(
        string message,
        object? labels = null,
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "");

    void Warning(
        string message,
        object? labels = null,
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "");

    void Info(
        string message,
        object? labels = null,
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0,
        [CallerFilePath] string callerFilePath = "");

    void Debug(
    string message,
    object? labels = null,
    [CallerMemberName] string callerMemberName = "",
    [CallerLineNumber] int callerLineNumber = 0,
    [CallerFilePath] string callerFilePath = "");
}
