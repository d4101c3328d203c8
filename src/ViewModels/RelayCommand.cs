/*
 * Wraps a synchronous or asynchronous delegate as an ICommand. CanExecute combines an optional
 * predicate with a busy flag that stays set for the length of each run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TelvaLor.Ui.ViewModels
{
    // RelayCommand: while one run is in flight the button is disabled,
    // so double-clicking never starts two runs.
    public class RelayCommand : ICommand
    {
        private readonly Func<object, Task> _run;
        private readonly Func<object, bool> _can;
        private bool _busy;

        public RelayCommand(Func<object, Task> run, Func<object, bool> can = null)
        { _run = run; _can = can; }
        /// <summary>
        /// The Action overload wraps the delegate in an already completed Task, so a synchronous
        /// run clears the busy flag before Execute returns.
        /// </summary>
        public RelayCommand(Action<object> run, Func<object, bool> can = null)
            : this(o => { run(o); return Task.CompletedTask; }, can) { }

        public bool CanExecute(object parameter)
            => !_busy && (_can == null || _can(parameter));

        public async void Execute(object parameter)
        {
            // Execute checks CanExecute itself because code can call it directly, even when a
            // bound button is disabled.
            if (!CanExecute(parameter)) return;
            _busy = true;
            // Raising CanExecuteChanged right after _busy is set is what disables bound controls
            // while the await is pending.
            RaiseCanExecuteChanged();
            try { await _run(parameter); }
            finally { _busy = false; RaiseCanExecuteChanged(); }
        }

        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// Owners call this when state read by the predicate changes. SupportChatVm does so when
        /// Draft changes.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
