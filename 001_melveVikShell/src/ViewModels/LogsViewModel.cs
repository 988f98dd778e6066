/*
 * Shows the application's log files for one chosen level and lets the user open the log folders in
 * Explorer. Each level's folder path comes from an NLog configuration variable. It is named after
 * the level, or "LogsDirectory" for the whole log root, and its layout is evaluated into a
 * directory. Picking a level runs a chain of steps. The folder's .log files are listed, those
 * older than 30 days are dropped, the first one is selected, and its text is loaded into
 * LogFileContent. Loaded starts this chain by selecting Info, so the view opens with content
 * already shown.
 */
using Prism.Commands;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using melveVik.SharedModule.Adapters;
using melveVik.SharedModule.Helpers;
using MahApps.Metro.Controls.Dialogs;
using NLog;
using NLog.Layouts;

namespace melveVik.Shell.ViewModels;

public class LogsViewModel : ViewModelBase
{
    private readonly CustomDialogCoordinator _dialogCoordinator;
    private List<FileInfo> _logFiles = new();
    private string _logFileContent;
    private LogLevel _selectedLogLevel;
    private FileInfo _selectedLogFile;
    private List<LogLevel> _logLevels;

    public LogsViewModel(CustomDialogCoordinator dialogCoordinator)
    {
        _dialogCoordinator = dialogCoordinator;

        OpenLogsFolderCommand = new DelegateCommand(OpenLogsFolder);
        OpenSelectedLogsLevelFolderCommand = new DelegateCommand(OpenSelectedLogsLevelFolder);
        LogLevelsSelectionChangedCommand = new DelegateCommand<LogLevel>(LogLevelsSelectionChanged);
        LogFilesSelectionChangedCommand = new DelegateCommand<FileInfo>(LogFilesSelectionChanged);
    }

    public DelegateCommand OpenSelectedLogsLevelFolderCommand { get; }

    public DelegateCommand OpenLogsFolderCommand { get; }

    public DelegateCommand<LogLevel> LogLevelsSelectionChangedCommand { get; }

    public DelegateCommand<FileInfo> LogFilesSelectionChangedCommand { get; }

    public List<FileInfo> LogFiles
    {
        get => _logFiles;
        set => SetProperty(ref _logFiles, value);
    }

    public string LogFileContent
    {
        get => _logFileContent;
        set => SetProperty(ref _logFileContent, value);
    }

    public LogLevel SelectedLogLevel
    {
        get => _selectedLogLevel;
        set => SetProperty(ref _selectedLogLevel, value);
    }

    public FileInfo SelectedLogFile
    {
        get => _selectedLogFile;
        set => SetProperty(ref _selectedLogFile, value);
    }

    public List<LogLevel> LogLevels
    {
        get => _logLevels;
        set => SetProperty(ref _logLevels, value);
    }

    protected override void Loaded()
    {
        // Trace and Debug are left out by comparing level names, so the selectable levels run from
        // Info upward.
        LogLevels = LogLevel.AllLoggingLevels.Where(level => level.Name != LogLevel.Trace.Name && level.Name != LogLevel.Debug.Name).ToList();
        SelectedLogLevel = LogLevel.Info;

        // Runs the level handler directly, because setting SelectedLogLevel from code does not run
        // the selection command.
        LogLevelsSelectionChangedCommand.Execute(SelectedLogLevel);
    }

    /// <summary>
    /// Resolves the NLog variable that holds a folder layout, for example Warn gives
    /// "WarnDirectory" and no level gives "LogsDirectory". If the logger or the variable is
    /// missing, it shows an error dialog and returns null. The as-cast also yields null when the
    /// variable is not a SimpleLayout.
    /// </summary>
    private async Task<SimpleLayout> GetLogsLayout(LogLevel level = null)
    {
        var variableName = level == null ? "LogsDirectory" : $"{level.Name}Directory";

        var logger = LogManager.GetCurrentClassLogger();
        if (logger == null)
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "There is no available logger", MessageDialogStyle.Affirmative,
                new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return null;
        }

        if (!logger.Factory.Configuration.Variables.TryGetValue(variableName, out var variableValue))
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", $"The '{variableName}' layout doesn't exist", MessageDialogStyle.Affirmative,
                new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return null;
        }

        return variableValue as SimpleLayout;
    }

    private async Task<DirectoryInfo> GetLogLevelDirectory(LogLevel level = null)
    {
        var layout = await GetLogsLayout(level);
        if (layout == null)
        {
            return null;
        }

        // Evaluates the layout text so any layout renderers in it are replaced, giving a concrete
        // folder path.
        var levelPath = SimpleLayout.Evaluate(layout.Text);
        return new DirectoryInfo(levelPath);
    }

    private async Task<List<FileInfo>> GetLogLevelFiles(LogLevel level)
    {
        var directoryInfo = await GetLogLevelDirectory(level);
        // A level without a folder layout, or whose folder has not been created yet, yields an
        // empty list, which later clears the displayed content.
        if (directoryInfo == null || !Directory.Exists(directoryInfo.FullName))
        {
            return new List<FileInfo>();
        }

        return directoryInfo.GetFiles("*.log").ToList();
    }

    private async void OpenSelectedLogsLevelFolder()
    {
        var directoryInfo = await GetLogLevelDirectory(SelectedLogLevel);
        if (directoryInfo == null)
        {
            return;
        }

        if (!directoryInfo.Exists)
        {
            await _dialogCoordinator.ShowMessageAsync(this, "Error", "The log level folder doesn't exist", MessageDialogStyle.Affirmative,
                new MetroDialogSettings { AnimateShow = false, AnimateHide = false });
            return;
        }

        Process.Start(new ProcessStartInfo(directoryInfo.FullName)
        {
            UseShellExecute = true
        });
    }

    private async void LogLevelsSelectionChanged(LogLevel selectedItem)
    {
        var logLevelFiles = await GetLogLevelFiles(selectedItem);
        // Only files created within the last 30 days are kept, for example a file created 31 days
        // ago is hidden.
        LogFiles = logLevelFiles.Where(f => f.CreationTime > DateTime.Now.AddDays(-30)).ToList();

        // With no files left this is null, and the file handler then sets the content to an empty
        // string.
        SelectedLogFile = LogFiles.FirstOrDefault();
        LogFilesSelectionChangedCommand.Execute(SelectedLogFile);
    }

    private void LogFilesSelectionChanged(FileInfo selectedItem)
    {
        if (selectedItem == null || string.IsNullOrEmpty(selectedItem.DirectoryName))
        {
            LogFileContent = string.Empty;
            return;
        }

        // The log is read from a copy named "temp" in the same folder, which is overwritten if it
        // already exists and deleted after reading. Because tempFileName is already a full path,
        // the second Path.Combine returns it unchanged.
        var tempFileName = Path.Combine(selectedItem.DirectoryName, "temp");
        File.Copy(selectedItem.FullName, Path.Combine(selectedItem.DirectoryName, tempFileName), true);

        LogFileContent = File.ReadAllText(tempFileName);
        File.Delete(tempFileName);
    }

    private async void OpenLogsFolder()
    {
        var directoryInfo = await GetLogLevelDirectory();
        if (directoryInfo == null)
        {
            return;
        }

        Process.Start(new ProcessStartInfo(directoryInfo.FullName)
        {
            UseShellExecute = true
        });
    }
}
