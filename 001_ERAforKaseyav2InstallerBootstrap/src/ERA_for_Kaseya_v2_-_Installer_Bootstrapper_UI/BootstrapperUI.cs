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

            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            var viewModel = new MainViewModel(this);
            viewModel.Bootstrapper.Engine.Detect();
            var view = new MainView() { DataContext = viewModel };
            view.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();
            view.Show();
            Dispatcher.Run();
            Engine.Quit(0);
        }
    }
}
