using System.Windows.Input;

namespace Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel
{
    /// <summary>
    /// A command with the name that the views show for it.
    /// </summary>
    public class CommandViewModel : ViewModelBase
    {
        public CommandViewModel(string displayName, ICommand command)
        {
            DisplayName = displayName;
            Command = command;
        }

        public ICommand Command { get; private set; }

        public void OnCanExecuteChanged()
        {
            RelayCommand relayCommand = Command as RelayCommand;
            if (relayCommand != null)
            {
                relayCommand.OnCanExecuteChanged();
            }
        }
    }
}
