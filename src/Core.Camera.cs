using UnityEngine.Rendering.Universal;

namespace BetterLab;

public sealed partial class Core
{
    /// <summary>
    /// Takes the game's main camera (with force, or while none is held) and, when it is a new one,
    /// keeps its URP data and original post-processing flag and fits the volume to it.
    /// </summary>
    private static void RefreshCamera(bool force)
    {
        if (!force && Camera != null) return;
        var cam = UnityEngine.Camera.main;
        if (cam == null || cam == Camera) return;
        Camera = cam;
        camData = cam.GetComponent<UniversalAdditionalCameraData>();
        camPostOrig = camData != null && camData.renderPostProcessing;
        Debug("camera " + Path(cam.transform));
        if (PostFx.Ensure() && camData != null) PostFx.FitLayer(camData.volumeLayerMask);
    }
}
