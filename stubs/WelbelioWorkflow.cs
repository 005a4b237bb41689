// Stand-in for the maker's WelbelioWorkflow library (not available here): the workflow connection
// string, an assembly resolver for the program's folder and a periodic runner that really repeats its action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WelbelioWorkflow
{
    public static class WelbelioWorkflowSettings
    {
        public static string ConnectionString;
    }

    public static class WelbelioWorkflowResolveEventHandler
    {
        public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }

    public static class WelbelioWorkflowPeriodicAction
    {
        static readonly List<Timer> timers = new List<Timer>();

        public static void Run(Action action, TimeSpan period, bool runNow)
        {
            lock (timers)
            {
                timers.Add(new Timer(_ => action(), null, runNow ? TimeSpan.Zero : period, period));
            }
        }
    }
}
