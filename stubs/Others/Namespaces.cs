// Stand-in for namespaces that the project imports and takes nothing from (Odin, ZenFulcrum, MojoSharp, BraveTia):
// a namespace exists for another assembly only through a type in it. And MojoSharp's FreeRoute machine handler, which the runtime manager only holds.
namespace MojoSharp.Machine {
    public class FreeRoute {
    }
}

namespace MojoSharp.MachineCommands {
    internal static class Placeholder {
    }
}

namespace OdinSerializer.Utilities {
    internal static class Placeholder {
    }
}

namespace Sirenix.OdinInspector {
    internal static class Placeholder {
    }
}

namespace Sirenix.Serialization {
    internal static class Placeholder {
    }
}

namespace ZenFulcrum.EmbeddedBrowser {
    internal static class Placeholder {
    }
}

namespace BraveTia.Extensions {
    internal static class Placeholder {
    }
}
