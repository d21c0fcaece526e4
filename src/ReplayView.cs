/*
 * Manages the replay view. Ensure creates one persistent GameObject carrying the camera controller
 * and HUD. Destroy removes it and resets the controller's feed and session. Two free-camera poses
 * are kept: a saved one, and a pending one for when RestoreFreeCamPose runs before the controller
 * exists. The controller picks up the pending pose through TryConsumePendingFreeCamPose, which
 * clears it so the pose is applied once. Several members simply forward to ReplayCameraController.
 */
using UnityEngine;

namespace PeakRecord;

/// <summary>
/// 回放期间的视图入口:挂视图根节点(相机控制 + HUD),清理原游戏交互高亮,管理自由视角位姿。
/// </summary>
public static class ReplayView
{
    /// <summary>自由视角相机位姿。</summary>
    public struct FreeCamPose
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float FieldOfView;
        /// <summary>
        /// A default pose has Valid false, which every consumer treats as no pose.
        /// </summary>
        public bool Valid;
    }

    /// <summary>
    /// Non-null while the view exists; Ensure checks it so repeated calls never build a second
    /// view.
    /// </summary>
    private static GameObject? _view;
    private static FreeCamPose _savedFreeCamPose;
    private static FreeCamPose _pendingFreeCamPose;

    public static void Ensure(ReplayEngine engine)
    {
        if (engine == null || _view != null)
            return;
        ClearInteractionHighlight();
        // 清残留高亮:Interaction.currentHovered 可能仍指向旧目标,描边会卡在屏幕上。
        _view = new GameObject("PeakRecord_ReplayView");
        // Kept across scene loads; it goes away only through Destroy.
        Object.DontDestroyOnLoad(_view);
        _view.AddComponent<ReplayCameraController>();
        _view.AddComponent<ReplayHud>();
    }

    /// <summary>
    /// Clears the highlight and resets the controller's feed and session even when no view object
    /// exists.
    /// </summary>
    public static void Destroy(bool keepView = false)
    {
        ClearInteractionHighlight();

        if (_view != null)
        {
            Object.Destroy(_view);
            _view = null;
        }
        ReplayCameraController.ClearFeed();
        // 重置镜头会话状态,keepView 透传
        ReplayCameraController.ResetSession(keepView);
    }

    /// <summary>原游戏暂停菜单是否打开。</summary>
    public static bool IsNativePauseOpen
    {
        get
        {
            try
            {
                return GUIManager.InPauseMenu;
            }
            catch
            {
                // Treats an unavailable GUIManager as no pause menu.
                return false;
            }
        }
    }

    public static bool IsInputBlocked => RecordUI.WindowOpen || IsNativePauseOpen;

    public static ReplayCameraController.ViewMode Mode => ReplayCameraController.Mode;
    public static Character? Watched => ReplayCameraController.Watched;

    public static string ModeName() => ReplayCameraController.ModeName();

    public static void ExitToTitle() => ReplayCameraController.ExitToTitle();

    /// <summary>
    /// 清掉原游戏 Interaction 的选中态(currentHovered),并让 GUIManager 刷新交互提示。
    /// </summary>
    public static void ClearInteractionHighlight()
    {
        try
        {
            Interaction? inter = Interaction.instance;
            if (inter == null)
                return;
            // Clearing the hovered target alone leaves the prompt stale, so the GUI is told to
            // refresh it.
            inter.currentHovered = null;
            GUIManager? gui = GUIManager.instance;
            if (gui != null)
                gui.OnInteractChange();
        }
        catch { /* 已销毁等情况忽略 */ }
    }

    /// <summary>
    /// On failure the pose stays default with Valid false: no active engine, or the camera, its
    /// transform or its Camera is missing.
    /// </summary>
    public static bool TryCaptureFreeCamPose(out FreeCamPose pose)
    {
        pose = default;
        try
        {
            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active)
                return false;
            MainCamera? cam = MainCamera.instance;
            if (cam == null || cam.transform == null || cam.cam == null)
                return false;
            pose.Position = cam.transform.position;
            pose.Rotation = cam.transform.rotation;
            pose.FieldOfView = cam.cam.fieldOfView;
            pose.Valid = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>恢复存过的自由视角位姿:立即应用到主相机,并交给相机控制器(尚不存在时留作 pending)。</summary>
    public static void RestoreFreeCamPose(FreeCamPose pose)
    {
        if (!pose.Valid)
            return;
        try
        {
            ApplyCameraPose(pose);
            // The saved pose is updated only while free-cam mode is current.
            if (ReplayCameraController.Mode == ReplayCameraController.ViewMode.FreeCam)
                _savedFreeCamPose = pose;
            ReplayCameraController? cc = _view == null ? null : _view.GetComponent<ReplayCameraController>();
            if (cc != null)
                cc.ApplyPose(pose);
            else
                _pendingFreeCamPose = pose;
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("恢复自由视角位姿失败: " + ex.Message);
        }
    }

    internal static void RememberFreeCamPose(FreeCamPose pose)
    {
        if (pose.Valid)
            _savedFreeCamPose = pose;
    }

    internal static bool HasSavedFreeCamPose => _savedFreeCamPose.Valid;
    internal static FreeCamPose SavedFreeCamPose => _savedFreeCamPose;

    /// <summary>
    /// Read-and-clear: a second call returns false until a new pending pose is set.
    /// </summary>
    internal static bool TryConsumePendingFreeCamPose(out FreeCamPose pose)
    {
        pose = _pendingFreeCamPose;
        _pendingFreeCamPose = default;
        return pose.Valid;
    }

    internal static void ClearSavedFreeCamPoses()
    {
        _savedFreeCamPose = default;
        _pendingFreeCamPose = default;
    }

    /// <summary>同时设置主相机 Transform 与 FOV。</summary>
    internal static void ApplyCameraPose(FreeCamPose pose)
    {
        // Position and rotation are set independently of FOV, so a missing Camera component skips
        // only the FOV.
        MainCamera? mc = MainCamera.instance;
        if (mc == null)
            return;
        Transform? t = mc.transform;
        if (t != null)
        {
            t.position = pose.Position;
            t.rotation = pose.Rotation;
        }
        if (mc.cam != null)
            mc.cam.fieldOfView = pose.FieldOfView;
    }

}
