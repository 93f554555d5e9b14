/*
 * Starts the program as a single instance: a named mutex detects a running copy and exits.
 * Otherwise a view model is chosen from the command line and handed to the window service, which
 * builds and shows its window.
 */
using Prog_9022РТ018.ViewModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Prog_9022РТ018
{
    public partial class App : Application
    {
        private WindowService ws = WindowService.getInstance();
        private BaseVM vm;
        private static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (InstanceExists()) System.Environment.Exit(0);

            if (e.Args.Contains("-test"))
            {
                vm = new testVM();
            }
            else
            {
                vm = new mainVM();
            }
            ws.ShowWindow(vm);
            base.OnStartup(e);
        }

        private bool InstanceExists()
        {
            bool mutexCreated;
            mutex = new Mutex(false, "Prog 9022PT018", out mutexCreated);
            return !mutexCreated;
        }
    }
}
