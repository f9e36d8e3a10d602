using Obderel.Core.Native;

namespace Obderel.Core.Platform;

/// <summary>IIntelDriver over the Intel graphics control library's global 3D features.</summary>
public sealed class IntelDriver : IIntelDriver
{
    /// <summary>
    /// Forwards to IntelIgcl; the other members are meant to be used only when this is true.
    /// </summary>
    public bool IsAvailable => IntelIgcl.IsAvailable;

    public uint? GetFeature(uint feature, uint valueType) => IntelIgcl.GetGlobal3DFeature(feature, valueType);

    /// <summary>
    /// The bool result from IntelIgcl is returned as is and never turned into an exception.
    /// </summary>
    public bool SetFeature(uint feature, uint valueType, uint value) => IntelIgcl.SetGlobal3DFeature(feature, valueType, value);
}
