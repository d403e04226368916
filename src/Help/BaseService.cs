/*
 * Base for objects that notify bindings of property changes; OnPropertyChanged takes the calling
 * member's name when no name is passed.
 */
using System.ComponentModel;

namespace AutoXSetup.Help
{
    public abstract class BaseService : INotifyPropertyChanged
    {
        // Events
        public event PropertyChangedEventHandler PropertyChanged;
        public  void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
           PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
       
    }
}
