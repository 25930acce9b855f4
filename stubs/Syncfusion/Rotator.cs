// Stand-in for Syncfusion.SfRotator.XForms: shows the selected item of ItemsSource through ItemTemplate.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfRotator.XForms
{
    public enum DotPlacement
    {
        Default,
        None
    }

    /// <summary>The Content is the selected item built from ItemTemplate (a selector picks per item); a tap raises ItemTapped.</summary>
    public class SfRotator : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfRotator), null, propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfRotator), 0, BindingMode.TwoWay, propertyChanged: Refresh);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfRotator), null, propertyChanged: Refresh);

        public SfRotator()
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => OnItemTapped();
            GestureRecognizers.Add(tap);
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        /// <summary>
        /// These four are only stored: this stub never swipes, auto-plays, loops or draws
        /// navigation dots, unlike the Syncfusion rotator, so SelectedIndex moves only when set.
        /// </summary>
        public bool EnableLooping { get; set; } = true;
        public bool EnableSwiping { get; set; } = true;
        public bool EnableAutoPlay { get; set; }
        public DotPlacement DotPlacement { get; set; }

        private object SelectedItem => ItemsSource?.Cast<object>().ElementAtOrDefault(SelectedIndex);

        protected virtual void OnItemTapped() => ItemTapped?.Invoke(this, new ItemTappedEventArgs(ItemsSource, SelectedItem, SelectedIndex));

        /// <summary>Items added to or removed from an observable source show as well.</summary>
        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var rotator = (SfRotator)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= rotator.OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += rotator.OnItemsChanged;
            Refresh(bindable, oldValue, newValue);
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh(this, null, null);

        private static void Refresh(BindableObject bindable, object oldValue, object newValue)
        {
            var rotator = (SfRotator)bindable;
            var item = rotator.SelectedItem;
            var template = rotator.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, rotator) : rotator.ItemTemplate;
            if (item == null || template == null)
            {
                rotator.Content = null;
                return;
            }
            var content = template.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View;
            if (view != null)
                view.BindingContext = item;
            rotator.Content = view;
        }
    }
}
