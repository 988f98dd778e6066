/*
 * Catches exceptions that nothing else handled, whether on any thread, on the WPF dispatcher or in
 * unobserved tasks. Each one is logged as fatal and shown in a dialog offering Exit, Ignore or
 * Report. The handlers are hooked in OnStart and removed in OnStop. Report asks for the user's
 * e-mail and mails the exception text through EmailSender. It then shows the outcome, with a Retry
 * option on failure, and reopens the error dialog.
 */
using MahApps.Metro.Controls.Dialogs;
using melveVik.Services.Logging.Core;
using melveVik.Shell.Models;
using melveVik.Shell.Utils;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Models;
using Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace melveVik.Shell.Services;

public class ExceptionHandlingService : Service
{
    private readonly ILogger _logger;
    private readonly AppInfoModel _infoModel;
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private readonly ReportEmailModel _reportEmail;

    public ExceptionHandlingService(CustomDialogCoordinator dialogCoordinator, ILogger logger,
        AppInfoModel infoModel, ReportEmailModel reportEmail)
    {
        _dialogCoordinator = dialogCoordinator;
        _logger = logger;
        _infoModel = infoModel;
        _reportEmail = reportEmail;
    }

    protected override Task OnStart()
    {
        // Each OnStart must be paired with an OnStop; subscribing twice would show every error
        // twice.
        AppDomain.CurrentDomain.UnhandledException += UnhandledException_Handler;
        Application.Current.DispatcherUnhandledException += DispatcherUnhandledException_Handler;
        TaskScheduler.UnobservedTaskException += UnobservedTaskException_Handler;
        return Task.CompletedTask;
    }

    protected override Task OnStop()
    {
        AppDomain.CurrentDomain.UnhandledException -= UnhandledException_Handler;
        Application.Current.DispatcherUnhandledException -= DispatcherUnhandledException_Handler;
        TaskScheduler.UnobservedTaskException -= UnobservedTaskException_Handler;
        return Task.CompletedTask;
    }

    private void UnhandledException_Handler(object? sender, UnhandledExceptionEventArgs e)
    {
        // Unlike the other two events, this one offers no way to mark the exception handled.
        if (e.ExceptionObject is Exception exception)
            OnException(exception.Message, exception.Demystify().ToString());
    }

    private void DispatcherUnhandledException_Handler(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the application running, so Ignore can take effect.
        e.Handled = true;
        if (e.Exception is not null)
            OnException(e.Exception.Message, e.Exception.Demystify().ToString());
    }

    private void UnobservedTaskException_Handler(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marked as observed so the runtime does not treat it as unhandled.
        e.SetObserved();
        if (e.Exception is not null)
            OnException(e.Exception.Message, e.Exception.Demystify().ToString());
    }

    private async Task<bool> ReportException(string? userEmail, string exceptionLog)
    {
        var result = false;
        var exMessage = string.Empty;
        // exceptionLog carries the exception text itself, which becomes the mail body; a null
        // userEmail makes the report address the sender too.
        try
        {
            await EmailSender.Send("Exception", exceptionLog, userEmail, _reportEmail.Address, _reportEmail, _infoModel);
            result = true;
        }
        catch (Exception ex)
        {
            exMessage = ex.Message;
        }
        // Retry is offered only after a failure; choosing it repeats the send and the outcome
        // dialog.
        var style = result ? MessageDialogStyle.Affirmative : MessageDialogStyle.AffirmativeAndNegative;

        if (await _dialogCoordinator.ShowMessageAsync("Report",
                result
                ? $"Error successfully reported to {_infoModel.DevelopedBy}"
                : $"Couldn't send the error report to {_infoModel.DevelopedBy}, {exMessage}",
                style, new MetroDialogSettings{ NegativeButtonText = "Retry" }) == MessageDialogResult.Negative)
            result = await ReportException(userEmail, exceptionLog);

        return result;
    }

    private async void OnException(string exceptionMessage, string exceptionStackTrace, bool report = true)
    {
        _logger.Fatal(exceptionStackTrace);
        // report is false only after a successful send, which drops the Report button when the
        // dialog reopens.
        var style = report ? MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary : MessageDialogStyle.AffirmativeAndNegative;
        var result = await _dialogCoordinator.ShowMessageAsync("Error", exceptionMessage, style, new MetroDialogSettings
        {
            AffirmativeButtonText = "Exit",
            NegativeButtonText = "Ignore",
            FirstAuxiliaryButtonText = "Report"
        });
        if (result == MessageDialogResult.Affirmative)
            Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
        else if (result == MessageDialogResult.FirstAuxiliary)
        {
            var userEmail =await _dialogCoordinator.ShowEmailInputAsync();
            // After a report attempt the same error dialog reopens, and it still offers Report if
            // sending failed; Ignore ends the loop.
            var remoteReport = !await ReportException(userEmail, exceptionStackTrace);
            OnException(exceptionMessage, exceptionStackTrace, remoteReport);
        }
    }
}
