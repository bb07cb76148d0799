// Stand-in: namespaces that src/ names only in `using` lines (mod loader, config, asset loader,
// shared script library, engine UI). Declared so the lines compile; nothing in them is used.
namespace BepInEx { }
namespace BepInEx.Configuration { }
namespace OtherLoader { }
namespace OpenScripts2 { }
namespace UnityEngine.UI { }
