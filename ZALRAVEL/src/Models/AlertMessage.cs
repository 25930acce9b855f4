namespace ZALRAVEL.Models
{
    /// <summary>
    /// Utilizzato per gestire le richieste di alert all'interno del model per poi visualizzare l'alert nella view
    /// </summary>
    public class AlertMessage
    {
        /// <summary>
        /// Costruttore semplice
        /// </summary>
        public AlertMessage()
        {
            // These are placeholder texts; Accept stays null and Error stays false.
            Title = Message = Cancel = "test";
            Accept = null;
        }

        /// <summary>
        /// Costruttore con la definizione dei campi da mostrare
        /// </summary>
        /// <param name="title">Titolo messaggio</param>
        /// <param name="message">Messaggio</param>
        /// <param name="accept">Testo accettazione</param>
        /// <param name="cancel">Testo cancellazione</param>
        /// <param name="error">Indica se si tratta di un errore</param>
        public AlertMessage(string title, string message, string accept, string cancel, bool error = false)
        {
            // The overload without accept forwards here with Accept null. A call with three
            // strings picks that overload, so the third string becomes Cancel, not Accept.
            Title = title;
            // Properties are set only in constructors, so a message is fixed once built.
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Error = error;
        }

        /// <summary>
        /// Costruttore con la definizione dei campi da mostrare
        /// </summary>
        /// <param name="title">Titolo messaggio</param>
        /// <param name="message">Messaggio</param>
        /// <param name="cancel">Testo cancellazione</param>
        /// <param name="error">Indica se si tratta di un errore</param>
        public AlertMessage(string title, string message, string cancel, bool error = false)
            : this(title, message, null, cancel, error)
        {
        }

        /// <summary>
        /// Titolo messaggio
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Messaggio
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Testo accettazione
        /// </summary>
        public string Accept { get; private set; }

        /// <summary>
        /// Testo cancellazione
        /// </summary>
        public string Cancel { get; private set; }

        /// <summary>
        /// Indica se si tratta di un errore
        /// </summary>
        public bool Error { get; private set; }
    }
}
