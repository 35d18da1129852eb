/*
 * Gives subclasses INotifyPropertyChanged support through NotifyChange, which raises
 * PropertyChanged with the given property name.
 */
using System;
using System.ComponentModel;

namespace Autodesk.Map.IM.Exchange.AddData.Context
{
    public abstract class ContextBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyChange(String propName)
        {
            // With no subscribers attached, NotifyChange does nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
