/*
 * Lets Prism's dialog service show dialogs in a MahApps MetroWindow styled like the shell. Each
 * IDialogWindow member is implemented explicitly and forwards to the window's own property, event
 * or method.
 */
using System;
using System.Windows;
using Prism.Services.Dialogs;
using MahApps.Metro.Controls;
namespace melveVik.Shell
{
    public class DialogWindow : MetroWindow, IDialogWindow
    {
        /// <summary>
        /// Prism stores the dialog's outcome here when the dialog asks to close, and reads it back
        /// after the window closes.
        /// </summary>
        public IDialogResult Result { get; set; }

        object IDialogWindow.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        public DialogWindow()
        {
        }

        event RoutedEventHandler IDialogWindow.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }

        event EventHandler IDialogWindow.Closed
        {
            add => Closed += value;
            remove => Closed -= value;
        }

        event System.ComponentModel.CancelEventHandler IDialogWindow.Closing
        {
            add => Closing += value;
            remove => Closing -= value;
        }

        System.Windows.Style IDialogWindow.Style
        {
            get => Style;
            set => Style = value;
        }

        object IDialogWindow.Content
        {
            get => Content;
            set => Content = value;
        }

        void IDialogWindow.Close() => Close();

        Window IDialogWindow.Owner
        {
            get => Owner;
            set => Owner = value;
        }

        void IDialogWindow.Show() => Show();

        bool? IDialogWindow.ShowDialog() => ShowDialog();
    }
}
