// Stand-in for the non-visual part of Prism.Services.Dialogs (Prism.Wpf): the dialog service
// interface, IDialogAware, parameters and results. Loads no WPF type.
using System.Collections;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Prism's ButtonResult also has Abort, Retry, Ignore, Yes and No, but this stub has only these
    /// three.
    /// </summary>
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogParameters : IEnumerable<KeyValuePair<string, object>>
    {
        void Add(string key, object value);

        T GetValue<T>(string key);
    }

    public class DialogParameters : IDialogParameters
    {
        private readonly List<KeyValuePair<string, object>> _entries = new();

        public void Add(string key, object value) => _entries.Add(new KeyValuePair<string, object>(key, value));

        /// <summary>The first value under the key, or default(T) when there is none.</summary>
        public T GetValue<T>(string key) => TryGetValue(key, out T value) ? value : default;

        private bool TryGetValue<T>(string key, out T value)
        {
            foreach (KeyValuePair<string, object> entry in _entries)
            {
                // A value of another type is skipped here, whereas Prism's GetValue tries to
                // convert it.
                if (entry.Key == key && entry.Value is T typed)
                {
                    value = typed;
                    return true;
                }
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
            : this(ButtonResult.None)
        {
        }

        public DialogResult(ButtonResult result)
        {
            Result = result;
        }

        public ButtonResult Result { get; }
    }
}
