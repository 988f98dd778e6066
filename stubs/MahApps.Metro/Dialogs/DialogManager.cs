// Stand-in for MahApps.Metro.Controls.Dialogs.DialogManager: message, input and progress dialogs
// shown as plain modal WPF windows instead of MahApps' in-window overlays. Callable from any
// thread; the windows are built and shown on the UI dispatcher.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// These extensions accept any Window, or null, where MahApps' own dialog extensions take a
    /// MetroWindow.
    /// </summary>
    public static class DialogManager
    {
        /// <summary>
        /// Completes with the result of the button pressed (Affirmative, Negative, FirstAuxiliary,
        /// as the style offers), or Canceled when the window is closed without one.
        /// A null owner means Application.Current.MainWindow.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this Window owner, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            // Only the button texts are read from the settings, so MahApps' other dialog settings
            // have no effect in this stub.
            settings ??= new MetroDialogSettings();
            var buttons = new List<(string, MessageDialogResult)> { (settings.AffirmativeButtonText, MessageDialogResult.Affirmative) };
            if (style != MessageDialogStyle.Affirmative)
            {
                buttons.Add((settings.NegativeButtonText, MessageDialogResult.Negative));
            }

            // The double-auxiliary style gets no auxiliary button here and shows only the
            // affirmative and negative buttons, whereas MahApps shows both auxiliary buttons for
            // it.
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
            {
                buttons.Add((settings.FirstAuxiliaryButtonText, MessageDialogResult.FirstAuxiliary));
            }

            var completion = new TaskCompletionSource<MessageDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            ShowOnDispatcher(owner, title, message, completion, (window, text) =>
            {
                window.Closed += (_, _) => completion.TrySetResult(MessageDialogResult.Canceled);
                return (null, ButtonPanel(buttons.Select(button => CreateButton(button.Item1, () =>
                {
                    completion.TrySetResult(button.Item2);
                    window.Close();
                })).ToArray()));
            });
            return completion.Task;
        }

        /// <summary>Completes with the entered text, or null when cancelled or closed.</summary>
        public static Task<string> ShowInputAsync(this Window owner, string title, string message, MetroDialogSettings settings = null)
        {
            settings ??= new MetroDialogSettings();
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            ShowOnDispatcher(owner, title, message, completion, (window, text) =>
            {
                var input = new TextBox { MinWidth = 300, Margin = new Thickness(0, 0, 0, 12) };
                window.Loaded += (_, _) => input.Focus();
                window.Closed += (_, _) => completion.TrySetResult(null);
                Button ok = CreateButton(settings.AffirmativeButtonText, () =>
                {
                    completion.TrySetResult(input.Text);
                    window.Close();
                });
                ok.IsDefault = true;
                return (input, ButtonPanel(ok, CreateButton(settings.NegativeButtonText, window.Close)));
            });
            return completion.Task;
        }

        /// <summary>Completes with the controller once the dialog is shown.</summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this Window owner, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            settings ??= new MetroDialogSettings();
            var completion = new TaskCompletionSource<ProgressDialogController>(TaskCreationOptions.RunContinuationsAsynchronously);
            ShowOnDispatcher(owner, title, message, completion, (window, text) =>
            {
                var progressBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 12, MinWidth = 300, IsIndeterminate = true, Margin = new Thickness(0, 0, 0, 12) };
                Button cancel = CreateButton(settings.NegativeButtonText, null);
                var controller = new ProgressDialogController(window, text, progressBar, cancel, isCancelable);
                window.Loaded += (_, _) => completion.TrySetResult(controller);
                return (progressBar, ButtonPanel(cancel));
            });
            return completion.Task;
        }

        /// <summary>
        /// Builds the window (message, optional content, buttons) on the UI dispatcher and shows it
        /// modally; an exception before the caller's task completes fails that task.
        /// </summary>
        private static void ShowOnDispatcher<T>(Window owner, string title, string message, TaskCompletionSource<T> completion,
            Func<Window, TextBlock, (UIElement Content, UIElement Buttons)> build)
        {
            Dispatcher dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
            dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(0, 0, 0, 12) };
                    var window = new Window
                    {
                        Title = title,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ResizeMode = ResizeMode.NoResize,
                        ShowInTaskbar = false,
                        MinWidth = 340,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    window.SetResourceReference(Control.BackgroundProperty, "MahApps.Brushes.ThemeBackground");
                    window.SetResourceReference(Control.ForegroundProperty, "MahApps.Brushes.ThemeForeground");
                    (UIElement content, UIElement buttons) = build(window, text);
                    var panel = new StackPanel { Margin = new Thickness(16) };
                    panel.Children.Add(text);
                    if (content != null)
                    {
                        panel.Children.Add(content);
                    }

                    panel.Children.Add(buttons);
                    window.Content = panel;

                    Window ownerWindow = owner ?? Application.Current.MainWindow;
                    if (ownerWindow != null && ownerWindow.IsLoaded)
                    {
                        window.Owner = ownerWindow;
                        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }

                    window.ShowDialog();
                }
                catch (Exception ex) when (completion.TrySetException(ex))
                {
                }
            });
        }

        private static Button CreateButton(string text, Action onClick)
        {
            var button = new Button { Content = text, MinWidth = 80, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
            if (onClick != null)
            {
                button.Click += (_, _) => onClick();
            }

            return button;
        }

        private static StackPanel ButtonPanel(params Button[] buttons)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (Button button in buttons)
            {
                panel.Children.Add(button);
            }

            return panel;
        }
    }
}
