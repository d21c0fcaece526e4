using System;
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        // ---------------- 残影清理 ----------------

        private int PurgeResidualReplayObjects()
        {
            // destroyed counts removed objects and freed counts released PhotonViews, both for the
            // closing log. The Characters and Players found are queued in chars and players and
            // stripped from PlayerHandler only after the scan.
            int destroyed = 0, freed = 0;
            List<string> names = new List<string>();
            List<object> chars = new List<object>();
            List<object> players = new List<object>();
            try
            {
                // 本场记录里各条轨迹的 ViewId, 用来识别旧版回放留下的角色。
                HashSet<int> recordedViewIds = null;
                // Kept in its own try so that a failure reading Data leaves recordedViewIds null.
                // IsLegacyReplayCharacter then skips the track test and checks only the observer
                // owner.
                try
                {
                    if (Data != null && Data.Tracks != null)
                    {
                        recordedViewIds = new HashSet<int>();
                        for (int t = 0; t < Data.Tracks.Count; t++)
                        {
                            // Tracks with a ViewId of 0 or below are left out;
                            // IsLegacyReplayCharacter rejects such views before it looks at this
                            // set.
                            if (Data.Tracks[t] != null && Data.Tracks[t].ViewId > 0)
                                recordedViewIds.Add(Data.Tracks[t].ViewId);
                        }
                    }
                }
                catch { }
                // viewerAnchor marks the hierarchy to protect. viewerIsReplayDriven turns that
                // protection off when the local character was itself made by a replay.
                Transform viewerAnchor = null;
                bool viewerIsReplayDriven = false;
                try
                {
                    Character viewer = Character.localCharacter;
                    if (viewer != null)
                    {
                        viewerAnchor = viewer.transform;
                        // Uses the same three tests as the scan loop, so a replay-made local
                        // character is not shielded and is purged like any other leftover.
                        viewerIsReplayDriven = viewer.GetComponent<PeakRecordReplayOwned>() != null
                                               || IsResidualReplayName(viewer.gameObject.name, viewerAnchor.parent)
                                               || IsLegacyReplayCharacter(viewer.gameObject, recordedViewIds);
                    }
                }
                catch { }

                GameObject[] all = FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (GameObject go in all)
                {
                    // The engine's own object is skipped, and so is any other object carrying a
                    // ReplayEngine.
                    if (go == null || go == gameObject) continue;
                    try
                    {
                        if (go.GetComponent<ReplayEngine>() != null) continue;
                        Transform tr = go.transform;
                        // The tests run in order and stop at the first match: marker component,
                        // name, fake-Player ViewID range, then legacy character.
                        bool residual = go.GetComponent<PeakRecordReplayOwned>() != null;
                        if (!residual) residual = IsResidualReplayName(go.name, tr.parent);
                        if (!residual && IsReplayFakePlayerObject(go)) residual = true;
                        if (!residual && IsLegacyReplayCharacter(go, recordedViewIds)) residual = true;
                        if (!residual) continue;
                        // 本机角色不是回放造出来的时候, 它自己以及与它有父子关系的对象都不清理。
                        if (!viewerIsReplayDriven && viewerAnchor != null
                            && (tr == viewerAnchor || tr.IsChildOf(viewerAnchor) || viewerAnchor.IsChildOf(tr)))
                            continue;

                        // 先记下要从 PlayerHandler 查表里摘掉的 Character, 并解除本机角色引用。
                        Character ch = go.GetComponentInChildren<Character>(true);
                        // Any Character found anywhere under the object, including inactive ones,
                        // is queued. If it is the current localCharacter, that static is cleared
                        // so it does not point at an object about to be destroyed.
                        if (ch != null)
                        {
                            chars.Add(ch);
                            if (Character.localCharacter == ch) Character.localCharacter = null;
                        }
                        // 同样记下 Player, 并解除本机 Player 引用。
                        Player pl = go.GetComponentInChildren<Player>(true);
                        if (pl != null)
                        {
                            players.Add(pl);
                            if (Player.localPlayer == pl) Player.localPlayer = null;
                        }
                        // PhotonView slots are released before Destroy, because Destroy only takes
                        // effect at the end of the frame.
                        freed += ReleasePhotonViews(go);
                        // Renderers and colliders are switched off and the object is deactivated
                        // right away, so it vanishes and stops colliding this frame, before the
                        // deferred Destroy runs.
                        StopRenderersAndColliders(go);
                        try { go.SetActive(false); } catch { }
                        if (names.Count < 12) names.Add(go.name);
                        Destroy(go);
                        destroyed++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("[残影清理] 单个残留对象清理失败: " + ex.Message);
                    }
                }

                // The queued Characters and Players are passed to StripDict together with the
                // PlayerHandler field names m_playerCharacterLookup and m_playerLookup.
                if (chars.Count > 0 || players.Count > 0)
                {
                    try
                    {
                        object ph = PlayerHandler.Instance;
                        if (ph != null)
                        {
                            if (chars.Count > 0) StripDict(ph, "m_playerCharacterLookup", chars);
                            if (players.Count > 0) StripDict(ph, "m_playerLookup", players);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[残影清理] 扫描失败: " + ex.Message);
            }
            if (destroyed > 0)
            {
                string list = string.Join(", ", names.ToArray());
                if (names.Count < destroyed) list += ", …";
                Plugin.Log?.LogInfo(string.Format(
                    "[残影清理] 销毁上次回放遗留对象 {0} 个(已让出 PhotonView {1} 个): {2}。",
                    destroyed, freed, list));
            }
            // Returns only the object count; the number of freed PhotonViews appears only in the
            // log.
            return destroyed;
        }

        /// <summary>按名字识别回放遗留的对象(没有 PeakRecordReplayOwned 标记时的兜底)。</summary>
        private static bool IsResidualReplayName(string name, Transform parent)
        {
            // Null or empty names never count as residue.
            if (string.IsNullOrEmpty(name)) return false;
            // Exact names are checked first, then the ordinal prefix tests below.
            if (name == "PeakRecord_Avatar" || name == "PeakRecord_AvatarHost"
                || name == "PeakRecord_LocalStandIn" || name == "PeakRecord_Line" || name == "PeakRecord_Luggage"
                || name == "PeakRecord_LuggageProxy" || name == "PeakRecord_Ping") return true;
            if (name.StartsWith("PeakRecord_FakePlayer_", StringComparison.Ordinal)) return true;
            // 回放用的场景角色拷贝。
            if (name.StartsWith("ReplayProxy_", StringComparison.Ordinal)) return true;
            if (name.StartsWith("PeakRecord_Item_", StringComparison.Ordinal) || name.StartsWith("PeakRecord_ItemProxy_", StringComparison.Ordinal)) return true;
            if (name.StartsWith("PeakRecord_Prefab_", StringComparison.Ordinal)) return true;
            // 轨迹/语音物体: 已脱离父物体的算残留; 有父物体时要挂在回放引擎之下才算。
            if (name.StartsWith("Trail_", StringComparison.Ordinal) || name.StartsWith("Voice_", StringComparison.Ordinal))
            {
                // A detached Trail_ or Voice_ object is residue. A parented one counts only if
                // GetComponentInParent, which also checks the parent itself, finds a ReplayEngine
                // above it.
                if (parent == null) return true;
                try { return parent.GetComponentInParent<ReplayEngine>() != null; }
                catch { return false; }
            }
            return false;
        }

        /// <summary>回放伪造的 Player: 它的 ViewID 在所属 actor 的段内落在 9000..9999。</summary>
        private static bool IsReplayFakePlayerObject(GameObject go)
        {
            try
            {
                if (go == null) return false;
                Player p = go.GetComponent<Player>();
                // The current local Player is never flagged, whatever its ViewID.
                if (p == null || Player.localPlayer == p) return false;
                PhotonView pv = go.GetComponent<PhotonView>();
                if (pv == null || pv.ViewID <= 0) return false;
                // Max(1, ...) keeps the modulo from dividing by zero.
                int maxIds = Mathf.Max(1, PhotonNetwork.MAX_VIEW_IDS);
                // ViewIDs are split into blocks of MAX_VIEW_IDS per actor, and the modulo gives
                // the offset inside the block. With block size M, ViewID 3·M + 9005 gives 9005,
                // which lands in the range CreateFakePlayers assigns from.
                int localId = pv.ViewID % maxIds;
                return localId >= 9000 && localId <= 9999;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>名为 "Character [..." 的旧版回放角色(不是本机角色)。判据二选一:
        ///   1. 它的 ViewID 是本场记录里某条轨迹的 ViewId;
        ///   2. 它的所有者 actor 是观察者 actor。</summary>
        private static bool IsLegacyReplayCharacter(GameObject go, HashSet<int> recordedViewIds)
        {
            try
            {
                if (go == null) return false;
                // Only objects whose name starts with "Character [" are considered. The current
                // localCharacter is excluded on the next check.
                if (!go.name.StartsWith("Character [", StringComparison.Ordinal)) return false;
                Character ch = go.GetComponent<Character>();
                if (ch == null || Character.localCharacter == ch) return false;
                PhotonView pv = go.GetComponent<PhotonView>();
                if (pv == null || pv.ViewID <= 0) return false;
                if (recordedViewIds != null && recordedViewIds.Contains(pv.ViewID)) return true;
                // The owner test applies only while NetReplay is ready and has a positive observer
                // actor. An exception here counts as no match.
                try { return NetReplay.Ready && NetReplay.ObserverActor > 0 && pv.OwnerActorNr == NetReplay.ObserverActor; }
                catch { return false; }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>给回放创建的物体挂上归属标记, 供残影清理识别。</summary>
        private static void MarkReplayOwned(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Idempotent: calling it again on an object that already has the marker adds
                // nothing.
                if (go.GetComponent<PeakRecordReplayOwned>() == null)
                    go.AddComponent<PeakRecordReplayOwned>();
            }
            catch { }
        }

        /// <summary>让出这个对象(及子对象)上已登记的 PhotonView 查表位。</summary>
        private static int ReleasePhotonViews(GameObject go)
        {
            int freed = 0;
            if (go == null) return 0;
            try
            {
                // Includes inactive children, so views on hidden sub-objects are released too.
                PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
                for (int i = 0; i < views.Length; i++)
                {
                    PhotonView v = views[i];
                    if (v == null || v.ViewID == 0) continue;
                    // This registry check also makes a second call on the same object free
                    // nothing, because the first call already set those views to 0.
                    if (PhotonNetwork.GetPhotonView(v.ViewID) != v) continue;   // 不是登记在自己名下的对象
                    // Setting ViewID to 0 releases the view. The return value counts only views
                    // that passed both checks.
                    v.ViewID = 0;
                    freed++;
                }
            }
            catch { }
            return freed;
        }

        /// <summary>关掉一个对象(含子对象)上所有的渲染器与碰撞体。</summary>
        private static void StopRenderersAndColliders(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Each renderer is both disabled and given forceRenderingOff.
                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    renderers[i].enabled = false;
                    renderers[i].forceRenderingOff = true;
                }
            }
            catch { }
            // A separate try, so a failure on the renderers does not stop colliders from being
            // disabled.
            try
            {
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) cols[i].enabled = false;
            }
            catch { }
        }

        /// <summary>销毁本场创建的所有回放 GameObject(替身、伪造 Player、本机角色、世界物体),
        /// 场上原有的对象不销毁。返回销毁数。回放引擎自己存活, 下场可再用。</summary>
        private int DestroyReplayObjects()
        {
            // n counts Destroy calls, so one avatar can add up to four: trail, voice source, proxy
            // and character.
            int n = 0;
            // 先把残影的 Renderer/碰撞关掉再销毁(异步 Destroy: 隐藏先生效, 物体随后消失)。
            for (int i = 0; i < _avatars.Count; i++)
            {
                ReplayAvatar a = _avatars[i];
                if (a == null) continue;
                try
                {
                    // Trail, voice and proxy objects are simply destroyed. Only the Character
                    // object gets the PhotonView release, hiding and deactivation first.
                    if (a.Trail != null)
                    {
                        Destroy(a.Trail.gameObject);
                        a.Trail = null;
                        n++;
                    }
                    if (a.VoiceSource != null)
                    {
                        Destroy(a.VoiceSource.gameObject);
                        a.VoiceSource = null;
                        n++;
                    }
                    if (a.ProxyTransform != null)
                    {
                        Destroy(a.ProxyTransform.gameObject);
                        a.ProxyTransform = null;
                        n++;
                    }
                    if (a.Character != null)
                    {
                        GameObject go = a.Character.gameObject;
                        ReleasePhotonViews(go);
                        StopRenderersAndColliders(go);
                        try { go.SetActive(false); } catch { }
                        Destroy(go);
                        n++;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("回放退出清理替身失败: " + ex.Message);
                }
                // These fields are cleared even when the try above threw, so a ReplayAvatar never
                // keeps references to destroyed objects. Shown goes back to true for reuse.
                a.Character = null;
                a.Syncer = null;
                a.ProxyTransform = null;
                a.ProxyRenderer = null;
                a.ProxyLabel = null;
                a.NativeTrail = null;
                a.Trail = null;
                a.VoiceSource = null;
                a.VisRenderers = null;
                a.Bones = null;
                a.BoneList = null;
                a.Parts = null;
                a.BackpackVisual = null;
                a.Shown = true;
                if (a.TrailPoints != null) a.TrailPoints.Clear();
                if (a.TrailPointTimes != null) a.TrailPointTimes.Clear();
            }
            _avatars.Clear();
            // 再销毁伪造的 Player 对象。
            for (int i = 0; i < _fakePlayers.Count; i++)
            {
                GameObject go = _fakePlayers[i];
                if (go == null) continue;
                try
                {
                    ReleasePhotonViews(go);
                    StopRenderersAndColliders(go);
                    go.SetActive(false);
                    Destroy(go);
                    n++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("回放退出清理伪造 Player 失败: " + ex.Message);
                }
            }
            _fakePlayers.Clear();

            if (_localStandIn != null)
            {
                if (_localStandInOwned)
                {
                    // 造的本机角色: 原本没有本机角色对象, 还给游戏就是销毁它(释放 PhotonView 再销毁)。
                    GameObject lsGo = _localStandIn.gameObject;
                    try
                    {
                        ReleasePhotonViews(lsGo);
                        StopRenderersAndColliders(lsGo);
                        lsGo.SetActive(false);
                        Destroy(lsGo);
                        n++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("回放退出清理本机角色失败: " + ex.Message);
                    }
                }
                else
                {
                    // 接管的场景本机角色: 本就存在, 还原位置并恢复显示。
                    try
                    {
                        // The position is restored only if EnsureLocalStandIn managed to record
                        // it.
                        if (_localStandInOriginalCaptured)
                            _localStandIn.transform.SetPositionAndRotation(_localStandInOriginalPosition, _localStandInOriginalRotation);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("回放退出还原本机角色位置失败: " + ex.Message);
                    }
                    // ShowLocalStandIn only lifts forceRenderingOff; the object is reactivated
                    // separately below.
                    ShowLocalStandIn();
                    try
                    {
                        // Reactivates only when _viewerWasActiveBeforeDisable is set and the
                        // object is still inactive.
                        if (_viewerWasActiveBeforeDisable && !_localStandIn.gameObject.activeSelf)
                            _localStandIn.gameObject.SetActive(true);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("回放退出恢复本机角色失败: " + ex.Message);
                    }
                }
                try
                {
                    if (_localStandInOwned && Character.localCharacter == _localStandIn)
                        Character.localCharacter = null;
                }
                catch { }
                _localStandIn = null;
            }
            // These flags are reset whatever branch ran, so the next session starts fresh; for
            // example, the one-time guard warning can fire again.
            _standInHidden = false;
            _standInWarnedNonFinite = false;
            _extraLocalGuardLogged = false;
            _localStandInOwned = false;
            _localStandInOriginalCaptured = false;
            _catchUpHidden = false;
            _catchUpHiddenRenderers.Clear();
            _pingMarkers.Clear();
            _pingTimes.Clear();

            for (int i = 0; i < _worldObjects.Count; i++)
            {
                ReplayWorldObject ro = _worldObjects[i];
                // Null entries and entries whose Go is gone are skipped along with scene-owned
                // ones.
                if (ro == null || ro.Go == null || ro.FromScene) continue;   // 场上原有对象不销毁
                try
                {
                    ReleasePhotonViews(ro.Go);
                    StopRenderersAndColliders(ro.Go);
                    ro.Go.SetActive(false);
                    Destroy(ro.Go);
                    n++;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("回放退出清理世界物体失败: " + ex.Message);
                }
            }
            _worldObjects.Clear();

            // 挂在引擎下的其它工具物体一并销毁。
            try
            {
                // Walks children from the last index. Destroy is deferred, so childCount does not
                // change during the loop.
                for (int i = transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = transform.GetChild(i);
                    if (child == null) continue;
                    Destroy(child.gameObject);
                    n++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("回放退出清理引擎子物体失败: " + ex.Message);
            }
            return n;
        }

        /// <summary>清掉上一局建立的所有缓存/身份映射,等本场重新建立。</summary>
        private void ClearReplayCaches()
        {
            try
            {
                // The ViewId maps, line, visual, item, inventory and voice tables are all cleared
                // so identity mappings from the last session cannot leak into the next.
                ViewMap.Clear();
                _avatarViewIds.Clear();
                _worldLineTracks.Clear();
                _worldLineRenderers.Clear();
                _nativeLineDriven.Clear();
                _lineRopes.Clear();
                _lineRopeLookup.Clear();
                _lineNativeFailures.Clear();
                _rendererFixed.Clear();
                _disabledRenderersLogged.Clear();
                _backpackRevealLogged.Clear();
                _visualMapLogged.Clear();
                _visualMaps.Clear();
                _visualTracks.Clear();
                _visualApplied.Clear();
                _playerPath.Clear();
                _itemTracks.Clear();
                _worldByGuid.Clear();
                _storedItems.Clear();
                _invTracks.Clear();
                _invApplied.Clear();
                _voicePlayback.Clear();
                // The read cursors go back to 0, so the next session reads its event, RPC, sync
                // and net-event streams from the start. The counters also start over for its logs.
                _lastEventIndex = 0;
                _lastRpcIndex = 0;
                _lastSyncIndex = 0;
                _lastNetEventIndex = 0;
                _rpcReplayed = 0;
                _rpcSkipped = 0;
                _rpcAvatarSkipped = 0;
                _syncAppliedCount = 0;
                _syncNoView = 0;
                _syncAvatarSkipped = 0;
            }
            catch { }
        }

        /// <summary>为每个记录在场、但场上还没有 Player 的 actor 克隆一个 Player 对象,
        /// 在该 actor 的 ViewID 段内从 9000 起找空位登记, 所有者设为该 actor。</summary>
        private void CreateFakePlayers()
        {
            int created = 0;
            try
            {
                // 克隆源: 优先 localPlayer, 再退 Player 预制件。
                GameObject src = null;
                // The local Player is cloned first. Resources.Load("Player") is the fallback when
                // there is none.
                Player lp = Player.localPlayer;
                if (lp != null)
                {
                    src = lp.gameObject;
                }
                if (src == null)
                {
                    src = Resources.Load<GameObject>("Player");
                }
                if (src == null)
                {
                    Plugin.Log?.LogWarning("回放: 找不到 Player 预制件, character.player 会一直是空(部分物品 RPC 会失败)。");
                    return;
                }

                // 该给谁造 Player 对象: 所有录入在场 actor; 没有名单时退回替身的 actor。
                List<int> need = new List<int>();
                // Roster actors are used when a roster exists. Otherwise each distinct actor among
                // the avatars is used once.
                if (Data != null && Data.Roster != null && Data.Roster.Count > 0)
                    need.AddRange(Data.Roster.Actors);
                else
                    for (int i = 0; i < _avatars.Count; i++) if (!need.Contains(_avatars[i].Actor)) need.Add(_avatars[i].Actor);
                for (int i = 0; i < need.Count; i++)
                {
                    int actor = need[i];
                    // Actors of 0 or below are skipped, and so are actors PlayerHandler already
                    // knows. If GetPlayer throws, the code goes on and creates one.
                    if (actor <= 0) continue;
                    try { if (PlayerHandler.GetPlayer(actor) != null) continue; } catch { }
                    ApplyRosterUserId(actor);
                    try
                    {
                        // The clone is made under an inactive holder, so it starts inactive in the
                        // hierarchy. It is set inactive itself before being moved to the root with
                        // its world pose kept, and the holder is then destroyed.
                        GameObject holder = new GameObject("PeakRecord_FakePlayerHolder");
                        holder.SetActive(false);
                        GameObject fp = Instantiate(src, holder.transform);
                        fp.SetActive(false);
                        fp.transform.SetParent(null, true);
                        Destroy(holder);
                        fp.SetActive(false);
                        fp.name = "PeakRecord_FakePlayer_" + actor;
                        MarkReplayOwned(fp);
                        PhotonView pv = fp.GetComponent<PhotonView>();
                        if (pv != null)
                        {
                            // Each actor gets its own block of ViewIDs. For actor 3, probing
                            // starts at 3·MAX_VIEW_IDS + 9000 and moves up past ids already
                            // registered.
                            int baseId = actor * PhotonNetwork.MAX_VIEW_IDS;
                            int viewId = baseId + 9000;
                            while (viewId < baseId + 9999 && PhotonNetwork.GetPhotonView(viewId) != null) viewId++;
                            // The ViewID passes through 0 before the new value is set, so the
                            // setter sees a change from an unassigned id.
                            pv.ViewID = 0;
                            pv.ViewID = viewId;
                            // Owner and controller are both set to the actor, but only when the
                            // clone's owner differs.
                            if (pv.OwnerActorNr != actor)
                            {
                                pv.OwnerActorNr = actor;
                                pv.ControllerActorNr = actor;
                            }
                        }
                        // The object is activated only after its ViewID and owner are set, so its
                        // components wake with the replay identity.
                        fp.SetActive(true);
                        _fakePlayers.Add(fp);
                        created++;
                    }
                    catch (Exception e)
                    {
                        LogReplayError("创建回放 Player 对象", e);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("创建回放 Player 对象失败: " + ex.Message);
            }
            // Logs the number actually created; actors that failed were already reported through
            // LogReplayError.
            Plugin.Log?.LogInfo($"回放 Player 对象就绪: {created} 个(character.player / 物品栏 / 重量计算靠它工作)。");
        }

        /// <summary>接管场景里的本机角色并隐藏; 场上没有本机角色时,
        /// 用观察者 actor 造一个隐藏的本机角色, 让风/孢子云等判定跟随回放相机。</summary>
        private void EnsureLocalStandIn()
        {
            try
            {
                Character lc = Character.localCharacter;
                // If a local character exists it is taken over rather than built.
                // _localStandInOwned stays false, so teardown restores it instead of destroying
                // it.
                if (lc != null)
                {
                    _localStandIn = lc;
                    _localStandInOwned = false;
                    // The captured flag is reset before the attempt, so a failed capture cannot
                    // leave a previous session's position to be restored.
                    _localStandInOriginalCaptured = false;
                    _standInWarnedNonFinite = false;
                    _nextStandInClear = 0f;
                    // 记住场景里本机角色的原始位置, 退出回放时恢复。
                    try
                    {
                        Transform t = lc.transform;
                        if (t != null)
                        {
                            _localStandInOriginalPosition = t.position;
                            _localStandInOriginalRotation = t.rotation;
                            _localStandInOriginalCaptured = true;
                        }
                    }
                    catch { }
                    // The character is hidden first and then moved to the camera.
                    HideLocalStandIn();
                    SnapLocalStandInToCamera();
                    Plugin.Log?.LogInfo("回放观察者: 已接管场景本机角色 '" + lc.gameObject.name + "'(" +
                                        (_localStandInOriginalCaptured ? _localStandInOriginalPosition.ToString("F1") : "位置未知") + ") —— 已停用隐身, 之后每帧跟随回放相机。");
                    return;
                }
                // 场景里没有本机角色 → 用观察者 actor 造一个隐藏的。
                if (!NetReplay.Ready || NetReplay.ObserverActor <= 0)
                {
                    Plugin.Log?.LogWarning("风修复: 原生回放房间不可用, 无法造隐藏的本机角色(风/孢子云判定不会跟随)。");
                    return;
                }
                NetReplay.EnsureLocalPlayerInRoom();
                GameObject prefab = LoadCharacterPrefab();
                if (prefab == null)
                {
                    Plugin.Log?.LogWarning("风修复: 找不到 Character 预制件, 无法造隐藏的本机角色。");
                    return;
                }
                // The first slot in the observer's ViewID block; for observer actor 2 that is
                // 2·MAX_VIEW_IDS + 1.
                int liViewId = NetReplay.ObserverActor * Mathf.Max(1, PhotonNetwork.MAX_VIEW_IDS) + 1;
                // 初始位置: 相机位置可用就用它, 否则用第一个替身的位置或原点。
                Vector3 liPos;
                MainCamera cam = MainCamera.instance;
                if (cam != null && cam.transform != null)
                {
                    Vector3 cp = cam.transform.position;
                    // The camera position is used if it is finite and inside StandInSanitySqr.
                    // Otherwise the first avatar's CurrentPosition is used, or the origin when
                    // there are no avatars.
                    liPos = IsFinite(cp) && cp.sqrMagnitude <= StandInSanitySqr
                        ? cp
                        : (_avatars.Count > 0 ? _avatars[0].CurrentPosition : Vector3.zero);
                }
                else
                {
                    liPos = _avatars.Count > 0 ? _avatars[0].CurrentPosition : Vector3.zero;
                }
                // Created inactive, then given its ViewID and owner, then activated, so its
                // components start with the observer identity.
                GameObject li = InstantiateInactive(prefab, liPos);
                if (li == null) return;
                li.name = "PeakRecord_LocalStandIn";
                MarkReplayOwned(li);
                ApplyReplayViewId(li, liViewId, 0, NetReplay.ObserverActor, false);
                ActivateAvatar(li);
                Character liChar = li.GetComponent<Character>();
                if (liChar == null)
                {
                    Plugin.Log?.LogWarning("风修复: 造出来的本机角色缺少 Character 组件, 已销毁。");
                    Destroy(li);
                    return;
                }
                _localStandIn = liChar;
                // Marked as owned, so DestroyReplayObjects destroys it. The spawn pose is recorded
                // as the original pose.
                _localStandInOwned = true;
                _localStandInOriginalPosition = li.transform.position;
                _localStandInOriginalRotation = li.transform.rotation;
                _localStandInOriginalCaptured = true;
                _standInWarnedNonFinite = false;
                _nextStandInClear = 0f;
                HideLocalStandIn();
                // The log reports whether Character.localCharacter is non-null after activation.
                Plugin.Log?.LogInfo($"风修复: 已用本机 actor {NetReplay.ObserverActor} 造出隐藏的本机角色(viewID={liViewId}, 位置={liPos:F1}), 游戏设 localCharacter={(Character.localCharacter != null ? "成功" : "失败")}; 已停用隐身, 跟随回放相机。");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("风修复: 准备隐藏的本机角色失败: " + ex.Message);
            }
        }

        /// <summary>停用本机角色物体并关掉它的渲染。</summary>
        private void HideLocalStandIn()
        {
            if (_localStandIn == null) return;
            try
            {
                GameObject go = _localStandIn.gameObject;
                if (go != null)
                {
                    // The object is deactivated, and forceRenderingOff is set on every renderer
                    // while their enabled flags are left unchanged.
                    if (go.activeSelf) go.SetActive(false);
                    Renderer[] rs = _localStandIn.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rs.Length; i++)
                        if (rs[i] != null) rs[i].forceRenderingOff = true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("回放观察者: 隐身本机角色失败: " + ex.Message);
            }
            // Set even when the try failed, so KeepLocalStandInParked does not call this again.
            // Instead it keeps forcing the object inactive.
            _standInHidden = true;
        }

        /// <summary>退出时恢复本机角色的渲染(只动渲染器)。</summary>
        private void ShowLocalStandIn()
        {
            if (_localStandIn == null) return;
            try
            {
                // Only undoes forceRenderingOff; activation is handled in DestroyReplayObjects.
                Renderer[] rs = _localStandIn.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                    if (rs[i] != null) rs[i].forceRenderingOff = false;
            }
            catch { }
        }

        /// <summary>把本机角色拉到相机位置; 相机坐标非有限或超出范围时本帧不写位置,
        /// 以免把异常值带进全局着色器状态(PlayerPos)。</summary>
        private void SnapLocalStandInToCamera()
        {
            try
            {
                MainCamera cam = MainCamera.instance;
                if (_localStandIn == null || cam == null || cam.transform == null) return;
                Vector3 cp = cam.transform.position;
                if (!IsFinite(cp) || cp.sqrMagnitude > StandInSanitySqr) return;
                _localStandIn.transform.SetPositionAndRotation(cp, cam.transform.rotation);
            }
            catch { }
        }

        /// <summary>守住"localCharacter == 隐藏的本机角色":
        /// 本机拥有或属于观察者的额外本机角色会被停用并隐藏, 本机角色重新指向隐藏替身。</summary>
        private void EnforceLocalCharacterGuard()
        {
            try
            {
                Character cur = Character.localCharacter;
                Character mine = _localStandIn;
                if (cur == null)
                {
                    if (mine != null) Character.localCharacter = mine;
                    return;
                }
                if (mine != null && cur == mine) return;
                PhotonView cpv = null;
                try { cpv = cur.GetComponent<PhotonView>(); } catch { }
                bool isolated = false;
                // A character counts as a local extra when it has no PhotonView, is owned by this
                // client, has an owner of 0 or below, or belongs to the observer actor. If this
                // test throws, only a missing view counts.
                try { isolated = cpv == null || cpv.IsMine || cpv.OwnerActorNr <= 0 || NetReplay.IsObserverActor(cpv.OwnerActorNr); }
                catch { isolated = cpv == null; }
                if (isolated)
                {
                    string name = "";
                    try
                    {
                        name = cur.gameObject.name;
                        if (cur.gameObject.activeSelf) cur.gameObject.SetActive(false);
                        Renderer[] rs = cur.GetComponentsInChildren<Renderer>(true);
                        for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].forceRenderingOff = true;
                    }
                    catch { }
                    if (mine != null)
                    {
                        try { Character.localCharacter = mine; } catch { }
                    }
                    if (!_extraLocalGuardLogged)
                    {
                        _extraLocalGuardLogged = true;
                        Plugin.Log?.LogWarning("回放观察者: 发现额外的本机角色 '" + name + "'(owner=" + (cpv == null ? -1 : cpv.OwnerActorNr) + ") —— 已停用, 本机角色重新指向隐藏替身。");
                    }
                    return;
                }
                if (mine != null) Character.localCharacter = mine;
            }
            catch { }
        }

        /// <summary>每帧让隐藏的本机角色保持停用并跟随回放相机, 守住本机角色身份,
        /// 并每秒清一次它身上的状态效果。</summary>
        private void KeepLocalStandInParked()
        {
            EnforceLocalCharacterGuard();
            if (_localStandIn == null) return;
            try
            {
                // The first call after HideLocalStandIn was skipped hides it and logs. Every later
                // call just forces the object inactive again.
                if (!_standInHidden) { HideLocalStandIn(); Plugin.Log?.LogInfo("回放观察者: 隐藏的本机角色已停用隐身, 每帧跟随回放相机。"); }
                else
                {
                    try { if (_localStandIn.gameObject != null && _localStandIn.gameObject.activeSelf) _localStandIn.gameObject.SetActive(false); }
                    catch { }
                }
                MainCamera cam = MainCamera.instance;
                if (cam == null || cam.transform == null) return;
                Vector3 cp = cam.transform.position;
                Quaternion cr = cam.transform.rotation;
                // Invalid camera coordinates skip following for this frame. The warning is logged
                // once, until DestroyReplayObjects resets the flag.
                if (!IsFinite(cp) || cp.sqrMagnitude > StandInSanitySqr) // 见 SnapLocalStandInToCamera: 防异常值污染 PlayerPos
                {
                    if (!_standInWarnedNonFinite)
                    {
                        _standInWarnedNonFinite = true;
                        Plugin.Log?.LogWarning(string.Format("回放观察者: 相机坐标不可用({0:F1}), 本帧不跟随, 以免污染全局着色器(PlayerPos)。", cp));
                    }
                    return;
                }
                Transform t = _localStandIn.transform;
                if (t != null)
                {
                    // Position is written only when it moved by more than 1e-6 in squared
                    // distance, which is 0.001 units. Rotation is always copied.
                    if ((t.position - cp).sqrMagnitude > 1e-6f) t.position = cp;
                    t.rotation = cr;
                }
                // 每 1 秒清一次隐藏角色身上的状态效果。
                if (Time.unscaledTime >= _nextStandInClear)
                {
                    _nextStandInClear = Time.unscaledTime + 1f;
                    try
                    {
                        if (_localStandIn.refs != null && _localStandIn.refs.afflictions != null)
                        {
                            // Afflictions still left after ClearAllStatus are removed one by one
                            // from the end of the list, so removing one does not shift entries not
                            // yet visited.
                            _localStandIn.refs.afflictions.ClearAllStatus(false, false);
                            // 再逐条移除剩下的效果
                            System.Collections.Generic.List<Affliction> al = _localStandIn.refs.afflictions.afflictionList;
                            for (int i = al.Count - 1; i >= 0; i--)
                            {
                                Affliction a = al[i];
                                if (a != null) _localStandIn.refs.afflictions.RemoveAffliction(a, true, false);
                            }
                        }
                    }
                    catch { }
                    // LogHazardProbe runs once per second, on the same schedule as the clearing.
                    LogHazardProbe();
                }
            }
            catch { }
        }
    }
}
