using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace FenreRix.UI.Controls.Base
{
    /// <summary>
    /// Marks a view model property whose value is a localized text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class StringResourceAttribute : Attribute
    {
    }

    /// <summary>
    /// A view model whose localized texts are read again when the user interface language
    /// changes: UpdateStringResources raises PropertyChanged for each [StringResource] property.
    /// </summary>
    public abstract class ResourcesViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public virtual void UpdateStringResources()
        {
            foreach (PropertyInfo property in GetType().GetProperties().Where(x => x.IsDefined(typeof(StringResourceAttribute), true)))
            {
                OnPropertyChanged(property.Name);
            }
        }
    }

    /// <summary>
    /// A command that runs an action while canExecute allows it; WPF asks again whenever it
    /// re-queries its commands.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action m_Execute;
        private readonly Func<bool> m_CanExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return m_CanExecute();
        }

        public void Execute(object parameter)
        {
            m_Execute();
        }
    }
}
