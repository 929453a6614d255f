using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Threading;

namespace ERA_for_Kaseya_v2___Installer_Bootstrapper_UI
{
    public class BootstrapperUI : BootstrapperApplication
    {
        public static Dispatcher BootstrapperDispatcher { get; private set; }
        
        // Entry point that is called after the bootstrapper is initialized.
        protected override void Run()
        {
            Engine.Log(LogLevel.Verbose, "Launching custom UX");

            // Captured so the window's Closed handler can stop this same dispatcher loop. Without
            // that shutdown, Dispatcher.Run never returns.
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            // the exit code Burn reports: the status of a failed plan, else of the apply (0 = success)
            int status = 0;
            PlanComplete += (sender, e) => status = e.Status;
            ApplyComplete += (sender, e) => status = e.Status;

            var viewModel = new MainViewModel(this);
            viewModel.Bootstrapper.Engine.Detect();
            var view = new MainView() { DataContext = viewModel };
            view.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();
            view.Show();
            // Blocks until the window closes. Only then is Engine.Quit called with the last plan
            // or apply status.
            Dispatcher.Run();
            Engine.Quit(status);
        }
    }
}
