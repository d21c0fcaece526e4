/*
 * Gets the game into offline replay and then hands off to a new ReplayEngine. It marks the replay
 * active and cancels if still in a live Photon room. It disconnects any online connection, waiting
 * up to 10 unscaled seconds, then forces offline mode and sets up a room from the record. The
 * target scene is a map bundled with the record, or else one resolved from the map catalog with a
 * default fallback. Saved run settings are applied and the game's loading screen is shown, held
 * open by a nested iterator until sceneLoadDone is set. The scene is then loaded (60 s guard),
 * followed by a 2 s settle. The static ExitRequested flag is checked at several points so a
 * requested exit stops the hand-off.
 */
using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
namespace PeakRecord
{
    /// <summary>开始回放前的准备工作; 中途退出时监听退出请求。</summary>
    public sealed class ReplayLoader : MonoBehaviour
    {
        private RecordData _data;
        private float _startAtMs;
        private bool _done;
        /// <summary>
        /// Static, so a request made through RequestExit is seen by whichever loader is running. It
        /// is polled only at fixed checkpoints in Routine, never inside the disconnect or
        /// scene-load wait loops.
        /// </summary>
        internal static bool ExitRequested;

        /// <summary>
        /// Sets the exit flag and also tells the engine to abort a pending restart, so either side
        /// can stop an in-progress replay start.
        /// </summary>
        internal static void RequestExit()
        {
            ExitRequested = true;
            ReplayEngine.AbortRestartForExit();
        }

        /// <summary>开始准备回放。</summary>
        public void Begin(RecordData data, float startAtMs = 0)
        {
            // Stores the record and start offset and starts the routine; all further work happens
            // across frames in Routine.
            _data = data;
            _startAtMs = startAtMs;
            StartCoroutine(Routine());
        }

        private void Update()
        {
            if (_done) { }
        }

        /// <summary>
        /// Every early Destroy in Routine leaves _done false, so each cancelled or rejected start
        /// clears ReplayActive here. Only the final hand-off sets _done first, leaving the flag to
        /// the engine.
        /// </summary>
        private void OnDestroy()
        {
            // A replay that was cancelled before its engine began leaves no engine to clear the flag.
            if (!_done) PeakRecorder.ReplayActive = false;
        }

