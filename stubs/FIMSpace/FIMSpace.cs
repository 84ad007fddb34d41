// Stand-in for the FIMSpace packs (Look Animator, Basics): the game only imports their namespaces.
namespace FIMSpace.FLook
{
    internal static class FLookNamespace { }
}

namespace FIMSpace.Basics
{
    internal static class FBasicsNamespace { }
}
