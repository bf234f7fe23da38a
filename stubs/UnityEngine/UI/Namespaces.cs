// Stand-in for the Unity engine: namespaces the game's files import without using any of their
// types. Each holds one internal placeholder so that the namespace exists.
namespace UnityEngine.InputSystem.UI { internal static class Placeholder { } }
namespace UnityEngine.UIElements { internal static class Placeholder { } }
namespace UnityEngine.U2D { internal static class Placeholder { } }
namespace UnityEngine.SceneManagement { internal static class Placeholder { } }
namespace UnityEngine.AI { internal static class Placeholder { } }
namespace UnityEngine.Profiling { internal static class Placeholder { } }
namespace UnityEngine.Serialization { internal static class Placeholder { } }
