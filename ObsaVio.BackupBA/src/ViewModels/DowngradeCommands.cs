/*
 * Exposes one NextCommand that runs the given action, enabled as the given predicate decides.
 */
using MVVM;
using System;
using System.Windows.Input;

namespace ObsaVio.BackupBA.ViewModels
{
    public class DowngradeCommands : ObservableObject
    {
        public DowngradeCommands(Action next, Predicate<Object> nextEnabled)
        {
            NextCommand = new RelayCommand(param => next(), nextEnabled);
        }

        public ICommand NextCommand { get; private set; }
    }
}
