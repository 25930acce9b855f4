// Stand-in for Syncfusion.XForms.ComboBox: a selection over DataSource; the choice is SelectedItem.
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public class SfComboBox : View
    {
        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfComboBox), null);

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay);

        public IEnumerable DataSource
        {
            get => (IEnumerable)GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>The item property shown as each item's text.</summary>
        public string DisplayMemberPath { get; set; }

        /// <summary>
        /// This stub only stores DisplayMemberPath and ItemTemplate and shows no drop-down list,
        /// unlike the Syncfusion control.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }
    }
}
