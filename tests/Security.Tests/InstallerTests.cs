/*
 * Drives the installer's bootstrapper application without Burn by building a separate application
 * domain configured with BootstrapperCore.config and creating a Burn proxy inside it. Every test
 * call crosses that domain boundary. Burn.Load creates the application through the factory, wraps
 * it in a MainViewModel and asks for detection. The tests then replay detect, plan and apply
 * callbacks and button clicks. They check the view model's command states and flags, and the calls
 * the fake Engine recorded. Dispose unloads the domain after each test, so no test sees another's
 * application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ERA_for_Kaseya_v2___Installer_Bootstrapper_UI;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Security.Tests
{
    // The installer UI (001) as WiX Burn runs it: Burn's managed host makes an application domain whose configuration file is
    // the bootstrapper application's BootstrapperCore.config, and in it BootstrapperApplicationFactory.Create(engine, ref command)
    // creates the class named by the assembly's BootstrapperApplication attribute. Burn then calls the IBootstrapperApplication
    // callbacks; the test plays Burn's part and the window's buttons (WPF does not run here, so MainView is not shown).
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Package id whose detection enables Install or Uninstall; with the theory's other id both
        /// commands stay disabled whatever the state.
        /// </summary>
        const string Package = "ERAforKaseyav2";
        /// <summary>
        /// Set by Start and null until then, which is why Dispose checks it before unloading.
        /// </summary>
        AppDomain domain;

        Burn Start(Display display, LaunchAction action)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // ApplicationBase is the test output folder, so the child domain loads the same
            // assemblies as the test.
            var setup = new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(bin, "BootstrapperCore.config") };
            domain = AppDomain.CreateDomain("Burn", null, setup);
            // Burn derives from MarshalByRefObject, so CreateInstanceAndUnwrap builds it inside
            // the new domain and returns a proxy; every later call on it runs there.
            var burn = (Burn)domain.CreateInstanceAndUnwrap(typeof(Burn).Assembly.FullName, typeof(Burn).FullName);
            burn.Load(display, action);
            return burn;
        }

        public void Dispose()
        {
            // Unloading discards the application, the view model and the fake engine together.
            if (domain != null) AppDomain.Unload(domain);
        }

        [Theory]
        [InlineData(Package, PackageState.Absent, true, false)]
        [InlineData(Package, PackageState.Present, false, true)]
        [InlineData(Package, PackageState.Obsolete, false, true)]
        [InlineData("OtherPackage", PackageState.Absent, false, false)]
        public void DetectEnablesInstallOrUninstall(string packageId, PackageState state, bool canInstall, bool canUninstall)
        {
            var burn = Start(Display.Full, LaunchAction.Install);
            // Right after Load the factory must have produced BootstrapperUI, and Detect must be
            // the only engine call.
            Assert.Equal(typeof(BootstrapperUI).FullName, burn.ApplicationType);
            Assert.Equal(new[] { "Detect" }, burn.Calls);

            // Only the expected package id changes the commands: Absent enables install, while
            // Present or Obsolete enables uninstall.
            burn.DetectPackageComplete(packageId, state);

            Assert.Equal(canInstall, burn.CanInstall);
            Assert.Equal(canUninstall, burn.CanUninstall);
        }

        [Fact]
        public void InstallPlansAppliesAndFinishes()
        {
            var burn = Start(Display.Full, LaunchAction.Install);
            burn.DetectPackageComplete(Package, PackageState.Absent);

            // Executing InstallCommand stores the path through SetVariableString as BurnVariable
            // and asks for Plan(Install); nothing is applied before PlanComplete.
            burn.ClickInstall(@"C:\Kaseya\");
            Assert.Equal(new[] { "Detect", "Plan Install" }, burn.Calls);
            Assert.Equal(@"C:\Kaseya\", burn.StringVariable("BurnVariable"));
            Assert.True(burn.IsThinking);

            // A zero planning status makes the view model call Apply.
            burn.PlanComplete(0);
            Assert.Equal(new[] { "Detect", "Plan Install", "Apply" }, burn.Calls);

            // After a zero apply status, thinking stops, finished is set and both commands are
            // disabled.
            burn.ApplyComplete(0);
            Assert.False(burn.IsThinking);
            Assert.True(burn.IsFinished);
            Assert.False(burn.CanInstall);
            Assert.False(burn.CanUninstall);
        }

        [Theory]
        [InlineData(Display.Full, LaunchAction.Install, false)]
        [InlineData(Display.None, LaunchAction.Install, false)]
        [InlineData(Display.None, LaunchAction.Uninstall, true)]
        public void UninstallPlansAppliesAndFinishes(Display display, LaunchAction action, bool silent)
        {
            var burn = Start(display, action);
            // Of the three cases, only a quiet uninstall launch (Display.None with Uninstall) sets
            // SilentUninstall, and only there is UninstallCommand executable before detection
            // completes.
            Assert.Equal(silent, burn.SilentUninstall);
            Assert.Equal(silent, burn.CanUninstall);
            burn.DetectPackageComplete(Package, PackageState.Present);

            burn.ClickUninstall();
            burn.PlanComplete(0);
            Assert.Equal(new[] { "Detect", "Plan Uninstall", "Apply" }, burn.Calls);

            burn.ApplyComplete(0);
            Assert.True(burn.IsFinished);
            Assert.False(burn.CanUninstall);
        }

        [Fact]
        public void FailedPlanDoesNotApply()
        {
            var burn = Start(Display.Full, LaunchAction.Install);
            burn.DetectPackageComplete(Package, PackageState.Absent);

            burn.ClickInstall(@"C:\Kaseya\");
            // A non-zero planning status must stop the flow: Apply is never recorded and the view
            // model does not finish.
            burn.PlanComplete(unchecked((int)0x80070643));

            Assert.Equal(new[] { "Detect", "Plan Install" }, burn.Calls);
            Assert.False(burn.IsFinished);
        }

        // Burn's side, inside the bootstrapper application's domain.
        public class Burn : MarshalByRefObject
        {
            /// <summary>
            /// Shared by the application and the test: the application calls it and the test reads
            /// Calls and Strings from it.
            /// </summary>
            readonly Engine engine = new Engine();
            IBootstrapperApplication application;
            MainViewModel viewModel;

            public void Load(Display display, LaunchAction action)
            {
                // Command is filled through reflection on its non-public fields while boxed in an
                // object, so SetValue changes the boxed value; unboxing afterwards yields the
                // filled Command passed to the factory.
                object command = new Command();
                typeof(Command).GetField("display", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, display);
                typeof(Command).GetField("action", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, action);
                var cmd = (Command)command;
                application = new BootstrapperApplicationFactory().Create(engine, ref cmd);

                // BootstrapperUI.Run up to the window.
                viewModel = new MainViewModel((BootstrapperApplication)application);
                // Reaches the fake engine, which records "Detect", the one call the tests expect
                // once Load returns.
                viewModel.Bootstrapper.Engine.Detect();
            }

            public string ApplicationType => application.GetType().FullName;
            /// <summary>
            /// Returns a copy, so callers get a snapshot rather than the live list.
            /// </summary>
            public string[] Calls => engine.Calls.ToArray();
            /// <summary>
            /// Throws KeyNotFoundException if the application never set that variable.
            /// </summary>
            public string StringVariable(string name) => engine.Strings[name];
            /// <summary>
            /// CanExecute with a null parameter, as the window's button would ask it.
            /// </summary>
            public bool CanInstall => viewModel.InstallCommand.CanExecute(null);
            public bool CanUninstall => viewModel.UninstallCommand.CanExecute(null);
            public bool IsThinking => viewModel.IsThinking;
            public bool IsFinished => viewModel.IsFinished;
            public bool SilentUninstall => viewModel.SilentUninstall;

            public void DetectPackageComplete(string packageId, PackageState state)
            {
                // Replays Burn's detection of one package in Burn's order: begin with a count of
                // 1, package begin and complete with status 0 and the given state, then detect
                // complete with 0.
                application.OnDetectBegin(false, 1);
                application.OnDetectPackageBegin(packageId);
                application.OnDetectPackageComplete(packageId, 0, state);
                application.OnDetectComplete(0);
            }

            public void PlanComplete(int status) => application.OnPlanComplete(status);
            /// <summary>
            /// Reports no restart, so apply completion goes straight to the finished state.
            /// </summary>
            public void ApplyComplete(int status) => application.OnApplyComplete(status, ApplyRestart.None);

            // MainView.Button_Click, "install_next" and "uninstall_next".
            public void ClickInstall(string path)
            {
                viewModel.InstallPath = path;
                // As with the button, a disabled command is skipped, so a click before detection
                // records no Plan.
                if (viewModel.InstallCommand.CanExecute(null))
                {
                    viewModel.InstallCommand.Execute(null);
                }
            }

            public void ClickUninstall()
            {
                if (viewModel.UninstallCommand.CanExecute(null))
                {
                    viewModel.UninstallCommand.Execute(null);
                }
            }
        }

        // Test double of Burn's engine: records what the bootstrapper application asks of it.
        class Engine : IBootstrapperEngine
        {
            public readonly List<string> Calls = new List<string>();
            public readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

            /// <summary>
            /// Records calls as plain strings, such as "Plan Install", which the tests compare in
            /// order.
            /// </summary>
            public void Detect(IntPtr hwndParent) => Calls.Add("Detect");
            public void Plan(LaunchAction action) => Calls.Add("Plan " + action);
            public void Apply(IntPtr hwndParent) => Calls.Add("Apply");
            public void Quit(int dwExitCode) => Calls.Add("Quit " + dwExitCode);
            /// <summary>
            /// Reads the UTF-16 string behind the pointer and keeps it under the variable's name
            /// for StringVariable.
            /// </summary>
            public void SetVariableString(string wzVariable, IntPtr wzValue) => Strings[wzVariable] = Marshal.PtrToStringUni(wzValue);
            public void Log(LogLevel level, string wzMessage) { }

            /// <summary>
            /// All other engine members throw, so any use the tests do not expect fails at once.
            /// </summary>
            public void GetPackageCount(out int pcPackages) => throw new NotSupportedException();
            public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotSupportedException();
            public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) => throw new NotSupportedException();
            public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotSupportedException();
            public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
            public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotSupportedException();
            public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotSupportedException();
            public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotSupportedException();
            public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotSupportedException();
            public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotSupportedException();
            public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotSupportedException();
            public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotSupportedException();
            public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotSupportedException();
            public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotSupportedException();
            public void CloseSplashScreen() => throw new NotSupportedException();
            public int Elevate(IntPtr hwndParent) => throw new NotSupportedException();
            public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotSupportedException();
        }
    }
}
