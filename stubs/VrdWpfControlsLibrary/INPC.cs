// Stand-in for the maker's VrdWpfControlsLibrary, which is not in this repository: only the
// property-change base class that the view models derive from.
using System.ComponentModel;

namespace VrdWpfControlsLibrary
{
    public abstract class INPC : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
