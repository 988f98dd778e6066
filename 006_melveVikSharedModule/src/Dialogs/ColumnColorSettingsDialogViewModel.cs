/*
 * Edits the column colours of one user settings object. Opening the dialog copies every
 * ColumnColorModel property of the settings into editable rows, so Cancel leaves the settings
 * untouched. OK checks that each colour is "#RRGGBB" or "#AARRGGBB", writes the colours back,
 * saves the settings and publishes ColumnColorSettingsChangedEvent with the settings' type.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using melveVik.SharedModule.Events;
using melveVik.SharedModule.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace melveVik.SharedModule.Dialogs
{
    public class ColumnColorSettingsDialogViewModel : BindableBase, IDialogAware
    {
        private static readonly Regex HexColorRegex = new Regex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");

        private readonly IEventAggregator _eventAggregator;
        private ApplicationSettingsBase _settings;
        private string _title;
        private string _error;

        public ColumnColorSettingsDialogViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            OkCommand = new DelegateCommand(Ok);
            CancelCommand = new DelegateCommand(Cancel);
        }

        public event Action<IDialogResult> RequestClose;

        public DelegateCommand OkCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public ObservableCollection<ColumnColorEntry> Columns { get; } = new ObservableCollection<ColumnColorEntry>();

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        public string Error
        {
            get => _error;
            private set => SetProperty(ref _error, value);
        }

        /// <summary>
        /// Expects "Settings" (the ApplicationSettingsBase) and "Title" (what the colours belong to).
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _settings = parameters.GetValue<ApplicationSettingsBase>("Settings");
            Title = $"{parameters.GetValue<string>("Title")} Columns Colors";

            Columns.Clear();
            foreach (var property in _settings.GetType().GetProperties().Where(iProperty => iProperty.PropertyType == typeof(ColumnColorModel)))
            {
                if (_settings[property.Name] is ColumnColorModel model)
                {
                    Columns.Add(new ColumnColorEntry(property.Name, model.Name, model.Hex));
                }
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        private void Ok()
        {
            ColumnColorEntry invalidEntry = Columns.FirstOrDefault(entry => entry.Hex == null || !HexColorRegex.IsMatch(entry.Hex));
            if (invalidEntry != null)
            {
                Error = $"The color of {invalidEntry.Name} must be #RRGGBB or #AARRGGBB";
                return;
            }

            foreach (ColumnColorEntry entry in Columns)
            {
                var model = (ColumnColorModel)_settings[entry.PropertyName];
                model.Hex = entry.Hex;
                // Assigning marks the setting as changed, so Save writes it.
                _settings[entry.PropertyName] = model;
            }

            _settings.Save();
            _eventAggregator.GetEvent<ColumnColorSettingsChangedEvent>().Publish(_settings.GetType());
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void Cancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
    }
}
