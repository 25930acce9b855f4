namespace ZALRAVEL.Models
{
    /// <summary>
    /// Action sheet di iOS
    /// </summary>
    public class ActionSheet
    {
        /// <summary>
        /// Costruittore semplice
        /// </summary>
        public ActionSheet()
        {
            // These are placeholder texts, and Buttons is left null, so anything reading Buttons
            // must allow for null.
            Title = Cancel = Destruction = "xxx";
            Buttons = null;
        }

        /// <summary>
        /// Costruttore che accetta title, cancel, destruction e buttons
        /// </summary>
        /// <param name="title">Titolo</param>
        /// <param name="cancel">Cancel</param>
        /// <param name="destruction">Destruction</param>
        /// <param name="buttons">Buttons</param>
        public ActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            // Values are fixed after construction.
            Title = title;
            Cancel = cancel;
            Destruction = destruction;
            // With no extra arguments, params gives an empty array rather than null; an explicit
            // null array is stored as given.
            Buttons = buttons;
        }

        /// <summary>
        /// Titolo della action sheet
        /// </summary>
        public string Title { get; private set; }
        /// <summary>
        /// Cancel
        /// </summary>
        public string Cancel { get; private set; }
        /// <summary>
        /// Destruction
        /// </summary>
        public string Destruction { get; private set; }
        /// <summary>
        /// Buttons
        /// </summary>
        public string[] Buttons { get; private set; }
    }
}
