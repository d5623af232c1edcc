/*
 * Defines three explicitly numbered focus modes: none, look-at only, and soft camera focus.
 */
namespace Interaction
{
    public enum GenericInteractionFocusMode
    {
        None = 0,
        LookAtOnly = 1,
        SoftCameraFocus = 2
    }
}
