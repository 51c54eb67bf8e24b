/*
 * A plain stand-in for the game's modding interfaces, not the game's code: the entry point a mod
 * implements, the context the game hands it, and a logger that prints to the console.
 */
using System;

namespace Railroader.Modding
{
    public interface IModEntryPoint
    {
        void OnModLoad(IModContext context);
        void OnModUnload();
    }

    public interface IModContext
    {
        IModLogger Log { get; }
        string ModIdentifier { get; }
    }

    public interface IModLogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(Exception exception, string message);
        void Debug(string message);
    }

    /// <summary>The context the stand-in hands each mod it loads.</summary>
    public sealed class ModContext : IModContext
    {
        public ModContext(string modIdentifier) { ModIdentifier = modIdentifier; }
        public IModLogger Log { get; } = new ConsoleLogger();
        public string ModIdentifier { get; }
    }

    /// <summary>Prints each log line to the console with its level.</summary>
    public sealed class ConsoleLogger : IModLogger
    {
        public void Info(string message) => Console.WriteLine("[Info] " + message);
        public void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public void Error(Exception exception, string message) => Console.WriteLine("[Error] " + message + ": " + exception?.Message);
        public void Debug(string message) => Console.WriteLine("[Debug] " + message);
    }
}
