/*
 * Registers an Android effect, exported as BackgroundEffect in the ZALRAVEL resolution group, that
 * turns the native control's background transparent when attached. Errors are only logged, and
 * detaching restores nothing.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using System;
using MITEVEX.Utility.Core;
using ZALRAVEL.Droid.Effects;
using Android.Graphics;
using Android.Widget;

[assembly: ResolutionGroupName("ZALRAVEL")]
[assembly: ExportEffect(typeof(DroidBackgroundEffect), "BackgroundEffect")]
namespace ZALRAVEL.Droid.Effects
{
    public class DroidBackgroundEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                Control.SetBackgroundColor(Android.Graphics.Color.Transparent);
            }
            catch (Exception ex)
            {
                Logger.E($"on attached error: ", ex);
            }
        }

        protected override void OnDetached()
        {

        }
    }
}
