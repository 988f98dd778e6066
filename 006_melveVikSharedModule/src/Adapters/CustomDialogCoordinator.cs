/*
 * The one dialog entry point of the application (a container singleton). Each dialog is shown
 * over the window that displays the given context, a view model: the window whose DataContext, or
 * that of an element inside it, is the context; any other context (the App, for example) means the
 * main window. Calls without a context use the shell context set by the shell's view model. Calls
 * may come from any thread.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;

namespace melveVik.SharedModule.Adapters
{
    public class CustomDialogCoordinator
    {
        private object _shellContext;

        public void SetShellContext(object context)
        {
            _shellContext = context;
        }

        public async Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return await (await GetWindow(context)).ShowMessageAsync(title, message, style, settings);
        }

        public Task<MessageDialogResult> ShowMessageAsync(string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return ShowMessageAsync(_shellContext, title, message, style, settings);
        }

        public async Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return await (await GetWindow(context)).ShowProgressAsync(title, message, isCancelable, settings);
        }

        public Task<ProgressDialogController> ShowProgressAsync(string title, string message, bool isCancelable = false,
            MetroDialogSettings settings = null)
        {
            return ShowProgressAsync(_shellContext, title, message, isCancelable, settings);
        }

        /// <summary>
        /// Returns the entered text, or null when the user cancels.
        /// </summary>
        public async Task<string> ShowInputAsync(object context, string title, string message)
        {
            return await (await GetWindow(context)).ShowInputAsync(title, message);
        }

        /// <summary>
        /// Asks for the user's e-mail address until a valid one is entered. Returns null when the
        /// user cancels and an empty text when the box is left empty.
        /// </summary>
        public async Task<string> ShowEmailInputAsync(object context)
        {
            while (true)
            {
                string email = await ShowInputAsync(context, "Email", "Please enter your email address");
                if (string.IsNullOrWhiteSpace(email) || MailAddress.TryCreate(email.Trim(), out _))
                {
                    return email?.Trim();
                }

                await ShowMessageAsync(context, "Invalid Email", $"'{email}' is not a valid email address");
            }
        }

        public Task<string> ShowEmailInputAsync()
        {
            return ShowEmailInputAsync(_shellContext);
        }

        private static async Task<Window> GetWindow(object context)
        {
            Application application = Application.Current;
            return await application.Dispatcher.InvokeAsync(() =>
                application.Windows.OfType<Window>().FirstOrDefault(window => ShowsContext(window, context)) ??
                application.MainWindow);
        }

        private static bool ShowsContext(DependencyObject element, object context)
        {
            if (context == null)
            {
                return false;
            }

            if (element is FrameworkElement frameworkElement && ReferenceEquals(frameworkElement.DataContext, context))
            {
                return true;
            }

            return LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().Any(child => ShowsContext(child, context));
        }
    }
}
