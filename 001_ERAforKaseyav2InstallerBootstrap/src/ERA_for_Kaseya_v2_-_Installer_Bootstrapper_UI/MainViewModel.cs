/*
 * View model for a WiX Burn bootstrapper window that drives the engine through detect, plan and
 * apply for a single package. Package detection decides which of the install or uninstall commands
 * can run. Running a command sets the busy flag and asks the engine to plan. A successful plan
 * immediately triggers apply, and apply completion disables both commands and marks the run
 * finished. Property setters raise change notifications so bound controls follow each state
 * change.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;

namespace ERA_for_Kaseya_v2___Installer_Bootstrapper_UI
{
    public class MainViewModel : ViewModelBase
    {
        private bool installEnabled;
        private bool silentUninstall;
        private bool uninstallEnabled;
        private bool isThinking;
        private bool isFinished;
        private string installPath;

        public bool InstallEnabled
        {
            get { return this.installEnabled; }
            set
            {
                this.installEnabled = value;
                this.RaisePropertyChanged("InstallEnabled");
            }
        }

        public bool SilentUninstall
        {
            get { return this.silentUninstall; }
            set
            {
                this.silentUninstall = value;
                this.RaisePropertyChanged("SilentUninstall");
            }
        }

        public bool UninstallEnabled
        {
            get { return this.uninstallEnabled; }
            set
            {
                this.uninstallEnabled = value;
                this.RaisePropertyChanged("UninstallEnabled");
            }
        }

        public bool IsThinking
        {
            get { return this.isThinking; }
            set
            {
                this.isThinking = value;
                this.RaisePropertyChanged("IsThinking");
            }
        }

        public bool IsFinished
        {
            get { return this.isFinished; }
            set
            {
                this.isFinished = value;
                this.RaisePropertyChanged("IsFinished");
            }
        }

        public string InstallPath
        {
            get { return this.installPath; }
            set
            {
                this.installPath = value;
                // Besides the field, the path is written into the engine's string variable named
                // "BurnVariable", so the engine reads the same value the user entered.
                this.Bootstrapper.Engine.StringVariables["BurnVariable"] = this.installPath;
            }
        }

        public BootstrapperApplication Bootstrapper { get; private set; }

        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            // Start idle with nothing finished; the install and uninstall flags keep their default
            // false until detection or a silent uninstall turns one on.
            IsThinking = false;
            IsFinished = false;
            SilentUninstall = false;

			this.Bootstrapper = bootstrapper;
            // These handlers chain the engine's asynchronous phases: detection sets button state,
            // plan completion starts apply, and apply completion ends the run.
            this.Bootstrapper.ApplyComplete += OnApplyComplete;
            this.Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            this.Bootstrapper.PlanComplete += OnPlanComplete;

            // A silent uninstall is recognised only when the launch asks for no display and the
            // action is Uninstall; any other launch waits for detection to enable a command.
            if (this.Bootstrapper.Command.Display == Display.None)
            {
                if (this.Bootstrapper.Command.Action == LaunchAction.Uninstall)
                {
                    SilentUninstall = true;
                    UninstallEnabled = true;
                    this.Bootstrapper.Engine.Log(LogLevel.Verbose, "Doing silent uninstall");
                    this.Bootstrapper.Engine.Log(LogLevel.Verbose, "Uninstall Enabled: " + UninstallEnabled.ToString());
                }
            }
        }

        private RelayCommand installCommand;

        public RelayCommand InstallCommand
        {
            get
            {
                // Built once and cached. The can-execute delegate reads InstallEnabled on each
                // query, so the command follows whatever detection or apply completion last set.
                return installCommand ?? (installCommand = new RelayCommand(
                                                () =>
                                                {
                                                    this.InstallExecute();
                                                },
                                                () =>
                                                {
                                                    return this.InstallEnabled;
                                                }));
            }
        }

        private RelayCommand uninstallCommand;

        public RelayCommand UninstallCommand
        {
            get
            {
                // Same lazy pattern as the install command, with availability taken from
                // UninstallEnabled.
                return uninstallCommand ?? (uninstallCommand = new RelayCommand(
                                                () =>
                                                {
                                                    this.UninstallExecute();
                                                },
                                                () =>
                                                {
                                                    return this.UninstallEnabled;
                                                }));
            }
        }

        private RelayCommand exitCommand;

        public RelayCommand ExitCommand
        {
            get
            {
                // No can-execute delegate is given, so exit is available in every state.
                return exitCommand ?? (exitCommand = new RelayCommand(
                                                () =>
                                                {
                                                    this.ExitExecute();
                                                }));
            }
        }

        private void InstallExecute()
        {
            // The busy flag is raised before planning because plan and apply run asynchronously;
            // OnApplyComplete is what clears it.
            IsThinking = true;
            this.Bootstrapper.Engine.Plan(LaunchAction.Install);
        }


        private void UninstallExecute()
        {
            IsThinking = true;
            this.Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
        }

        private void ExitExecute()
        {
            // Ends the UI thread's dispatcher loop, which closes the window along with everything
            // bound to this view model.
            BootstrapperUI.BootstrapperDispatcher.InvokeShutdown();
        }



        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Both commands are disabled, whatever the apply result, so a second install or
            // uninstall cannot start in the same session.
            IsThinking = false;
            InstallEnabled = false;
            UninstallEnabled = false;
            IsFinished = true;
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            //Sets the default state of the buttons
            if (e.PackageId == "ERAforKaseyav2")
            {
                // Absent turns on install, while Present or Obsolete turn on uninstall. Any other
                // state, or any other package id, leaves both flags unchanged.
                if (e.State == PackageState.Absent)
                {
                    InstallEnabled = true;
                }
                else if (e.State == PackageState.Present)
                {
                    UninstallEnabled = true;
                }
                else if (e.State == PackageState.Obsolete)
                {
                    UninstallEnabled = true;
                }
            }
        }


        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // Status is an HRESULT where zero or positive means success, so a status of 0 proceeds
            // to Apply and a negative one stops there.
            if (e.Status >= 0)
            {
                // IntPtr.Zero is passed as the parent window handle, so no owner window is given
                // to the engine.
                this.Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }
    }
}
