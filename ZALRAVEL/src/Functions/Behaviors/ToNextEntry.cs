using System;
using Xamarin.Forms;

namespace ZALRAVEL.Functions.Behaviors
{
    /// <summary>
    /// Moves the focus to NextEntry when the attached entry is completed (return key).
    /// </summary>
    public class ToNextEntry : Behavior<Entry>
    {
        public Entry NextEntry { get; set; }

        protected override void OnAttachedTo(Entry entry)
        {
            entry.Completed += OnCompleted;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.Completed -= OnCompleted;
            base.OnDetachingFrom(entry);
        }

        private void OnCompleted(object sender, EventArgs e) => NextEntry?.Focus();
    }
}
