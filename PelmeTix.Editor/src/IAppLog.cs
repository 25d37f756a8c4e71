/*
 * Logging contract with info, warning and error levels; errors may carry an exception.
 */
using System;

namespace PelmeTix.Editor;

public interface IAppLog
{
    void Info(string message);

    void Warning(string message);

    void Error(string message, Exception? exception = null);
}
