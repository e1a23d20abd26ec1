using System;

/// <summary>
/// Console logging used across the library; errors go to the error stream.
/// </summary>
public static class Logger
{
    public static void Debug(string message)
    {
        Console.WriteLine(message);
    }

    public static void Error(string message)
    {
        Console.Error.WriteLine(message);
    }
}
