// Stand-in for MahApps.Metro.Controls.Dialogs.ProgressDialogController: drives a progress window
// made by DialogManager.ShowProgressAsync. Every member may be called from any thread.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly Window _window;
        private readonly TextBlock _message;
        private readonly ProgressBar _progressBar;
        private readonly Button _cancelButton;
        private readonly Dispatcher _dispatcher;
        private bool _closing;

        internal ProgressDialogController(Window window, TextBlock message, ProgressBar progressBar, Button cancelButton, bool isCancelable)
        {
            _window = window;
            _message = message;
            _progressBar = progressBar;
            _cancelButton = cancelButton;
            _dispatcher = window.Dispatcher;
            IsOpen = true;
            SetCancelable(isCancelable);

            // Only CloseAsync closes the dialog; the cancel button raises Canceled and leaves it open.
            window.Closing += (_, e) => e.Cancel = !_closing;
            cancelButton.Click += (_, _) =>
            {
                IsCanceled = true;
                Canceled?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler Canceled;

        /// <summary>True from the moment the dialog is shown until CloseAsync completes.</summary>
        public bool IsOpen { get; private set; }

        public bool IsCanceled { get; private set; }

        /// <summary>Sets a determinate progress; throws ArgumentOutOfRangeException outside 0..1.</summary>
        public void SetProgress(double value)
        {
            if (value < 0.0 || value > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The progress must be between 0 and 1.");
            }

            _dispatcher.Invoke(() =>
            {
                _progressBar.IsIndeterminate = false;
                _progressBar.Value = value;
            });
        }

        public void SetMessage(string message) => _dispatcher.Invoke(() => _message.Text = message);

        public void SetCancelable(bool value) =>
            _dispatcher.Invoke(() => _cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed);

        /// <summary>Closes the dialog; fails with InvalidOperationException when it is not open.</summary>
        public Task CloseAsync()
        {
            if (!IsOpen)
            {
                return Task.FromException(new InvalidOperationException("Dialog isn't open!"));
            }

            return _dispatcher.InvokeAsync(() =>
            {
                if (!_closing)
                {
                    _closing = true;
                    _window.Close();
                }

                IsOpen = false;
            }).Task;
        }
    }
}
