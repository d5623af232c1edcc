// Plain stand-in for Unity's Sprite asset (not the real Unity engine): a named Object, nothing is drawn.
namespace UnityEngine
{
    public sealed class Sprite : Object { }
}
