/*
 * Holds the editable state of one tile in the tile alignment view. The tile image is fetched from
 * the parent TileAlignmentViewModel by its TilePosition, and the position, border colour and
 * validity flag are read from the parent through the mapped AdjacentPosition. Update loads all of
 * these and clears Moved. Assigning Position marks the tile as manually moved and valid, and gives
 * it the parent's manual colour. Undo reloads the parent's values, and ApplyChanges writes a
 * changed validity and a moved position back to the parent, reporting whether anything was
 * written. The tile owns its current image, disposing it when the image is replaced and in
 * Dispose.
 */
using System;
using Rendario.Imaging.RawImage;
using Rendario.Imaging.DisplayClient;
using System.Drawing;
using System.Windows.Media;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base;
using Rendario.Stitching.Types;
using Rendario.Logging;
using Rendario.Applications.Perseus.Common.ViewModels;

namespace Rendario.Applications.Perseus.ViewModels
{
      public class AlignmentTile : ViewModelBase, IDisposable
      {
            #region Fields

            /// <summary>
            /// Both the source of every loaded value and the target of ApplyChanges.
            /// </summary>
            private readonly TileAlignmentViewModel parent;
            private PointF position;
            private RawImage image;
            /// <summary>
            /// Set only through the public Position setter and cleared by Update and Undo;
            /// ApplyChanges writes the position back only while it is true.
            /// </summary>
            private bool moved;
            private bool isValid;
            private System.Windows.Media.Color borderColor;
            private bool available;

            #endregion

            #region Commands

            private System.Windows.Input.ICommand undoCommand;
            #endregion

            #region Construction

            /// <summary>
            /// Loads nothing, so Available stays false and Image stays null until Update or
            /// UpdateImage is called.
            /// </summary>
            public AlignmentTile(TileAlignmentViewModel parent, TilePosition neighborPosition)
            {
                  this.parent = parent;
                  this.NeighborPosition = neighborPosition;
            }

            #endregion

            #region Public Methods

            public void Update()
            {
                  // Cleared before the image read, so a reload discards any pending manual move
                  // even when reading the image fails.
                  this.Moved = false;
                  try
                  {
                        Image = this.parent.GetTileImage(this.NeighborPosition);
                  }
                  catch (Exception excp)
                  {
                    // A failed read is logged and treated like a missing image; assigning null
                    // through the Image setter also disposes the previous image.
                    Log.WriteException("Cannot read tile image", "Developer2", "AlignmentTile", excp);
                        Image = null;
                  }
                  // When no image is available, the position, colour and validity keep whatever
                  // values they had before.
                  this.Available = (Image != null);
                  if (Available)
                  {
                        // Uses SetPosition rather than the Position setter, so loading does not
                        // mark the tile as moved or give it the manual colour.
                        SetPosition(parent.GetTilePosition(this.AdjacentPosition));
                        this.BorderColor = parent.GetTileColor(this.AdjacentPosition);
                        this.IsValid = parent.GetIsValid(this.AdjacentPosition);
                  }
            }

            #endregion

            #region Properties

            /// <summary>
            /// Maps the tile's side to the parent's neighbour key; the centre tile maps to Self and any
            /// other TilePosition to None.
            /// </summary>
            private AdjacentPosition AdjacentPosition
            {
                  get
                  {
                        if (this.NeighborPosition == TilePosition.Left) return AdjacentPosition.LeftNeighbor;
                        if (this.NeighborPosition == TilePosition.Top) return AdjacentPosition.TopNeighbor;
                        if (this.NeighborPosition == TilePosition.Right) return AdjacentPosition.RightNeighbor;
                        if (this.NeighborPosition == TilePosition.Bottom) return AdjacentPosition.BottomNeighbor;
                        if (this.NeighborPosition == TilePosition.Center) return AdjacentPosition.Self;
                        return AdjacentPosition.None;
                  }
            }

            public TilePosition NeighborPosition { get; private set; }
      
            /// <summary>
            /// The setter is the user-edit path: besides storing the value it flags the tile as
            /// moved, valid and manually coloured, even when the point is unchanged.
            /// </summary>
            public PointF Position
            {
                  get
                  {
                        return position;
                  }
                  set
                  {
                        SetPosition(value);
                        this.BorderColor = parent.TileManualColor;
                        this.IsValid = true;
                        this.Moved = true;
                  }
            }

