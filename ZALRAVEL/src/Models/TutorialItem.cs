/*
 * Holds a tutorial entry identified only by its string Id.
 */
namespace ZALRAVEL.Models
{
    public class TutorialItem
    {
        public string Id { get; set; }
    }
}
