using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakRecord
{
    // ------------------------------------------------------------
    // 回放引擎
    // ------------------------------------------------------------

    public sealed partial class ReplayEngine : MonoBehaviour
    {
        /// <summary>
        /// True only when none of the three components is NaN or infinity; for example (1, NaN, 0)
        /// and (0, +Infinity, 0) both return false.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !(float.IsNaN(value.x) || float.IsNaN(value.y) || float.IsNaN(value.z)
                || float.IsInfinity(value.x) || float.IsInfinity(value.y) || float.IsInfinity(value.z));
        }

        /// <summary>
        /// Builds one log line made of sections joined by " | ": cameras, characters, fog, fog
        /// spheres, camera quads, shader globals and render settings. Any exception becomes a
        /// warning carrying its message, so the probe never throws into its caller.
        /// </summary>
        private void LogScreenProbe()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                Camera cam = Camera.main;
                // A missing main camera only changes the first section; every later section is
                // still collected.
                if (cam == null)
                {
                    sb.Append("[画面体检] Camera.main=无");
                }
                else
                {
                    sb.Append("[画面体检] 主相机=").Append(cam.name)
                        .Append(" 位置=").Append(cam.transform.position.ToString("F1"))
                        .Append(" 朝向=").Append(cam.transform.eulerAngles.ToString("F0"))
                        .Append(" 启用=").Append(cam.enabled)
                        .Append(" 层级激活=").Append(cam.gameObject.activeInHierarchy)
                        .Append(" near=").Append(cam.nearClipPlane.ToString("F2"))
                        .Append(" far=").Append(cam.farClipPlane.ToString("F0"))
                        .Append(" fov=").Append(cam.fieldOfView.ToString("F0"))
                        .Append(" mask=0x").Append(cam.cullingMask.ToString("X"))
                        .Append(" 清除=").Append(cam.clearFlags);
                }
                Camera[] all = Camera.allCameras;
                sb.Append(" | 活动相机 ").Append(all.Length).Append(" 个");
                // The count covers every active camera, but names and settings are listed for at
                // most the first six; with nine cameras the line reads "9" and then describes six.
                for (int i = 0; i < all.Length && i < 6; i++)
                {
                    sb.Append(i == 0 ? ": " : ", ").Append(all[i].name)
                        .Append("(depth=").Append(all[i].depth.ToString("0.#"))
                        .Append(" mask=0x").Append(all[i].cullingMask.ToString("X"))
                        .Append(" 清除=").Append(all[i].clearFlags).Append(")");
                }
                Character local = Character.localCharacter;
                Character observed = Character.observedCharacter;
                sb.Append(" | 本机角色=").Append(local == null ? "无" : local.gameObject.name)
                    .Append(" 观察角色=").Append(observed == null ? "无" : observed.gameObject.name)
                    .Append(" 本机Center=").Append(local == null ? "-" : local.Center.ToString("F1"))
                    .Append(" 替身=").Append(_localStandIn == null ? "无" : _localStandIn.Center.ToString("F1"));
                // Passing true includes inactive objects, so disabled fog still counts; only the
                // first entry is described in detail.
                Fog[] fogs = UnityEngine.Object.FindObjectsOfType<Fog>(true);
                sb.Append(" | 雾 ").Append(fogs.Length).Append(" 个");
                if (fogs.Length != 0 && fogs[0] != null)
                {
                    sb.Append(": ").Append(fogs[0].gameObject.name)
                        .Append(" 雾高=").Append(fogs[0].fogHeight.ToString("F1"))
                        .Append(" 物体y=").Append(fogs[0].transform.position.y.ToString("F1"))
                        .Append(" 激活=").Append(fogs[0].gameObject.activeSelf);
                }
                FogSphere[] spheres = UnityEngine.Object.FindObjectsOfType<FogSphere>(true);
                sb.Append(" | 雾球 ").Append(spheres.Length).Append(" 个");
                // The distance from the sphere's centre to the local character is computed only
                // when a local character exists.
                if (spheres.Length != 0 && spheres[0] != null)
                {
                    sb.Append(": 尺寸=").Append(spheres[0].currentSize.ToString("F1"))
                        .Append(" ENABLE=").Append(spheres[0].ENABLE.ToString("F2"))
                        .Append(" REVEAL=").Append(spheres[0].REVEAL_AMOUNT.ToString("F2"))
                        .Append(" 中心=").Append(spheres[0].fogPoint.ToString("F1"))
                        .Append(" 到本机=")
                        .Append(local == null ? "-" : Vector3.Distance(spheres[0].fogPoint, local.Center).ToString("F1"));
                }
                CameraQuad[] quads = UnityEngine.Object.FindObjectsOfType<CameraQuad>(true);
                sb.Append(" | 相机面片 ").Append(quads.Length).Append(" 个");
                // Shader globals are read by name, so the values shown are whatever the renderer
                // currently holds for those names.
                sb.Append(" | 全局: FogEnabled=").Append(Shader.GetGlobalFloat("FogEnabled").ToString("F2"))
                    .Append(" 雾球尺寸=").Append(Shader.GetGlobalFloat("_FogSphereSize").ToString("F0"))
                    .Append(" 雾球中心=").Append(Shader.GetGlobalVector("FogCenter").ToString("F1"))
                    .Append(" FogHeight=").Append(Shader.GetGlobalFloat("FogHeight").ToString("F1"))
                    .Append(" USEFOG=").Append(Shader.GetGlobalFloat("USEFOG").ToString("F1"))
                    .Append(" PlayerPos=").Append(Shader.GetGlobalVector("PlayerPos").ToString("F1"));
                sb.Append(" | 渲染设置: fog=").Append(RenderSettings.fog)
                    .Append(" 密度=").Append(RenderSettings.fogDensity.ToString("F4"))
                    .Append(" 环境光=").Append(RenderSettings.ambientLight.ToString("F2"))
                    .Append(" | timeScale=").Append(Time.timeScale.ToString("F2"));
                // The null-conditional call skips logging entirely when the plugin logger has not
                // been set.
                Plugin.Log?.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[画面体检] 失败: " + ex.Message);
            }
        }

        private void LogHazardProbe()
        {
        }

        /// <summary>
        /// Roster keeps Actors and UserIds as parallel lists, so the actor's position in Actors
        /// selects its user ID. For example, Actors [3, 5] with UserIds ["a", "b"] gives "b" for
        /// actor 5. Every missing piece returns silently, and any exception is swallowed so avatar
        /// creation never depends on this step.
        /// </summary>
        private void ApplyRosterUserId(int actor)
        {
            try
            {
                if (Data == null || Data.Roster == null || Data.Roster.UserIds.Count == 0)
                {
                    return;
                }
                int index = Data.Roster.Actors.IndexOf(actor);
                // Guards against UserIds being shorter than Actors; an actor found at index 2 when
                // UserIds has two entries is skipped.
                if (index < 0 || index >= Data.Roster.UserIds.Count)
                {
                    return;
                }
                string id = Data.Roster.UserIds[index];
                // Empty IDs and the literal "0" are not written, so the character keeps its
                // existing userID.
                if (string.IsNullOrEmpty(id) || id == "0")
                {
                    return;
                }
                ReplayAvatar avatar = FindAvatar(actor);
                // Requires the avatar and its Character data to exist already, so this only has an
                // effect after the avatar for that actor has been built.
                if (avatar == null || avatar.Character == null || avatar.Character.data == null)
                {
                    return;
                }
                avatar.Character.data.userID = id;
            }
            catch
            {
                // 身份恢复是增强项,不影响替身的正常创建
            }
        }

        /// <summary>
        /// Turns off the HUD canvas and the spectating overlay; each part is checked for null
        /// separately, and a failure is swallowed so replay continues.
        /// </summary>
        private void HideGameUi()
        {
            try
            {
                GUIManager gui = GUIManager.instance;
                if (gui != null)
                {
                    if (gui.hudCanvas != null)
                    {
                        gui.hudCanvas.enabled = false;
                    }
                    if (gui.spectatingObject != null)
                    {
                        gui.spectatingObject.SetActive(false);
                    }
                }
            }
            catch
            {
                // 隐藏 UI 失败不影响回放本身
            }
        }

        /// <summary>
        /// Assumes Data and Data.Tracks are set, since neither is checked here; the template may be
        /// null, in which case every avatar comes from a prefab, a Photon spawn or a proxy.
        /// </summary>
        private void BuildAvatars()
        {
            // 角色模板: 场景里的本机角色就是替身的克隆来源
            Character template = Character.localCharacter;
            // Remembers the local character before it is deactivated at the end of this method.
            _viewerCharacter = template;

            // Sorting a copy leaves Data.Tracks in its recorded order while _avatars is built in
            // ascending actor order; actors 7, 2, 4 become 2, 4, 7.
            List<ActorTrack> tracks = new List<ActorTrack>(Data.Tracks);
            tracks.Sort(delegate (ActorTrack a, ActorTrack b)
            {
                return a.Actor.CompareTo(b.Actor);
            });

            for (int i = 0; i < tracks.Count; i++)
            {
                ActorTrack track = tracks[i];
                ReplayAvatar avatar = new ReplayAvatar();
                avatar.Actor = track.Actor;
                // Unnamed tracks get a generated name, for example "Player 7".
                avatar.PlayerName = string.IsNullOrEmpty(track.PlayerName) ? "Player " + track.Actor : track.PlayerName;
                avatar.Color = track.Color;
                // With no samples the avatar starts at the world origin and FirstMs/LastMs keep
                // their defaults; otherwise they come from the first and last sample.
                avatar.CurrentPosition = track.Count > 0 ? track.Samples[0].Position : Vector3.zero;
                if (track.Count > 0) { avatar.FirstMs = track.Samples[0].TimeMs; avatar.LastMs = track.Samples[track.Count - 1].TimeMs; }

                // A null result means every creation route failed, and the else branch builds a
                // proxy instead.
                Character character = CreateCharacter(track, avatar.CurrentPosition, template);
                if (character != null)
                {
                    avatar.Character = character;
                    // Setup order per character: parts, appearance, input shutdown, ghost
                    // clearing, then the skeleton caches, which are therefore taken after the
                    // appearance changes.
                    EnsureCharacterParts(character);
                    ApplyAppearance(avatar, track);
                    PrepareCharacter(character, avatar);
                    int ghostCleared = ClearVertexGhost(character);
                    avatar.Parts = SkeletonUtil.BuildCache(character);
                    avatar.Bones = SkeletonUtil.BuildBoneCache(character);
                    avatar.BoneList = SkeletonUtil.CollectBones(character);
                    bool syncerReady = EnableCharacterSyncer(character);
                    avatar.Syncer = character.GetComponent<CharacterSyncer>();
                    // A view ID of 0 means the track has no view to map; otherwise the character's
                    // GameObject is stored under the recorded ID, replacing any earlier entry with
                    // the same key, and the ID is remembered in _avatarViewIds.
                    if (track.ViewId != 0)
                    {
                        ViewMap[track.ViewId] = character.gameObject;
                        _avatarViewIds.Add(track.ViewId);
                    }
                    Plugin.Log?.LogInfo(string.Format(
                        "替身已就绪 [玩家 {0}] 部位 {1} 个, viewID={2}, 角色同步器={3}, 清除隐形材质 {4} 个。",
                        avatar.Actor,
                        (avatar.Parts == null ? 0 : avatar.Parts.Count),
                        track.ViewId,
                        syncerReady ? "已启用" : "缺失",
                        ghostCleared));
                    // Applied only to real characters, because proxies have no ragdoll to
                    // configure.
                    ReplayOptimizations.ApplyRagdollKinematic(avatar);
                }
                else
                {
                    CreateProxy(avatar);
                }
                // Voice source and trail are created for both real characters and proxies.
                avatar.VoiceSource = CreateVoiceSource(avatar);
                CreateTrail(avatar);
                try
                {
                    // Diagnostic only: looks up the inventory snapshot at time 0 and logs slot and
                    // backpack counts, and any exception is ignored so logging cannot stop the
                    // avatar from being added.
                    InventorySnapshot inventorySnapshot = FindInventory(avatar.Actor, 0);
                    int backpackCount = inventorySnapshot == null || inventorySnapshot.BackpackItemIds == null ? 0 : inventorySnapshot.BackpackItemIds.Length;
                    Plugin.Log?.LogInfo(string.Format("[回放诊断] 玩家 {0} 物品栏记录: 槽位 {1} 个, 背包本体 #{2}, 背包内容 {3} 个。", avatar.Actor, inventorySnapshot == null ? 0 : inventorySnapshot.Count, inventorySnapshot == null ? 0 : inventorySnapshot.BackpackItemId, backpackCount));
                }
                catch
                {
                }
                // The avatar is added whether it holds a real Character or a proxy.
                _avatars.Add(avatar);
            }

            // 不销毁模板角色, 只停用它, 并记住它原本的激活状态。
            if (template != null)
            {
                // The prior active state is captured first so the template can later be restored
                // to how it was.
                try
                {
                    _viewerWasActiveBeforeDisable = template.gameObject.activeSelf;
                    template.gameObject.SetActive(false);
                }
                catch
                {
                    // 停用失败不影响回放
                }
            }

            Plugin.Log?.LogInfo("回放角色创建完成: " + _avatars.Count + " 个");

            // Runs once, after every avatar exists, so the sweep sees all of the new characters.
            ReplayOptimizations.SweepDynamicBones();

            ApplyReplaySfxVolume();
        }

        // 创建真角色替身。优先克隆场景里现成的角色,没有角色时再尝试从 Resources 实例化。
        private Character CreateCharacter(ActorTrack track, Vector3 position, Character template)
        {
            // A null track yields view ID 0 and owner -1, which makes ApplyAvatarViewId strip the
            // views instead of restoring them.
            int viewId = track != null ? track.ViewId : 0;
            int ownerActor = track != null ? track.Actor : -1;
            // A failed clone does not return; control falls through to the prefab and Photon
            // routes, exactly as when no template exists.
            if (template != null)
            {
                Character cloned = CloneCharacter(template, position, "场景角色", viewId, ownerActor);
                if (cloned != null)
                {
                    return cloned;
                }
            }
            else
            {
                Plugin.Log?.LogInfo("回放场景里没有角色实例, 尝试从 Resources 加载角色预制件。");
            }

            GameObject prefab = LoadCharacterPrefab();
            if (prefab != null)
            {
                try
                {
                    // The instance is created under an inactive host, so its components' Awake and
                    // OnEnable do not run until after the name, the replay marker and the view ID
                    // are in place.
                    GameObject instance = InstantiateInactive(prefab, position);
                    if (instance == null)
                    {
                        return null;
                    }
                    instance.name = "PeakRecord_Avatar";
                    MarkReplayOwned(instance);
                    ApplyAvatarViewId(instance, viewId, ownerActor);
                    ActivateAvatar(instance);
                    Character spawned = instance.GetComponent<Character>();
                    if (spawned != null)
                    {
                        EnsureVisible(spawned);
                        Plugin.Log?.LogInfo("回放替身使用 Resources 里的 Character 预制件。");
                        return spawned;
                    }
                    // A prefab instance without a Character is destroyed and creation falls
                    // through to the Photon attempt.
                    UnityEngine.Object.Destroy(instance);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("实例化 Character 预制件失败: " + ex.Message);
                }
            }

            // 最后做一次 PhotonNetwork.Instantiate 尝试(纯离线时通常返回 null)
            try
            {
                // The Photon instance is already active when it returns, so its view ID is changed
                // after its components have started, unlike in the other two routes.
                GameObject net = PhotonNetwork.Instantiate("Character", position, Quaternion.identity);
                if (net != null)
                {
                    MarkReplayOwned(net);
                    Character spawned = net.GetComponent<Character>();
                    if (spawned != null)
                    {
                        ApplyAvatarViewId(net, viewId, ownerActor);
                        EnsureVisible(spawned);
                        Plugin.Log?.LogInfo("回放替身使用 PhotonNetwork 实例化的角色。");
                        return spawned;
                    }
                    UnityEngine.Object.Destroy(net);
                }
                else
                {
                    Plugin.Log?.LogWarning("PhotonNetwork.Instantiate(\"Character\") 返回空(离线模式下常见), 将使用胶囊替身。");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("PhotonNetwork.Instantiate(Character) 失败: " + ex.Message);
            }

            // Null tells BuildAvatars to build a proxy.
            return null;
        }

        // 在非激活的父容器内实例化, 之后由 ActivateAvatar 脱离父级。
        private static GameObject InstantiateInactive(GameObject prefab, Vector3 position)
        {
            // The host is disabled before the instance is parented to it, and placed at the same
            // position so the child's world and local placement agree. On success the host stays
            // alive until ActivateAvatar removes it; on failure it is destroyed here and null is
            // returned.
            GameObject host = new GameObject("PeakRecord_AvatarHost");
            try
            {
                host.SetActive(false);
                host.transform.position = position;
                return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, host.transform);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("实例化替身失败: " + ex.Message);
                if (host != null)
                {
                    UnityEngine.Object.Destroy(host);
                }
                return null;
            }
        }

        // 脱离父容器(随之激活), 再销毁容器。
        private static void ActivateAvatar(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            try
            {
                // Unparenting with worldPositionStays true keeps the avatar where it was spawned;
                // leaving the inactive host makes it active as long as its own activeSelf is true.
                Transform host = instance.transform.parent;
                instance.transform.SetParent(null, true);
                if (host != null)
                {
                    // The avatar is no longer a child, so destroying the host does not take the
                    // avatar with it.
                    UnityEngine.Object.Destroy(host.gameObject);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("激活回放替身失败: " + ex.Message);
            }
        }

        // 只把替身改成属于录制者玩家的 PhotonView
        private static void ApplyAvatarViewId(GameObject instance, int viewId, int ownerActor)
        {
            // Passing keepWhenUnavailable as false means that when restoration is not possible
            // (NetReplay not ready or no positive ID), every PhotonView on the avatar is removed.
            ApplyReplayViewId(instance, viewId, 0, ownerActor, false);
        }

        // 给替身恢复正式 viewID, 让游戏系统能像对待真实玩家一样认识它。
        private static void ApplyReplayViewId(GameObject go, int viewId, int prefix, int ownerActor, bool keepWhenUnavailable = true)
        {
            if (go == null)
            {
                return;
            }
            try
            {
                // Includes inactive children, so PhotonViews on disabled sub-objects are handled
                // too.
                PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
                if (views == null || views.Length == 0)
                {
                    return;
                }
                // Restoring needs both a ready NetReplay and a positive recorded ID; otherwise the
                // loop either keeps or destroys each view.
                bool canRestore = NetReplay.Ready && viewId > 0;
                for (int i = 0; i < views.Length; i++)
                {
                    PhotonView view = views[i];
                    if (view == null)
                    {
                        continue;
                    }
                    if (canRestore)
                    {
                        // Only the first view found takes the recorded ID; the others are set to 0
                        // so no two views share it.
                        if (i == 0)
                        {
                            // Without a positive owner, the owner is derived from the ID's block;
                            // if MAX_VIEW_IDS is 1000, view 2001 gives owner 2. Mathf.Max keeps
                            // the divisor at least 1.
                            int owner = ownerActor > 0 ? ownerActor : viewId / Mathf.Max(1, PhotonNetwork.MAX_VIEW_IDS);
                            NetReplay.AssignViewId(view, viewId, prefix, owner);
                        }
                        else
                        {
                            // 子级 PhotonView 不能与父级重复, 解绑
                            try { view.ViewID = 0; } catch { }
                        }
                        // 让 RPC/OnSerialize 机制重新收集本物体的 PhotonView
                        try
                        {
                            // Re-collects observed components so serialization and RPCs see the
                            // object's current components under its new identity.
                            view.FindObservables();
                        }
                        catch
                        {
                        }
                        continue;
                    }
                    // When restoration is unavailable, views are kept only if an ID was recorded
                    // and the caller asked to keep them; every other view is destroyed.
                    if (viewId > 0 && keepWhenUnavailable)
                    {
                        // 保留 PhotonView 实例
                        continue;
                    }
                    // DestroyImmediate removes the view at once, before the avatar is activated in
                    // the same frame.
                    UnityEngine.Object.DestroyImmediate(view);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("恢复回放物体 PhotonView 身份失败: " + ex.Message);
            }
        }

        // 从 Resources 加载角色预制件, 依次尝试几个路径名
        private static GameObject LoadCharacterPrefab()
        {
            // The paths are tried in order and the first hit wins; a path is logged only when it
            // is not the first, and a miss on all three logs a warning and returns null.
            string[] paths =
            {
                "Character",
                "Characters/Character",
                "Prefabs/Character"
            };
            for (int i = 0; i < paths.Length; i++)
            {
                try
                {
                    GameObject prefab = Resources.Load<GameObject>(paths[i]);
                    if (prefab != null)
                    {
                        if (i > 0)
                        {
                            Plugin.Log?.LogInfo("角色预制件路径: " + paths[i]);
                        }
                        return prefab;
                    }
                }
                catch
                {
                    // continue
                }
            }
            Plugin.Log?.LogWarning("没有找到 Character 预制件(Resources/Character)。");
            return null;
        }

        // 克隆场景里某个现成 Character 作为替身
        private static Character CloneCharacter(Character template, Vector3 position, string source, int viewId, int ownerActor)
        {
            try
            {
                // Deactivating the template makes the clone inherit activeSelf false, so the
                // clone's components do not start before it is renamed, marked and re-identified.
                // The template's original state is restored immediately afterwards.
                bool wasActive = template.gameObject.activeSelf;
                template.gameObject.SetActive(false);
                GameObject clone = UnityEngine.Object.Instantiate(
                    template.gameObject, position, Quaternion.identity);
                template.gameObject.SetActive(wasActive);
                clone.name = "PeakRecord_Avatar";
                MarkReplayOwned(clone);
                ApplyAvatarViewId(clone, viewId, ownerActor);
                // Activated only after the view ID handling, so the clone starts with its replay
                // identity.
                clone.SetActive(true);

                Character avatarCharacter = clone.GetComponent<Character>();
                if (avatarCharacter != null)
                {
                    EnsureVisible(avatarCharacter);
                    Plugin.Log?.LogInfo("回放替身使用" + source + "克隆体。");
                    return avatarCharacter;
                }
                Plugin.Log?.LogWarning("克隆的" + source + "缺少 Character 组件, 已销毁。");
                // A clone without a Character is destroyed and null is returned, which sends
                // CreateCharacter on to the prefab route.
                UnityEngine.Object.Destroy(clone);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("克隆" + source + "失败: " + ex.Message);
            }
            return null;
        }

        // 把替身所有渲染器材质上的 VertexGhost 清零, 返回改动过的渲染器个数。
        private static int ClearVertexGhost(Character character)
        {
            int cleared = 0;
            try
            {
                // Reading r.materials gives per-renderer material instances, so shared materials
                // used by other characters keep their VertexGhost value.
                Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null)
                    {
                        continue;
                    }
                    Material[] mats = r.materials; // 实例材质, 不碰共享 material
                    bool changed = false;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat != null && mat.HasProperty(VertexGhostId) && mat.GetFloat(VertexGhostId) != 0f)
                        {
                            mat.SetFloat(VertexGhostId, 0f);
                            changed = true;
                        }
                    }
                    // The count is per renderer, not per material; a renderer with two affected
                    // materials adds 1.
                    if (changed)
                    {
                        cleared++;
                    }
                }
            }
            catch
            {
                // 清除失败不影响回放
            }
            return cleared;
        }

        // 避免替身角色的渲染器失效
        private static void EnsureVisible(Character character)
        {
            try
            {
                Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);
                int usable = 0;
                int skipped = 0;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null)
                    {
                        continue;
                    }
                    SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                    // Skinned renderers missing a mesh or root bone are counted as skipped and
                    // left untouched.
                    if (smr != null && (smr.sharedMesh == null || smr.rootBone == null))
                    {
                        // 无 mesh 或无 bone 的渲染器跳过不碰
                        skipped++;
                        continue;
                    }
                    // Only renderers on active objects are switched on; already-enabled renderers
                    // still count as usable, so the log reads usable/total with the skipped count.
                    if (r.gameObject.activeInHierarchy && !r.enabled)
                    {
                        r.enabled = true;
                    }
                    usable++;
                }
                Plugin.Log?.LogInfo(string.Format(
                    "回放角色渲染准备: 可用渲染器 {0}/{1} (跳过无效 {2})。",
                    usable, renderers.Length, skipped));
            }
            catch
            {
                // ignore
            }
        }

        // 取得角色的 Animator
        internal static Animator ResolveAnimator(Character character)
        {
            try
            {
                if (character == null)
                {
                    return null;
                }
                Animator animator = null;
                // Prefers the animator referenced in the character's refs and otherwise takes the
                // first Animator in its children, including inactive ones; a null character or any
                // exception gives null.
                if (character.refs != null)
                {
                    animator = character.refs.animator;
                }
                if (animator == null)
                {
                    animator = character.GetComponentInChildren<Animator>(true);
                }
                return animator;
            }
            catch
            {
                return null;
            }
        }

        // 把录制外观写进游戏的外观数据服务, 让游戏自己的外观步骤(OnPlayerDataChange)使用。
        private void PushRecordedPlayerData()
        {
            try
            {
                // Without the service, nothing is written, and ApplyAppearance later builds the
                // data from the track's indices instead.
                PersistentPlayerDataService service = GameHandler.GetService<PersistentPlayerDataService>();
                if (service == null)
                {
                    Plugin.Log?.LogWarning("回放: 拿不到游戏的外观数据服务(PersistentPlayerDataService), 外观只能退回到直接调用 OnPlayerDataChange。");
                    return;
                }
                // Writes one entry per track, keyed by the Photon Player for that actor;
                // ApplyAppearance can read these values only if they are written before it runs.
                for (int i = 0; i < Data.Tracks.Count; i++)
                {
                    ActorTrack track = Data.Tracks[i];
                    // The per-track try means one failing actor is logged and the remaining tracks
                    // are still written.
                    try
                    {
                        Photon.Realtime.Player player = NetReplay.GetOrCreatePlayer(track.Actor);
                        if (player == null)
                        {
                            continue;
                        }
                        PersistentPlayerData playerData = BuildPlayerData(track);
                        service.SetPlayerData(player, playerData);
                        CharacterCustomizationData customization = playerData.customizationData;
                        Plugin.Log?.LogInfo(string.Format(
                            "回放: 录制外观已写入游戏外观数据源 [玩家 {0}]: 皮肤={1} 眼={2} 嘴={3} 配件={4} 套装={5} 帽={6} 饰带={7} 勋章={8}",
                            track.Actor,
                            customization.currentSkin,
                            customization.currentEyes,
                            customization.currentMouth,
                            customization.currentAccessory,
                            customization.currentOutfit,
                            customization.currentHat,
                            customization.currentSash,
                            customization.currentMedal));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("写入玩家 " + track.Actor + " 的外观数据失败: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("写入回放外观数据失败: " + ex.Message);
            }
        }

        // 读取游戏外观数据服务里该玩家的数据
        private static PersistentPlayerData GetServicePlayerData(int actor)
        {
            // Returns null when the service, the player or the stored data is missing, and on any
            // exception; the caller then falls back to the track's indices.
            try
            {
                PersistentPlayerDataService service = GameHandler.GetService<PersistentPlayerDataService>();
                if (service == null)
                {
                    return null;
                }
                Photon.Realtime.Player player = NetReplay.GetOrCreatePlayer(actor);
                if (player == null)
                {
                    return null;
                }
                return service.GetPlayerData(player);
            }
            catch
            {
                return null;
            }
        }

        // 把录制的外观索引封装成游戏能直接应用的数据(未知索引用 0)
        private static PersistentPlayerData BuildPlayerData(ActorTrack track)
        {
            PersistentPlayerData psd = new PersistentPlayerData();
            // The constructor may leave customizationData null, so an empty one is created before
            // the fields are written.
            if (psd.customizationData == null)
            {
                psd.customizationData = new CharacterCustomizationData();
            }
            CharacterCustomizationData cc = psd.customizationData;
            // 255 is treated as "not recorded" and mapped to index 0; a SkinIndex of 3 stays 3,
            // and 255 becomes 0. The same rule applies to every field below.
            cc.currentSkin = track.SkinIndex != 255 ? track.SkinIndex : 0;
            cc.currentEyes = track.EyesIndex != 255 ? track.EyesIndex : 0;
            cc.currentMouth = track.MouthIndex != 255 ? track.MouthIndex : 0;
            cc.currentAccessory = track.AccessoryIndex != 255 ? track.AccessoryIndex : 0;
            cc.currentOutfit = track.OutfitIndex != 255 ? track.OutfitIndex : 0;
            cc.currentHat = track.HatIndex != 255 ? track.HatIndex : 0;
            cc.currentSash = track.SashIndex != 255 ? track.SashIndex : 0;
            cc.currentMedal = track.MedalIndex != 255 ? track.MedalIndex : 0;
            return psd;
        }

        // 应用录制外观: 先走游戏的 OnPlayerDataChange 流程,
        // 不可用时退回到直接给渲染器设置颜色与贴图。
        private static void ApplyAppearance(ReplayAvatar avatar, ActorTrack track)
        {
            // Declared outside the try so the fallback block after it can still reach the
            // character.
            Character character = null;
            bool appliedNative = false;
            try
            {
                character = avatar.Character;
                if (character == null)
                {
                    Plugin.Log?.LogWarning(string.Format(
                        "玩家 {0} 没有角色模型(使用了胶囊替身), 跳过外观。", track.Actor));
                    return;
                }
                if (character.refs == null || character.refs.customization == null)
                {
                    Plugin.Log?.LogWarning(string.Format(
                        "玩家 {0} 的角色缺少 customization 引用, 跳过外观。", track.Actor));
                    return;
                }

                // When native appearance is enabled, the service's data is preferred; if it is
                // missing, or native mode is off, the data is built from the track.
                PersistentPlayerData serviceData = _nativeAppearance
                    ? GetServicePlayerData(track.Actor)
                    : null;
                bool usingServiceData = serviceData != null && serviceData.customizationData != null;
                PersistentPlayerData playerData = serviceData;
                if (!usingServiceData)
                {
                    playerData = BuildPlayerData(track);
                }
                CharacterCustomizationData customization = playerData.customizationData;

                try
                {
                    // appliedNative becomes true only if the game's own appearance step completes
                    // without throwing.
                    character.refs.customization.OnPlayerDataChange(playerData);
                    appliedNative = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("调用游戏外观应用流程失败, 改用简化应用: " + ex.Message);
                }

                // 用皮肤颜色作为替身的代表色
                Customization singleton = Singleton<Customization>.Instance;
                // The representative color comes from the skin table when the index fits; with
                // five skins and currentSkin 7, the track's recorded color is used instead.
                if (singleton != null && singleton.skins != null
                    && customization.currentSkin < singleton.skins.Length)
                {
                    avatar.Color = singleton.skins[customization.currentSkin].color;
                }
                else
                {
                    avatar.Color = track.Color;
                }

                // After a successful native apply, native mode refreshes the body-hiding
                // component, while the simplified mode forces visibility to match the recorded
                // mask and applies renderer names.
                if (appliedNative)
                {
                    if (_nativeAppearance)
                    {
                        Plugin.Log?.LogInfo(string.Format(
                            "回放外观已应用 [玩家 {0}](游戏原生流程): 皮肤={1} 眼睛={2} 嘴={3} 配件={4} 套装={5} 帽={6} 饰带={7} 勋章={8} 数据源={9}",
                            track.Actor,
                            customization.currentSkin,
                            customization.currentEyes,
                            customization.currentMouth,
                            customization.currentAccessory,
                            customization.currentOutfit,
                            customization.currentHat,
                            customization.currentSash,
                            customization.currentMedal,
                            usingServiceData ? "游戏外观服务" : "记录索引"));
                        try
                        {
                            if (character.refs != null && character.refs.hideTheBody != null)
                            {
                                character.refs.hideTheBody.Refresh();
                            }
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log?.LogWarning("刷新 HideTheBody 失败: " + ex.Message);
                        }
                        // 诊断: 记录应用后的可见套装状态
                        LogAppearanceState(character);
                    }
                    else
                    {
                        // 简化应用版: 校正隐藏件与录下的掩码一致
                        try
                        {
                            CustomizationRefs vRefs = character.refs.customization.refs;
                            if (vRefs != null)
                            {
                                CharacterVisualState.Apply(vRefs, track.VisibilityMask);
                            }
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log?.LogWarning("校正外观可见性失败: " + ex.Message);
                        }
                        Plugin.Log?.LogInfo(string.Format(
                            "回放外观已应用 [玩家 {0}]: 皮肤={1} 眼睛={2} 嘴={3} 配件={4} 套装={5} 帽={6} 饰带={7} 勋章={8} 掩码=0x{9:X4}",
                            track.Actor,
                            customization.currentSkin,
                            customization.currentEyes,
                            customization.currentMouth,
                            customization.currentAccessory,
                            customization.currentOutfit,
                            customization.currentHat,
                            customization.currentSash,
                            customization.currentMedal,
                            track.VisibilityMask));
                        LogAppearanceState(character);
                        ApplyRendererNames(character, track);
                    }
                    // Returning here skips the direct material fallback below.
                    return; // 外观由游戏原生流程负责
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("应用玩家外观失败: " + ex.Message);
            }

            // 仅在原生流程不可用时, 退回到直接设置颜色与贴图
            try
            {
                if (character == null || character.refs == null || character.refs.customization == null)
                {
                    return;
                }
                CustomizationRefs refs = character.refs.customization.refs;
                Customization singleton = Singleton<Customization>.Instance;
                if (refs == null || singleton == null)
                {
                    return;
                }

                // 根据录制的设定解析对应皮肤的颜色(有 skins 数组才有效)
                Color color = (track.SkinIndex < 255 && singleton.skins != null
                    && track.SkinIndex < singleton.skins.Length)
                    ? singleton.skins[track.SkinIndex].color
                    : avatar.Color;
                avatar.Color = color;

                // 设置玩家皮肤渲染器颜色
                if (refs.PlayerRenderers != null)
                {
                    for (int i = 0; i < refs.PlayerRenderers.Length; i++)
                    {
                        if (refs.PlayerRenderers[i] != null)
                        {
                            // Using .material gives each renderer its own instance, so the skin
                            // color does not leak to other characters sharing the material.
                            refs.PlayerRenderers[i].material.SetColor("_SkinColor", color);
                        }
                    }
                }

                // 眼睛渲染(colour + texture)
                if (refs.EyeRenderers != null)
                {
                    for (int i = 0; i < refs.EyeRenderers.Length; i++)
                    {
                        if (refs.EyeRenderers[i] != null)
                        {
                            refs.EyeRenderers[i].material.SetColor("_SkinColor", color);
                            // Eyes always receive the skin color, but their texture changes only
                            // when the recorded eye index is valid for the eyes table.
                            if (track.EyesIndex < 255 && singleton.eyes != null
                                && track.EyesIndex < singleton.eyes.Length)
                            {
                                refs.EyeRenderers[i].material.SetTexture("_MainTex", singleton.eyes[track.EyesIndex].texture);
                            }
                        }
                    }
                }

                // 嘴巴
                if (refs.mouthRenderer != null && track.MouthIndex < 255 && singleton.mouths != null
                    && track.MouthIndex < singleton.mouths.Length)
                {
                    refs.mouthRenderer.material.SetTexture("_MainTex", singleton.mouths[track.MouthIndex].texture);
                }

                // 配件贴图
                if (refs.accessoryRenderer != null && track.AccessoryIndex < 255 && singleton.accessories != null
                    && track.AccessoryIndex < singleton.accessories.Length)
                {
                    refs.accessoryRenderer.material.SetTexture("_MainTex", singleton.accessories[track.AccessoryIndex].texture);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("应用玩家外观(简化)失败: " + ex.Message);
            }
        }

        private void PrepareCharacter(Character character, ReplayAvatar avatar)
        {
            try
            {
                if (character.input != null)
                {
                    character.input.enabled = false;
                    character.input.movementInput = Vector2.zero;
                    character.input.lookInput = Vector2.zero;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("初始化回放角色失败: " + ex.Message);
            }
        }
    }
}
