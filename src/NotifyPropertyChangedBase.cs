/*
 * Gives view models the PropertyChanged event and a helper that raises it only when a handler is
 * attached.
 */
using System.ComponentModel;

namespace MdcuCompanion
{
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
