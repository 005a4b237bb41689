// Stand-in for the maker's Logger library (not available here): a logger that appends its lines
// to Logs/<module>.log beside the program, and the WCF listener attributes the service is marked with.
using System;
using System.IO;

namespace Logger
{
    public interface ILog
    {
        void Info(string message);
        void Error(string message, Exception ex);
    }

    public class Logger : ILog
    {
        static readonly object sync = new object();
        readonly string moduleName;
        readonly bool writeToFile;

        public Logger(string moduleName, bool writeToFile)
        {
            this.moduleName = moduleName;
            this.writeToFile = writeToFile;
        }

        public void Info(string message) => Write("INFO", message);

        public void Error(string message, Exception ex) => Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);

        void Write(string level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {moduleName}: {message}";
            if (!writeToFile)
            {
                Console.Error.WriteLine(line);
                return;
            }
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            lock (sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, moduleName + ".log"), line + Environment.NewLine);
            }
        }
    }
}

namespace Logger.WCFRequestListner.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExceptionListnerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequestListnerAttribute : Attribute
    {
        public string ModuleName { get; set; }
    }
}
