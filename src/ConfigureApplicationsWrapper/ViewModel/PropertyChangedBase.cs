/*
 * Base of the view-model items: raises PropertyChanged by property name, on the view's thread when
 * a view is set and the caller is on another, and traces the new value when the switch admits the
 * given level.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows.Threading;

namespace ConfigureApplicationsWrapper.ViewModel
{
    abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        static private TraceSwitch m_debug = new TraceSwitch("PropertyChangedBase", "Control debug output of view-model property changes");

        /// <summary>
        /// The window whose thread the notifications are raised on; MainWindow sets it to itself.
        /// </summary>
        public static DispatcherObject ViewDispatcher { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property, T value, TraceLevel traceLevel)
        {
            string propertyName = ((MemberExpression)property.Body).Member.Name;
            if (m_debug.Level >= traceLevel)
            {
                Trace.WriteLine(string.Format("{0} = {1}", propertyName, value), GetType().Name);
            }

            DispatcherObject view = ViewDispatcher;
            if (view != null && !view.CheckAccess())
            {
                view.Dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(propertyName)));
            }
            else
            {
                RaisePropertyChanged(propertyName);
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
