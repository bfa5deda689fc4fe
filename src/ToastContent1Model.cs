/*
 * Holds a string list for binding and raises PropertyChanged through OnPropertyChanged, which
 * fills in the caller's name when none is passed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor
{
    public class ToastContent1Model : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts null until assigned, and its setter raises no change notification.
        /// </summary>
        public List<string> TestTextList { get; set; } = null!;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
