// Stand-in for MvvmLight's GalaSoft.MvvmLight.ViewModelBase: only RaisePropertyChanged(string), which the installer UI (001) calls.
using System.ComponentModel;

namespace GalaSoft.MvvmLight
{
    /// <summary>
    /// Unlike MvvmLight, where ViewModelBase inherits ObservableObject, this stub implements
    /// INotifyPropertyChanged directly.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
