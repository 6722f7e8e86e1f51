/*
 * Sends diagnostic text to the console when a debugger is attached, and to the shared FileLogger
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

public class DiagnosticLog
{
    public DiagnosticLog()
    {
    }

    public static void Write(string message)
    {
        if (Debugger.IsAttached)
        {
            Console.WriteLine(message);
        }
        else
        {
            // A newline is added only on the file path, because Console.WriteLine already ends the
            // line.
            FileLogger.GetInstance().Append(message + "\n");
        }
    }

    public static void WriteException(Exception exception)
    {
        if (Debugger.IsAttached)
        {
            Console.WriteLine(exception.ToString() + "\n");
        }
        else
        {
            FileLogger.GetInstance().LogException(exception);
        }
    }
}
