/*
 * Names the two sides, left or right, an icon can sit on.
 */
namespace ZALRAVEL.Controls
{
    public enum IconAlignment
    {
        Left,
        Right
    }
}
