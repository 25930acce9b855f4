using Xamarin.Forms;
using ZALRAVEL.Models;

namespace ZALRAVEL.Functions.TemplateSelector
{
    /// <summary>
    /// Picks the tutorial page's template: the application resource keyed by the item's Id ("TutorialLoginPopup_0"…).
    /// </summary>
    public class TutorialSelector : DataTemplateSelector
    {
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is TutorialItem tutorial && Application.Current != null && Application.Current.Resources.TryGetValue(tutorial.Id, out object template))
                return template as DataTemplate;
            return null;
        }
    }
}