            /// <summary>
            /// Raises a change only when X or Y differ, so reloading an identical position produces
            /// no notification.
            /// </summary>
            private void SetPosition(PointF value)
            {
                  if (this.position != value)
                  {
                        this.position = value;
                        OnPropertyChanged("Position");
                  }
            }

      public RawImage Image
      {
          get
          {
              return this.image;
          }
          set
          {
              // Compares references, so assigning the current instance again neither disposes it
              // nor raises a change.
              if (this.image != value)
              {
                  // The tile owns its image: the old one is disposed before the new one is stored,
                  // so a caller must not keep using an image that has been replaced.
                  if(this.image != null)
                      image.Dispose();
                    this.image = value;

                    OnPropertyChanged("Image");
              }
          }
      }

      public bool Moved
            {
                  get
                  {
                        return this.moved;
                  }
                  set
                  {
                        if (this.moved != value)
                        {
                              this.moved = value;
                              OnPropertyChanged("Moved");
                        }
                  }
            }

            public bool IsValid
            {
                  get
                  {
                        return this.isValid;
                  }
                  set
                  {
                        if (this.isValid != value)
                        {
                              this.isValid = value;
                              OnPropertyChanged("IsValid");
                        }
                  }
            }

            public System.Windows.Media.Color BorderColor
            {
                  get
                  {
                        return this.borderColor;
                  }
                  private set
                  {
                        if (this.borderColor != value)
                        {
                              this.borderColor = value;
                              OnPropertyChanged("BorderColor");
                        }
                  }
            }

            public bool Available
            {
                  get
                  {
                        return this.available;
                  }
                  private set
                  {
                        if (this.available != value)
                        {
                              this.available = value;
                              OnPropertyChanged("Available");
                        }
                  }
            }

            public System.Windows.Input.ICommand UndoCommand
            {
                  get
                  {
                        // Created on first access and reused afterwards.
                        if (undoCommand == null)
                              undoCommand = new RelayCommand((param) => Undo());
                        return undoCommand;
                  }
            }

            #endregion

            #region Methods

            /// <summary>
            /// Does nothing when no image is available; otherwise it restores the parent's
            /// position, colour and validity and clears Moved.
            /// </summary>
            public void Undo()
            {
                  if (this.Available)
                  {
                        this.Moved = false;
                        SetPosition(parent.GetTilePosition(this.AdjacentPosition));
                        this.BorderColor = parent.GetTileColor(this.AdjacentPosition);
                        this.IsValid = parent.GetIsValid(this.AdjacentPosition);
                  }
            }

            /// <summary>
            /// Example: a tile the user dragged without changing its validity causes one
            /// SetTilePosition call and returns true; an untouched tile writes nothing and returns
            /// false.
            /// </summary>
            public bool ApplyChanges()
            {
                  var changesApplied = false;
                  if (Available)
                  {
                        // Compares against the parent rather than a dirty flag, so toggling
                        // IsValid and then toggling it back writes nothing.
                        if (this.parent.GetIsValid(this.AdjacentPosition) != this.IsValid)
                        {
                              this.parent.SetTileIsValid(this.AdjacentPosition, this.IsValid);
                              changesApplied = true;
                        }
                        if (Moved)
                        {
                              this.parent.SetTilePosition(this.AdjacentPosition, this.Position);
                              changesApplied = true;
                        }
                  }
                  return changesApplied;
            }

            /// <summary>
            /// Refreshes only the image and Available; the position, colour, validity and Moved are
            /// left as they were.
            /// </summary>
            public void UpdateImage()
            {
                try
                {
                    Image = parent.GetTileImage(this.NeighborPosition);
                }
                catch (Exception excp)
                {
                    Log.WriteException("Cannot read tile image", "Developer2", "AlignmentTile", excp);
                    Image = null;
                }
                this.Available = (Image != null);
            }

            #endregion

          #region IDisposable

          /// <summary>
          /// Releases the current image, if any; the tile holds nothing else to free.
          /// </summary>
          public void Dispose()
          {
            if (image != null)
              image.Dispose();
          }
          #endregion
      }
}
