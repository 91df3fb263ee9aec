/*
 * Startup for the WPF application. It allows only one running instance, shows the splash screen,
 * and carries saved user settings over when the assembly version changes. It then turns
 * command-line options into settings and static properties, and finally registers the dialog
 * services as singletons. A failure while loading settings shows a message box and ends the
 * process before any arguments are read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Tekla.Technology.Licenses;
using Tekla.Technology.Licenses.LicenseBorrowTool.Properties;
using Tekla.Technology.Licenses.LicenseBorrowTool;
using Tekla.Technology.Licenses.Service;
using System.Windows.Threading;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static List<string> ProductFiles { get; private set; }
		public static SplashScreen LbtSplashScreen { get; set; }
        /// <summary>
        /// Starts at 1 month. Users of one particular Windows domain get 12 months unless they pass
        /// -standard_expiration.
        /// </summary>
        public static int MaxLoanInMonths { get; private set; }

        private void ApplicationStartup(object sender, StartupEventArgs e)
		{
			// WpfSingleInstance needed to handle computers wihtout nVidia graphics card properly, to avoid LBT startup crash.
			// WpfSingleInstance only allows running one instance.
			WpfSingleInstance.Make("TeklaLicenseBorrowTool", this);

            MaxLoanInMonths = 1;
			LbtSplashScreen = new SplashScreen("Resources/SplashScreen.png");
            // With autoClose set to false the splash stays up until Close is called; both error
            // paths below close it explicitly.
            LbtSplashScreen.Show(false, true);

            ProductFiles = new List<string>();

            #region Application settings

            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Version v = assembly.GetName().Version;
                string currentVersion = v.ToString();

                // Did the version number change since last run? Then upgrade settings keeping user settings
                if (Settings.Default.ApplicationVersion != currentVersion)
                {
                    // Upgrade brings over values saved by the previous version. Saving the new
                    // version number afterwards means this runs once per version change.
                    Settings.Default.Upgrade();
                    Settings.Default.ApplicationVersion = currentVersion;
                    Settings.Default.Save();
                }
            }
            catch (ArgumentException eAE)
            {
                // Seems that the initialization files could not be found - inform the user
                String errorMessage = eAE.InnerException != null ? eAE.InnerException.Message : eAE.Message;
                // Cuts the message at the first '(' and also drops the character before it, so
                // "File missing (x)" becomes "File missing". The > 0 test leaves a message that
                // starts with '(' whole.
                if (errorMessage.IndexOf('(') > 0) errorMessage = errorMessage.Substring(0, errorMessage.IndexOf('(') - 1);

                if (errorMessage.StartsWith("The parameter '"))
                    errorMessage = "One or more initialization files are missing. Please reinstall License Borrow Tool.";

                // Show the exception info to the user
                MessageBox.Show(errorMessage,
                                "Tekla Structures License Borrow Tool",
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                // Close splash screen
                if (LbtSplashScreen != null)
                {
                    LbtSplashScreen.Close(TimeSpan.FromSeconds(1));
                    LbtSplashScreen = null;
                }
                // Ends the process at once, so startup goes no further once settings cannot be
                // loaded.
                Environment.Exit(0);
            }
            catch (Exception eE)
            {
                String errorMessage = eE.InnerException != null ? eE.InnerException.Message : eE.Message;
                if (errorMessage.IndexOf('(') > 0) errorMessage = errorMessage.Substring(0, errorMessage.IndexOf('(') - 1);

                MessageBox.Show(errorMessage,
                                "Tekla Structures License Borrow Tool",
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                // Close splash screen
                if (LbtSplashScreen != null)
                {
                    LbtSplashScreen.Close(TimeSpan.FromSeconds(1));
                    LbtSplashScreen = null;
                }
                Environment.Exit(0);
            }
            #endregion
			// Each option is removed from the list after use, so only file paths should remain.
			// Only the first "-l" and the first "-s" are read. A flag given as the last argument
			// is removed without changing any setting.
			if (e.Args != null && e.Args.Length > 0)
			{
				var argsList = new List<string>(e.Args);
                if (argsList.Contains("-l"))
				{
                    int languageIndex = argsList.IndexOf("-l");
					if ((languageIndex + 1) < argsList.Count)
					{
						Settings.Default.Language = argsList[languageIndex + 1];
                        argsList.RemoveAt(languageIndex + 1);
					}
					argsList.RemoveAt(languageIndex);
				}

                if (argsList.Contains("-s"))
                {
                    int serverIndex = argsList.IndexOf("-s");
                    if ((serverIndex + 1) < argsList.Count)
                    {
                        Settings.Default.Server = argsList[serverIndex + 1];
                        argsList.RemoveAt(serverIndex + 1);
                    }
                    argsList.RemoveAt(serverIndex);
                }

                // The -standard_expiration flag is only looked at and removed for this domain. For
                // other users it stays in the list and is then treated as a file name.
                if (Environment.UserDomainName.Equals("TEKLAAD", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (argsList.Contains("-standard_expiration"))
                    {
                        argsList.Remove("-standard_expiration");
                        MaxLoanInMonths = 1;
                    }
                    else
                    {
                        MaxLoanInMonths = 12;
                    }
                }


                foreach (string fileName in argsList)
                {
                    // Arguments that are not existing files are dropped without any message.
                    if (System.IO.File.Exists(fileName))
                        ProductFiles.Add(fileName);
                }
            }
            else if (Environment.UserDomainName.Equals("TEKLAAD", StringComparison.InvariantCultureIgnoreCase))
            {
                MaxLoanInMonths = 12;
            }

            ServiceLocator.RegisterSingleton<IDialogService, DialogService>();
            ServiceLocator.RegisterSingleton<IDialogViewModelMappings, DialogViewModelMappings>();

        }

        /// <summary>
        /// Shows the full exception text, plus any inner exception, in a message box. Handled is
        /// left false, so WPF's default handling still follows once the box is closed.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string m = e.Exception.ToString();
            if (e.Exception.InnerException != null)
                m += "\n\nInnerException:\n" + e.Exception.InnerException;
            MessageBox.Show(m);
        }
    }
}
