/*
 * Holds the server address typed into the connect dialog. The address starts from the saved
 * setting, then from a per-user registry value, then from a built-in default. Closing is allowed
 * only while the address is not empty, and each change to Server raises a property change and
 * makes the close command check again.
 */
using Tekla.Technology.Licenses.LicenseBorrowTool.Properties;
using Microsoft.Win32;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    public class ConnectToServerViewModel : ViewModelBase
    {
        private string _server;

        public ResourceStrings UIStrings { get { return ResourceStrings.CurrentUIStrings; } }

        public ConnectToServerViewModel()
        {
            // Set the initial server as the last accepted server
            string initServer = Settings.Default.Server;
            try
            {
                if (string.IsNullOrEmpty(initServer))
                {
                    // Registry.GetValue returns the default only when the value is missing. When
                    // the key itself is missing it returns null, which leaves Server null and
                    // closing blocked. A non-string value makes the cast throw, and the catch then
                    // leaves initServer unchanged.
                    initServer = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Tekla\License", "Server", "27001@localhost");
                }
            }
            catch
            {
            }
            _server = initServer;
        }

        public string Server
        {
            get { return _server; }
            set
            {
                if (_server != value)
                {
                    _server = value;
                    OnPropertyChanged("Server");
                    // CanClose depends on Server, so the close command is checked again after
                    // every change.
                    this.CloseCommand.OnCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Closing is allowed only when a server is given
        /// </summary>
        public override bool CanClose
        {
            get { return !string.IsNullOrEmpty(this.Server); }
        }
    }
}
