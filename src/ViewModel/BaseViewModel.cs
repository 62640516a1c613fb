/*
 * Base view model that raises PropertyChanged for a named property. Its Dispose does nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MeltaRa.ViewModel
{
    public class BaseViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given, so a call from a
        /// Title setter raises "Title".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void Dispose()
        {

        }
    }
}
