// Stand-in for UnityEngine.Tilemaps: the game imports the namespace but uses none of its types; one type keeps the namespace present.
namespace UnityEngine.Tilemaps
{
    internal enum TileFlags { None = 0 }
}
