/*
 * One editable row of the column colour dialog: the settings property it belongs to, the column's
 * display name and the colour as hex text.
 */
using Prism.Mvvm;

namespace melveVik.SharedModule.Dialogs
{
    public class ColumnColorEntry : BindableBase
    {
        private string _hex;

        public ColumnColorEntry(string propertyName, string name, string hex)
        {
            PropertyName = propertyName;
            Name = name;
            _hex = hex;
        }

        public string PropertyName { get; }

        public string Name { get; }

        public string Hex
        {
            get => _hex;
            set => SetProperty(ref _hex, value);
        }
    }
}
