using System;

namespace Rendario.Applications.Perseus.Base
{
    /// <summary>
    /// Carries the item that became selected in a tree of layers.
    /// </summary>
    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; private set; }
    }
}
