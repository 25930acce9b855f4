/*
 * Pulses an attached Image on a background loop. Each cycle waits Delay ms, scales the image to
 * ScaleFactor over AnimationPeriodMs, then back to 1 over ReturningPeriodMs. The loop repeats
 * until the behavior is detached. Negative Delay and ScaleFactor are corrected only when the
 * behavior is attached.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using MITEVEX.Utility.Core;
using Xamarin.Forms;

namespace ZALRAVEL.Functions.Behaviors
{
		public class ImageScaledBehavior : Behavior<Image>
		{
				private Image _Image;

				public double ScaleFactor { get; set; }

				public uint AnimationPeriodMs { get; set; }

				public uint ReturningPeriodMs { get; set; }

				public int Delay { get; set; }

				private bool _Animated;

				protected override void OnAttachedTo(Image image)
				{
						try
						{
								base.OnAttachedTo(image);
								// A negative Delay becomes 1000 ms, and a negative ScaleFactor
								// becomes 1, which gives no visible growth.
								if (Delay < 0)
										Delay = 1000;
								if (ScaleFactor < 0d)
										ScaleFactor = 1d;
								_Image = image;
								_Animated = true;
								// The task is started without being awaited, so attaching returns
								// at once.
								System.Threading.Tasks.Task.Run(new Action(AnimateImage)).ConfigureAwait(false);
						}
						catch
						{ }
				}

				protected override void OnDetachingFrom(Image image)
				{
						try
						{
								base.OnDetachingFrom(image);
								// Clearing the flag stops the loop only after the current
								// delay-and-scale cycle finishes.
								_Animated = false;
						}
						catch
						{ }
				}

				private async void AnimateImage()
				{
						try
						{
								while (_Image != null && _Animated)
								{
										// Each cycle catches its own errors, so one failed
										// animation is logged and the loop continues.
										try
										{
												await System.Threading.Tasks.Task.Delay(Delay);
												await _Image.ScaleTo(ScaleFactor, AnimationPeriodMs, Easing.CubicIn);
												await _Image.ScaleTo(1d, ReturningPeriodMs, Easing.CubicOut);
												Logger.W("routine animating " + _Image.Source.ToString(), "AnimateImage");
										}
										catch (Exception ex)
										{ Logger.E("animating routine error", ex, "AnimateImage"); }
								}
						}
						catch (Exception ex)
						{ Logger.E("animating error", ex, "AnimateImage"); }
				}

		}
}
