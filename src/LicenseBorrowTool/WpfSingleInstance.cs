using System;
using System.Threading;
using System.Windows;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    /// <summary>
    /// Lets only one instance of the application run: a named mutex is held for the life of the
    /// process, and a second start ends at once.
    /// </summary>
    public static class WpfSingleInstance
    {
        private static Mutex _instanceMutex;

        public static void Make(string name, Application app)
        {
            bool createdNew;
            _instanceMutex = new Mutex(true, name, out createdNew);
            if (!createdNew)
            {
                app.Shutdown();
                Environment.Exit(0);
            }
        }
    }
}
