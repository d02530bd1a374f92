/*
 * A trace listener that sends trace text to the console, routing lines whose category is Error to
 * ConsoleHelper.PrintError and passing all other output to plain console writes.
 */
using System.Diagnostics;

namespace VideoOS.Installer.Framework.Logging;

public class ConsoleLogger : TraceListener
{
    #region Trace Listener overrides

    public override void Write(string? message)
    {
        Console.Write(message);
    }
    public override void WriteLine(string? message)
    {
        Console.WriteLine(message);
    }
    public override void WriteLine(string? message, string? category)
    {
        // The category match ignores case, so "error" also takes the error path; an empty message
        // falls through to the base path.
        bool writeInErrorFormat = !string.IsNullOrEmpty(category) && category.Equals("Error", StringComparison.OrdinalIgnoreCase);

        if (writeInErrorFormat && !string.IsNullOrEmpty(message))
        {
            ConsoleHelper.PrintError(message);
        }
        else
        {
            base.WriteLine(message, category);
        }
    }
    #endregion
}
