/*
 * Turns a list of name and colour pairs into legend item view models, keeping the list's order.
 * Each item exposes the name and a brush made from the colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class LegendViewModel:ViewModelBase
    {
        private List<LegendItemViewModel> listLegendItems;
        public List<LegendItemViewModel> ListLegendItems
        {
            get { return listLegendItems; }
            set
            {
                if (this.listLegendItems != value)
                {
                    this.listLegendItems = value;
                    this.OnPropertyChanged("ListLegendItems");
                }
            }
        }

        public LegendViewModel(List<Tuple<string, System.Windows.Media.Color>> list)
        {
            // An empty list gives no items; a null list makes the LINQ Select throw
            // ArgumentNullException.
            this.ListLegendItems = list.Select(t =>
            {
                return new LegendItemViewModel(t);
            }).ToList();
        }
    }
    public class LegendItemViewModel : ViewModelBase
    {
        Tuple<string, System.Windows.Media.Color> legendItem;
        /// <summary>
        /// Builds a new SolidColorBrush on each read instead of caching one.
        /// </summary>
        public Brush Color
        {
            get
            {
                return new SolidColorBrush(legendItem.Item2);
            }
        }

        public string Name
        {
            get
            {
                return legendItem.Item1;
            }
        }

        public LegendItemViewModel(Tuple<string, System.Windows.Media.Color> legendItem)
        {
            this.legendItem = legendItem;
        }
    }
}
