using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ERA_for_Kaseya_v2___Installer_Bootstrapper_UI;

// The class that Burn's managed host (BootstrapperApplicationFactory) creates.
[assembly: BootstrapperApplication(typeof(BootstrapperUI))]
