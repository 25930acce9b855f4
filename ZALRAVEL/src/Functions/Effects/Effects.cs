using Xamarin.Forms;

namespace ZALRAVEL.Functions.Effects
{
    /// <summary>
    /// Resolved to the platform's background effect (ZALRAVEL.Droid's DroidBackgroundEffect).
    /// </summary>
    public class BackgroundEffect : RoutingEffect
    {
        public BackgroundEffect() : base("ZALRAVEL.BackgroundEffect") { }
    }

    /// <summary>
    /// Resolved to the platform's show/hide password effect.
    /// </summary>
    public class HidePasswordEffect : RoutingEffect
    {
        public HidePasswordEffect() : base("ZALRAVEL.HidePasswordEffect") { }
    }
}
