using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Threading;

namespace MVVM
{
    /// <summary>
    /// A view model that tells its views of changed properties.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// The UI thread's dispatcher, set by the program at its start; work for the views is
        /// sent there.
        /// </summary>
        public static Dispatcher Dispatcher { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the member the expression names (() => Page.Title gives
        /// "Title"); the expression is not evaluated.
        /// </summary>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            var member = property.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression does not name a property.", "property");
            NotifyPropertyChanged(member.Member.Name);
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
