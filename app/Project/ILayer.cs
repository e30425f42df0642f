/*
 * Declares the properties every node of the layer tree exposes; through INotifyPropertyChanged,
 * implementers report edits so bound views can follow them.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A node of the project's layer tree.</summary>
    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
        bool Visible { get; set; }
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }
        double Opacity { get; set; }
        LayerPermission Permissions { get; }
    }
}
