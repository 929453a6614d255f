/*
 * Code-behind for a step-by-step setup window that moves through license, prerequisite,
 * install-location and completion panels by toggling panel visibility and the colour of matching
 * navigation labels, all from one click handler that switches on the clicked button's name. The
 * prerequisite step reads the server service's ImagePath from the registry, strips it to a base
 * folder and pre-fills the install location, which is handed to the view model just before its
 * install command runs. The INSTALLPATH field is shared state: the prerequisite check sets it, the
 * completion handler uses it to judge success, and the uninstall handler overwrites it. In silent
 * uninstall mode, Window_Loaded starts the uninstall and the completion handler exits, so no
 * clicks are needed. Every handler casts DataContext to MainViewModel, so it must be set before
 * the window raises events.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System.Windows.Resources;
using System.Diagnostics;

namespace ERA_for_Kaseya_v2___Installer_Bootstrapper_UI
{
    public partial class MainView
    {
        /// <summary>
        /// Base folder ending in a backslash once checkPrerequisites finds the service, or the
        /// literal "uninstall" once the uninstall panel is shown; unset before either.
        /// </summary>
        public string INSTALLPATH;
        public MainView()
        {
            this.InitializeComponent();

            header_version.Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            loadEULA();
        }

        /*
         * Load the EULA
         */
        private void loadEULA()
        {
            // Encoding.Default is the system ANSI code page; the RTF text is turned into bytes
            // because TextRange.Load reads from a stream.
            MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.esetlicense));
            // Loading into the selection of the still-empty box replaces it with the license text.
            eula_box.Selection.Load(stream, DataFormats.Rtf);
        }

        /*
         * Button click event handler - manages moving forward/back/execute
         */
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel viewModel = (MainViewModel)this.DataContext;
            // Buttons not matched by any case fall through and do nothing.
            switch ((sender as Button).Name)
            {
                case "eula_decline":
                    if (MessageBox.Show("Are you sure you want to quit the installer?", "SOLVEREN Remote Administrator Plug-in for Kaseya", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        if (viewModel.ExitCommand.CanExecute(null))
                        {
                            viewModel.ExitCommand.Execute(null);
                        }
                    }
                    break;

                case "eula_accept":
                    eula_panel.Visibility = Visibility.Hidden;
                    // #CCCCCC greys out a step in the navigation and #666666 highlights the
                    // current step; every case below follows this pairing.
                    eula_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                    prereq_panel.Visibility = Visibility.Visible;
                    prereq_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666");

                    // Runs on each accept, so the path and button state are refreshed if the user
                    // goes back and forward again.
                    checkPrerequisites();
                    break;

                case "prereq_back":
                    eula_panel.Visibility = Visibility.Visible;
                    eula_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666");
                    prereq_panel.Visibility = Visibility.Hidden;
                    prereq_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");

                    break;

                case "prereq_next":
                    eula_panel.Visibility = Visibility.Hidden;
                    eula_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                    prereq_panel.Visibility = Visibility.Hidden;
                    prereq_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                    install_panel.Visibility = Visibility.Visible;
                    install_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666");

                    break;

                case "install_back":
                    eula_panel.Visibility = Visibility.Hidden;
                    eula_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                    prereq_panel.Visibility = Visibility.Visible;
                    prereq_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666");
                    install_panel.Visibility = Visibility.Hidden;
                    install_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");

                    break;

                case "install_next":
                    // Copied before the command runs so an edited location is the one installed
                    // to.
                    viewModel.InstallPath = install_location.Text;

                    if (viewModel.InstallCommand.CanExecute(null))
                    {
                        viewModel.InstallCommand.Execute(null);
                    }

                    // Hiding the inputs and navigation buttons stops a second start or moving back
                    // while the engine works; nothing in this class shows them again.
                    install_location.Visibility = Visibility.Hidden;
                    install_label.Visibility = Visibility.Hidden;
                    install_next.Visibility = Visibility.Hidden;
                    install_back.Visibility = Visibility.Hidden;
                    break;

                case "complete_next":
                    // IsChecked is a nullable bool, so comparing to true treats the indeterminate
                    // state as unchecked.
                    if (complete_reapplyschema.IsChecked == true)
                    {
                        // Process.Start hands the address to the shell, which opens it in the
                        // default browser.
                        System.Diagnostics.Process.Start("http://127.0.0.1/localAuth/installSchema.asp?localApply=true");
                    }
                    if (viewModel.ExitCommand.CanExecute(null))
                    {
                        viewModel.ExitCommand.Execute(null);
                    }
                    break;

                case "uninstall_next":
                    uninstall_label.Visibility = Visibility.Visible;
                    // Unchecked as well as hidden so complete_next will not open the schema page
                    // after an uninstall.
                    complete_reapplyschema.IsChecked = false;
                    complete_reapplyschema.Visibility = Visibility.Hidden;
                    complete_label.Text = "Uninstall complete, please click 'Finish'.";


                    if (viewModel.UninstallCommand.CanExecute(null))
                    {
                        viewModel.UninstallCommand.Execute(null);
                    }
                    break;
            }
        }

        private string getBasePath(string fullPath)
        {
            // Example: "C:\Srv\KServer\Kserver.exe" becomes "C:\Srv\". The match is
            // case-sensitive, so a path with different casing comes back unchanged.
            return fullPath.Replace("KServer\\Kserver.exe", "");
        }

        /*
         * checkPrerequisites - fired before moving from EULA section, checks that we have a kaseya installation and warns about current installity
         */
        private void checkPrerequisites()
        {
            // Enabled first; each branch that cannot find a path turns it off again.
            prereq_next.IsEnabled = true;

            try
            {
                // The using statement covers the if/else below, so the key is disposed after both
                // branches.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\Kserver.exe"))
                if (rk != null)
                {
                    object o = rk.GetValue("ImagePath");
                    if (o == null)
                    {
                        // The service key exists but has no ImagePath value, so no base path can
                        // be derived.
                        Kaseya.Visibility = Visibility.Visible;
                        KaseyaFound.Visibility = Visibility.Collapsed;
                        prereq_next.IsEnabled = false;
                    }
                    else
                    {
                        INSTALLPATH = getBasePath(o.ToString());

                        prereq_kaseyapath.Text = "Path: " + INSTALLPATH;
                        install_location.Text = INSTALLPATH;

                        Kaseya.Visibility = Visibility.Collapsed;
                        KaseyaFound.Visibility = Visibility.Visible;


                        // The ERA element is shown only when the WebPages\SOLVEREN folder already
                        // exists under the base path.
                        if (Directory.Exists(INSTALLPATH + "WebPages\\SOLVEREN"))
                        {
                            ERA.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            ERA.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                else
                {
                    KaseyaFound.Visibility = Visibility.Collapsed;
                    prereq_next.IsEnabled = false;
                }
            }
            catch
            {
                // Any exception, such as a registry access error, is handled the same way as a
                // missing service key.
                KaseyaFound.Visibility = Visibility.Collapsed;
                prereq_next.IsEnabled = false;
            }
        }

        /*
         * Manages display changes when the pane visibility changes and state
         */
        private void complete_panel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            MainViewModel viewModel = (MainViewModel)this.DataContext;

            // IsVisibleChanged fires on hiding as well as showing, so this only acts when the
            // panel appears after the view model reports it is finished.
            if (complete_panel.Visibility == Visibility.Visible && viewModel.IsFinished)
            {
                install_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                uninstall_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#CCCCCC");
                install_panel.Visibility = Visibility.Hidden;
                complete_nav.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#666666");


                // Success is judged by the plug-in folder existing after install; the "uninstall"
                // marker keeps a removed folder from being reported as an error.
                if (!Directory.Exists(INSTALLPATH + "WebPages\\SOLVEREN") && INSTALLPATH != "uninstall")
                {
                    complete_label.Text = "An error occurred during installation. Please check the installation logs located in your temp directory for more information.";
                    complete_next.Content = "Exit";
                    complete_reapplyschema.IsChecked = false;
                    complete_reapplyschema.Visibility = Visibility.Collapsed;
                }

                // In silent uninstall mode the window closes as soon as completion is reached.
                if (viewModel.SilentUninstall && viewModel.ExitCommand.CanExecute(null))
                {
                    viewModel.ExitCommand.Execute(null);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MainViewModel viewModel = (MainViewModel)this.DataContext;

            // Starts the uninstall without any user input when the view model requests a silent
            // run.
            if (viewModel.SilentUninstall && viewModel.UninstallCommand.CanExecute(null))
            {
                viewModel.UninstallCommand.Execute(null);
            }
        }

        private void uninstall_panel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            MainViewModel viewModel = (MainViewModel)this.DataContext;

            if (uninstall_panel.Visibility == Visibility.Visible && viewModel.UninstallEnabled)
            {
                INSTALLPATH = "uninstall"; //hackity hack
                // Only the uninstall and completion steps stay in the navigation while
                // uninstalling.
                eula_nav.Visibility = Visibility.Collapsed;
                prereq_nav.Visibility = Visibility.Collapsed;
                install_nav.Visibility = Visibility.Collapsed;
                uninstall_nav.Visibility = Visibility.Visible;
                complete_nav.Visibility = Visibility.Visible;
            }
        }


    }
}
