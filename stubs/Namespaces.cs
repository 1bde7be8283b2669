// Stand-in for namespaces of the game, its libraries and Unity that src/ModMain.cs imports but takes
// no type from: a namespace exists for the compiler only where a type stands in it.
namespace Il2CppScheduleOne.Tiles { internal class Placeholder { } }
namespace Il2CppScheduleOne.ObjectScripts.Cash { internal class Placeholder { } }
namespace Il2CppScheduleOne.PlayerScripts { internal class Placeholder { } }
namespace Il2CppScheduleOne.NPCs.Behaviour { internal class Placeholder { } }
namespace Il2CppScheduleOne.Dialogue { internal class Placeholder { } }
namespace Il2CppScheduleOne.Messaging { internal class Placeholder { } }
namespace Il2CppScheduleOne.VoiceOver { internal class Placeholder { } }
namespace Il2CppScheduleOne.PlayerTasks { internal class Placeholder { } }
namespace Il2CppScheduleOne.Misc { internal class Placeholder { } }
namespace Il2CppFishNet.Transporting { internal class Placeholder { } }
namespace Il2CppFishNet.Connection { internal class Placeholder { } }
namespace Il2CppFishNet.Component.Observing { internal class Placeholder { } }
namespace Il2CppGameKit.Utilities { internal class Placeholder { } }
namespace UnityEngine.Events { internal class Placeholder { } }
