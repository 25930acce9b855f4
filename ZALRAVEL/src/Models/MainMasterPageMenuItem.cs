/*
 * Holds one menu entry: an id, a title that can change later, and either a description or a
 * command with an optional icon.
 */
using System.Windows.Input;

namespace ZALRAVEL.Models
{
    public class MainMasterPageMenuItem
    {
        public int Id { get; }
        public string Title { get; set; }
        public string Description { get; }
        public string Icon { get; }
        public ICommand Command { get; }

        public MainMasterPageMenuItem()
        {
        }

        public MainMasterPageMenuItem(int id, string title, string description)
        {
            Id = id;
            Title = title;
            Description = description;
        }

        /// <summary>
        /// Chains with an empty description, so command entries get an empty string, not null, as
        /// Description.
        /// </summary>
        public MainMasterPageMenuItem(int id, string title, ICommand command, string icon = null) : this(id, title, "")
        {
            Icon = icon;
            Command = command;
        }
    }
}