        private IEnumerator Routine()
        {
            bool sceneLoadDone = false;
            // The loading screen runs this iterator and stays up until it ends. For that reason,
            // every exit taken after the screen is shown sets sceneLoadDone to true first.
            IEnumerator E() { while (!sceneLoadDone) yield return null; }
            Plugin.Log?.LogInfo("开始进入回放模式(只允许离线回放)...");
            PeakRecorder.ReplayActive = true;
            yield return null;
            if (ExitRequested) { Destroy(gameObject); yield break; }
            bool wasLive = false;
            // If Photon throws while being queried, the check treats it as not being in a live
            // room and continues.
            try { wasLive = PhotonNetwork.CurrentRoom != null && !PhotonNetwork.OfflineMode; } catch { }
            if (wasLive)
            {
                Plugin.Log?.LogError("当前仍在 Photon 房间里 —— 按设置回放只允许离线进行(请先退出对局/房间), 本次回放已取消。");
                Destroy(gameObject);
                yield break;
            }
            bool wasOnline = false;
            try { wasOnline = PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode; } catch { }
            if (wasOnline)
            {
                Plugin.Log?.LogInfo("正在断开 Photon 连接以进入离线回放...");
                try { PhotonNetwork.Disconnect(); }
                catch (Exception e) { Plugin.Log?.LogWarning("断开 Photon 连接失败: " + e.Message); }
                // The wait uses unscaled time, so a changed timeScale cannot stall it. After 10 s
                // the routine moves on even if Photon still reports a connection.
                float dLeft = 10f;
                while (PhotonNetwork.IsConnected && dLeft > 0f)
                {
                    dLeft -= Time.unscaledDeltaTime;
                    yield return null;
                }
            }
            try
            {
                if (ExitRequested) { Destroy(gameObject); yield break; }
                NetReplay.EnsureOfflineMode();
            }
            catch (Exception e) { Plugin.Log?.LogWarning("切换到离线模式失败: " + e.Message); }
            // The room is set up even when the switch to offline mode failed, because that failure
            // is only logged.
            NetReplay.EnsureRoom(_data);
            try { CompatibilityHooks.ApplyBeforeMapLoad(_data.Manifest); Plugin.Log?.LogInfo("[兼容性] " + CompatibilityHooks.Describe()); }
            catch (Exception e) { Plugin.Log?.LogWarning("[兼容性] 应用 mod 兼容状态失败: " + e.Message); }
            Plugin.Log?.LogInfo("[地图还原] 当前目录: " + GameMapCatalog.Describe());
            string bundleNote;
            // A scene prepared from a map bundle in the record takes priority. Its note is logged
            // as info on success and as a warning when falling back to the catalog.
            var bundleScene = RecordMapBundle.PrepareScene(_data, _data.Manifest.sceneName, out bundleNote);
            string targetScene;
            if (!string.IsNullOrEmpty(bundleScene))
            {
                targetScene = bundleScene;
                if (!string.IsNullOrEmpty(bundleNote))
                {
                    Plugin.Log?.LogInfo("[地图还原] " + bundleNote);
                    ReplayCameraController.PushFeed("[地图还原] " + bundleNote);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(bundleNote))
                {
                    Plugin.Log?.LogWarning("[地图还原] " + bundleNote);
                    ReplayCameraController.PushFeed("[地图还原] " + bundleNote);
                }
                string catalogNote;
                // The catalog resolves the scene from the manifest's scene name, biome, game
                // version, map-set hash and level index. If that yields nothing, the default scene
                // is used, so targetScene is never left empty.
                targetScene = GameMapCatalog.Resolve(_data.Manifest.sceneName, _data.Manifest.biomeId,
                    _data.Manifest.gameVersion, _data.Manifest.mapSetHash, _data.Manifest.levelIndex, out catalogNote);
                if (!string.IsNullOrEmpty(catalogNote))
                {
                    Plugin.Log?.LogInfo("[地图还原] " + catalogNote);
                    ReplayCameraController.PushFeed("[地图还原] " + catalogNote);
                }
                if (string.IsNullOrEmpty(targetScene)) targetScene = GameMapCatalog.DefaultScene();
            }
            try
            {
                // runSettings is Base64 text. An invalid string makes FromBase64String throw,
                // which is caught and logged, and loading continues with the current settings.
                if (!string.IsNullOrEmpty(_data.Manifest.runSettings))
                    GameUtils.ApplySerializedRunSettings(System.Convert.FromBase64String(_data.Manifest.runSettings));
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("恢复局内设置失败: " + e.Message); }
            bool loaded = false;
            AsyncOperation op = null;
            // 黑屏加载(播放原游戏载入页面)。
            sceneLoadDone = false;
            try
            {
                var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                if (handler != null) handler.Load(LoadingScreen.LoadingScreenType.Basic, null, new[] { E() });
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("显示原版加载屏失败(不影响加载): " + e.Message); }
            // The level bundle is only ensured for catalog scenes; a bundle-prepared scene is
            // assumed to be loadable already.
            if (string.IsNullOrEmpty(bundleScene))
            { yield return EnsureReplayBundle(targetScene); }
            if (ExitRequested) { sceneLoadDone = true; Destroy(gameObject); yield break; }
            try
            {
                // Single mode replaces every loaded scene. If starting the load throws, op stays
                // null and the routine goes on with loaded left false.
                op = SceneManager.LoadSceneAsync(targetScene, LoadSceneMode.Single);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("加载回放场景失败: " + e.Message); }
            if (op != null)
            {
                // After 60 unscaled seconds the wait gives up. The routine still continues and
                // creates the engine, logging the load as timed out.
                float guard = 60f;
                while (!op.isDone && guard > 0f) { guard -= Time.unscaledDeltaTime; yield return null; }
                loaded = op.isDone;
            }

            sceneLoadDone = true;
            Plugin.Log?.LogInfo("回放场景加载" + (loaded ? "完成" : "超时") + ": " + targetScene);
            ReplayEngine.RestoreLoadingState();
            // An exit requested during loading leads to the title scene instead of the replay.
            if (ExitRequested) { Destroy(gameObject); SceneManager.LoadScene("Title"); yield break; }
            float settleLeft = 2f;
            while (settleLeft > 0f) { settleLeft -= Time.unscaledDeltaTime; yield return null; }

            Plugin.Log?.LogInfo("回放场景已就绪, 开始创建替身角色。");
            // DontDestroyOnLoad keeps the engine object alive through later scene loads. _done is
            // set before this loader is destroyed, so OnDestroy leaves ReplayActive set for the
            // engine.
            var go = new GameObject("PeakRecord_Replay");
            DontDestroyOnLoad(go);
            var engine = go.AddComponent<ReplayEngine>();
            engine.Begin(_data, _startAtMs);
            _done = true;
            Destroy(gameObject);
        }
        /// <summary>确保关卡包已加载。</summary>
        private IEnumerator EnsureReplayBundle(string sceneName)
        {
            // Does nothing for an empty scene name or when no loading screen handler is available.
            // Otherwise it runs the handler's bundle iterator as a nested coroutine and waits for
            // it to finish. The closing log reports whether Unity can now load the scene.
            if (string.IsNullOrEmpty(sceneName)) yield break;
            LoadingScreenHandler handler = null;
            try { handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance; } catch { }
            if (handler == null)
            {
                Plugin.Log?.LogWarning("[地图还原] LoadingScreenHandler 不可用, 跳过关卡包加载: " + sceneName);
                yield break;
            }
            Plugin.Log?.LogInfo("[地图还原] 确保关卡包已加载: " + sceneName);
            System.Collections.IEnumerator enumerator = null;
            try { enumerator = handler.EnsureBundleLoaded(sceneName); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[地图还原] 创建关卡包加载协程失败: " + e.Message); }
            if (enumerator != null) yield return StartCoroutine(enumerator);
            try
            {
                Plugin.Log?.LogInfo("[地图还原] 关卡包就绪: " + sceneName + " (可加载=" + Application.CanStreamedLevelBeLoaded(sceneName) + ")");
            }
            catch { }
        }
    }
    /// <summary>
    /// Has no members; only its presence on a GameObject carries meaning.
    /// </summary>
    public sealed class PeakRecordReplayOwned : MonoBehaviour { }
}
