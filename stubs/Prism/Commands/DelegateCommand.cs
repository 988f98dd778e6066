// Stand-in for Prism.Commands (Prism.Core): DelegateCommand and DelegateCommand<T> with property
// observation. Loads no WPF type: CanExecuteChanged is raised on the SynchronizationContext
// captured when the command was created (the UI thread for view models), not through CommandManager.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            EventHandler? handler = CanExecuteChanged;
            if (handler == null)
            {
                return;
            }

            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
            {
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            }
            else
            {
                handler(this, EventArgs.Empty);
            }
        }

        void ICommand.Execute(object? parameter) => Execute(parameter);

        bool ICommand.CanExecute(object? parameter) => CanExecute(parameter);

        protected abstract void Execute(object parameter);

        protected abstract bool CanExecute(object parameter);

        /// <summary>
        /// Raises CanExecuteChanged whenever an INotifyPropertyChanged owner along the expression's
        /// member chain (e.g. the view model in "() => SelectedAccounts") raises PropertyChanged for
        /// its member. Owners are evaluated once, when observing starts.
        /// </summary>
        protected void ObservesPropertyInternal(LambdaExpression propertyExpression)
        {
            // Prism throws ArgumentException when the same property expression is observed twice.
            // This stub has no such check, so each further call attaches another handler, and
            // CanExecuteChanged is then raised once per call.
            Expression body = propertyExpression.Body is UnaryExpression unary ? unary.Operand : propertyExpression.Body;
            for (var member = body as MemberExpression; member?.Expression != null; member = member.Expression as MemberExpression)
            {
                object owner = member.Expression is ConstantExpression constant
                    ? constant.Value
                    : Expression.Lambda(member.Expression).Compile().DynamicInvoke();
                if (owner is INotifyPropertyChanged notifier)
                {
                    string propertyName = member.Member.Name;
                    notifier.PropertyChanged += (_, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                        {
                            RaiseCanExecuteChanged();
                        }
                    };
                }
            }
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;
        private readonly Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute() => _executeMethod();

        public bool CanExecute() => _canExecuteMethod();

        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            ObservesPropertyInternal(propertyExpression);
            return this;
        }

        protected override void Execute(object parameter) => Execute();

        protected override bool CanExecute(object parameter) => CanExecute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        /// <summary>
        /// Unlike Prism, whose DelegateCommand&lt;T&gt; constructor throws InvalidCastException
        /// when T is a value type that is not Nullable&lt;&gt;, this stub accepts any T. A null
        /// parameter given to a non-nullable value type then fails only at the (T)parameter cast in
        /// Execute or CanExecute.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => _executeMethod(parameter);

        public bool CanExecute(T parameter) => _canExecuteMethod(parameter);

        public DelegateCommand<T> ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            Func<bool> canExecute = canExecuteExpression.Compile();
            _canExecuteMethod = _ => canExecute();
            ObservesPropertyInternal(canExecuteExpression);
            return this;
        }

        protected override void Execute(object parameter) => Execute((T)parameter);

        protected override bool CanExecute(object parameter) => CanExecute((T)parameter);
    }
}
