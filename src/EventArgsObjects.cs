/*
 * Holds the argument objects passed with view events: the layers to center the view on, the single
 * layer to rotate to, and a selected item with its selection options. It also holds the alignment
 * point count, which converts to and from text through ToString and Parse.
 */
using System;

using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
	/// <summary>
	/// Parameters used in CenterView event
	/// </summary>
	public class CenterViewEventArgs : EventArgs
	{
		public IVisibleLayer[] Layers { get; set; }
	}

	/// <summary>
	/// Parameters uses in RotateTo event.
	/// </summary>
	public class RotateToEventArgs : EventArgs
	{
		public IVisibleLayer Layer { get; set; }
	}

    public class AlignCommandParameters
    {
        public int NumAlignmentPoints {get; set;}

        public override string ToString()
        {
            return string.Format("{0}", NumAlignmentPoints);
        }

        /// <summary>
        /// Returns null for null input or for text that fails with FormatException. Empty text
        /// gives 0 points, and "5" gives 5, which ToString turns back into "5".
        /// </summary>
        public static AlignCommandParameters Parse(string value)
        {
            if (value != null)
            {
                try
                {
                    AlignCommandParameters args = new AlignCommandParameters();
                    // Null is already excluded above, so this branch only separates empty text
                    // from text that must be parsed as a number.
                    if(!string.IsNullOrEmpty(value))
                    {    
                        args.NumAlignmentPoints = int.Parse(value);
                    }
                    else
                    {
                        args.NumAlignmentPoints = 0;
                    }
                    return args;
                }
                catch (FormatException)
                {   
                }
            }
            return null;
        }
    }
    
	/// <summary>
	/// Parameters used to return the selected item.
	/// </summary>
    public class ItemSelectArgs : EventArgs
    {
        public object SelectedItem { get; private set; }
        public bool AllowMultiselect { get; private set; }
        public bool AddMode {get; private set;}
        public bool RemoveDuplicate { get; private set; }
        public bool SelectIfNeeded { get; private set; }

        /// <summary>
        /// By default multiselect and duplicate removal are on, while add mode and select-if-needed
        /// are off. The setters are private, so values are fixed once constructed.
        /// </summary>
        public ItemSelectArgs(object selectedItem , bool allowMultiselect = true, 
                              bool addMode = false, bool removeDuplicate = true,
                              bool selectIfNeeded = false)
        {
            SelectedItem = selectedItem; 
            AllowMultiselect = allowMultiselect;
            AddMode = addMode;
            RemoveDuplicate = removeDuplicate;
            SelectIfNeeded = selectIfNeeded;
        }
    }
}
