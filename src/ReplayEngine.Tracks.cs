using System.Collections.Generic;
using System;
using Photon.Pun;
using UnityEngine;
namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        /// <summary>
        /// 回放 / 实时拍摄(GhostRecorder)启用角色同步器时共用的核心; 成功返回 true。
        /// </summary>
        private static bool EnableCharacterSyncer(Character character)
        {
            // Any exception during the component lookup is turned into false, so callers only need
            // to branch on the result and never see a throw.
            try
            {
                CharacterSyncer syncer = character.GetComponent<CharacterSyncer>();
                // The true argument includes inactive children, so a syncer on a disabled child
                // object is still found and then enabled.
                if (syncer == null) syncer = character.GetComponentInChildren<CharacterSyncer>(true);
                if (syncer == null) return false;
                syncer.enabled = true;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 禁用网络/同步与移动脚本并冻结刚体, 可选地关闭碰撞体。
        /// </summary>
        private static void StripAndFreeze(GameObject go, bool removeColliders)
        {
            // One try wraps every step, so an exception partway through keeps the earlier changes
            // and skips the later ones without reporting anything.
            try
            {
                PhotonView[] photonViews = go.GetComponentsInChildren<PhotonView>(true);
                for (int p = 0; p < photonViews.Length; p++)
                {
                    if (photonViews[p] != null) photonViews[p].enabled = false;
                }
                // Scripts are matched by the exact runtime class name, not by type. A subclass
                // with a different name is left enabled even if its base class is in the list.
                MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
                for (int b = 0; b < behaviours.Length; b++)
                {
                    MonoBehaviour mb = behaviours[b];
                    if (mb == null) continue;
                    string tn = mb.GetType().Name;
                    if (!IsMovementOrNetworkScript(tn)) continue;
                    mb.enabled = false;
                }
                Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
                for (int bi = 0; bi < bodies.Length; bi++)
                {
                    if (bodies[bi] == null) continue;
                    // A kinematic body with collision detection off is no longer moved by physics
                    // and does not react to contacts.
                    bodies[bi].isKinematic = true;
                    bodies[bi].detectCollisions = false;
                    // This has its own try, so a failure here does not skip the remaining bodies
                    // or the collider step.
                    try { bodies[bi].useGravity = false; } catch { }
                }
                if (removeColliders)
                {
                    // Colliders are only disabled, not destroyed, and inactive children are
                    // included as well.
                    Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
                    for (int ci = 0; ci < colliders.Length; ci++)
                        if (colliders[ci] != null) colliders[ci].enabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, and a null or empty name returns false. For
        /// example, "CharacterMovement" matches but "characterMovement" does not.
        /// </summary>
        private static bool IsMovementOrNetworkScript(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return false;
            switch (typeName)
            {
                case "PhotonView":
                case "PhotonRigidbodyView":
                case "PhotonTransformView":
                case "PhotonCleanupHelper":
                case "PhotonAnimatorView":
                case "BackpackStabilizer":
                case "ItemPhysicsSyncer":
                case "CharacterMovement":
                case "PhysicsSyncer":
                case "ItemOptimizer":
                case "BuoyantObject":
                case "PositionSyncer":
                case "DanglingObject":
                case "ItemScaleSyncer":
                case "MobItemPhysicsSyncer":
                case "CenterOfMass":
                case "MobileObject":
                    return true;
                default:
                    return false;
            }
        }

        private void CreateProxy(ReplayAvatar avatar)
        {
            avatar.IsSimple = true;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "ReplayProxy_" + avatar.Actor;
            MarkReplayOwned(go);
            // Unity defers Destroy until the end of the frame, so the collider is still present
            // for the rest of this call. After that, the capsule no longer collides with anything.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.position = avatar.CurrentPosition;

            Renderer renderer = go.GetComponent<Renderer>();
            // If no material comes back, the capsule keeps its default material and stays
            // uncoloured, while the label below is still tinted.
            UnityEngine.Material material = CreateMaterial();
            if (material != null)
            {
                material.color = avatar.Color;
                renderer.material = material;
            }

            avatar.ProxyTransform = go.transform;
            avatar.ProxyRenderer = renderer;

            GameObject label = new GameObject("Label");
            label.transform.SetParent(go.transform, false);
            // SetParent is called with worldPositionStays false, so this offset is local: 1.4
            // units above the capsule's centre.
            label.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            TextMesh text = label.AddComponent<TextMesh>();
            text.text = avatar.PlayerName;
            // A large fontSize paired with a small characterSize keeps the TextMesh glyphs sharp
            // while the label stays small in the world.
            text.characterSize = 0.12f;
            text.anchor = TextAnchor.MiddleCenter;
            text.color = avatar.Color;
            text.fontSize = 48;
            avatar.ProxyLabel = text;
        }

        private void CreateTrail(ReplayAvatar avatar)
        {
            // When trajectories are turned off, neither NativeTrail nor Trail is assigned, so the
            // avatar has no trail at all.
            if (!RecordSettings.TrajectoryEnabled) return;
            try
            {
                // 有角色时把原生 TrailRenderer 挂在其 animationPositionTransform 上;
                // 没有角色时退回到独立的 LineRenderer 轨迹。
                Character character = avatar.Character;
                // A missing Character or missing refs both lead to the LineRenderer fallback
                // below.
                Transform anchor = (character != null && character.refs != null) ? character.refs.animationPositionTransform : null;
                if (anchor != null)
                {
                    TrailRenderer tr = anchor.GetComponent<TrailRenderer>();
                    // An existing TrailRenderer on the anchor is reused, so calling this again
                    // does not stack a second trail.
                    if (tr == null) tr = anchor.gameObject.AddComponent<TrailRenderer>();
                    Material mat = CreateTrailMaterial();
                    if (mat != null) tr.material = mat;
                    // The lifetime has a floor of 0.5 s. For example, a retention of 0.2 gives 0.5
                    // s, while a retention of 12 keeps 12 s.
                    tr.time = Mathf.Max(0.5f, RecordSettings.TrajectoryRetentionSeconds);
                    tr.startWidth = 0.16f;
                    tr.endWidth = 0.02f;
                    tr.minVertexDistance = 0.08f;
                    tr.numCapVertices = 2;
                    tr.emitting = true;
                    ApplyTrailColors(tr, avatar.Color);
                    avatar.NativeTrail = tr;
                    Plugin.Log?.LogInfo("回放轨迹(原生 TrailRenderer): 玩家 " + avatar.Actor + " 锚点=" + anchor.name + " 时长=" + tr.time.ToString("F1") + "s。");
                    // Returning here means each call assigns only one of NativeTrail or Trail.
                    return;
                }

                // 没有可用角色作锚点时, 退回到独立 LineRenderer 的轻量表现
                GameObject trailObj = new GameObject("Trail_" + avatar.Actor);
                MarkReplayOwned(trailObj);
                // The object is parented to the engine's own transform, but useWorldSpace is set
                // below, so the parent's movement does not shift the line's points.
                trailObj.transform.SetParent(base.transform, false);
                LineRenderer line = trailObj.AddComponent<LineRenderer>();
                line.material = CreateMaterial();
                line.startColor = avatar.Color;
                line.endColor = avatar.Color;
                line.startWidth = 0.12f;
                line.endWidth = 0.12f;
                line.useWorldSpace = true;
                // The line starts with zero points, so it draws nothing until positions are set on
                // it.
                line.positionCount = 0;
                line.numCapVertices = 2;
                avatar.Trail = line;
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("创建轨迹线失败: " + ex.Message); }
        }

        /// <summary>
        /// The first result is cached in a static field and shared by every trail. If the fallback
        /// also yields null, the cache stays null and the next call tries again.
        /// </summary>
        private static UnityEngine.Material CreateTrailMaterial()
        {
            if (_trailMaterial != null) return _trailMaterial;
            try
            {
                // Shader.Find returns null when the shader is not available at runtime, which
                // sends the code to the generic material fallback.
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    _trailMaterial = new UnityEngine.Material(sh);
                    return _trailMaterial;
                }
            }
            catch { }
            _trailMaterial = CreateMaterial();
            return _trailMaterial;
        }

        private static void ApplyTrailColors(TrailRenderer trail, Color color)
        {
            try
            {
                // The trail keeps the avatar's RGB and fades from 0.85 alpha at the head to fully
                // transparent at the tail.
                trail.startColor = new Color(color.r, color.g, color.b, 0.85f);
                trail.endColor = new Color(color.r, color.g, color.b, 0f);
            }
            catch { }
        }

        /// <summary>
        /// 按本次追平需要播放的网络事件数动态给出追平超时(秒):
        /// - 事件数 × CatchUpMsPerEventFull 毫秒;
        /// - 下限 30 秒, 上限 10 分钟;
        /// - 视角采样期间或出错时返回 45 秒。
        /// </summary>
        private float CatchUpTimeoutFor(int targetMs)
        {
            // While view sampling is active, the fixed timeout is used and the event count is not
            // consulted.
            if (ViewSamplingActive) return CatchUpTimeoutSeconds;
            try
            {
                int begin = _lastNetEventIndex;
                int end = LowerBoundNetEvent(targetMs);
                // The span runs from the last played event index to the first event at targetMs.
                // If the target lies behind the current index, the span becomes 0 and the lower
                // clamp applies.
                int spanEvents = Mathf.Max(0, end - begin);
                // Dividing by 1000.0 turns milliseconds into seconds. For example, 12000 events at
                // 5 ms each give 60 s, which is then clamped to the min and max limits.
                float estimated = (float)(spanEvents * CatchUpMsPerEventFull / 1000.0);
                return Mathf.Clamp(estimated, CatchUpTimeoutMinSeconds, CatchUpTimeoutMaxSeconds);
            }
            catch { return CatchUpTimeoutSeconds; }
        }

        /// <summary>
        /// The event stream needs loaded data with at least one net event and the native replay
        /// setting enabled. Native sync additionally needs at least one counted sync event.
        /// </summary>
        private bool UseEventStream => Data != null && Data.NetEvents.Count > 0 && RecordSettings.NativeReplayEnabled;
        private bool UseNativeSync => UseEventStream && _syncEventCount > 0;

        /// <summary>
        /// The match is exact and case-sensitive. The rpc's other fields and the target object are
        /// not read, so the result depends only on the method name.
        /// </summary>
        private bool ApplySemanticRpc(RpcRecord rpc, GameObject target)
        {
            switch (rpc.Method)
            {
                case "RequestPickup": case "ReduceUsesRPC": case "WarpPlayerRPC": case "OnPickupAccepted":
                case "SyncInventoryRPC": case "PutInBackpackRPC": case "Consume": case "DropItemRpc":
                case "RPC_SetThrownData": case "RPCA_OpenBackpack": case "RPCA_DropBackpack": case "RPCA_StartCarry":
                case "RPCA_Drop": case "Light_Rpc": case "RPCA_LetGo": case "SetUsesRPC": case "Interact":
                case "WreckRPC": case "ContinueUsePrimary": case "RPCA_PutInBackpack": case "RPCA_CloseBackpack":
                case "ContinueUseSecondary": case "RPCAddItemToBackpack": case "SyncCookingStateRPC": case "OpenLuggageRPC":
                case "Extinguish_Rpc": case "SetItemInstanceDataRPC": case "RPCA_TakeOutOfBackpack": case "RemoveItemFromBackpackRPC":
                case "RPCA_SetUses": case "RPCA_SetFuel": case "RPCA_Explode":
                    return true; // 记录内保留, 但回放阶段不再镜像任何 RPC 引起的状态
                default: return false;
            }
        }

        /// <summary>
        /// 地形一致性自检: 对第一条轨迹抽样, 从记录位置上方向下射线, 输出一行差值
        /// (记录高度 − 回放地形高度); 接近 0 表示同一张地图。
        /// </summary>
        private void LogTerrainConsistency()
        {
            try
            {
                // Nothing is logged when there are no tracks or the first track is empty.
                if (Data.Tracks.Count == 0 || Data.Tracks[0].Count == 0) return;
                ActorTrack track = Data.Tracks[0];
                // The stride aims for about five samples. For example, 23 samples give a stride of
                // 4 and indexes 0, 4, 8, 12, 16, 20, which is six rays. Tracks with fewer than 5
                // samples use a stride of 1.
                int stride = Mathf.Max(1, track.Count / 5);
                System.Text.StringBuilder diff = new System.Text.StringBuilder();
                int shown = 0;
                for (int i = 0; i < track.Count; i += stride)
                {
                    Vector3 recorded = track.Samples[i].Position;
                    // The ray starts 8 units to the side in x and z and 80 units above, then casts
                    // down 600 units. It therefore measures the ground beside the recorded point,
                    // and finds it up to 520 units below the recorded height.
                    Vector3 origin = new Vector3(recorded.x + 8f, recorded.y + 80f, recorded.z + 8f);
                    if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 600f))
                    {
                        // 跳过命中本插件自建对象的射线
                        if (hit.transform != null && hit.transform.root != null && hit.transform.root.name.StartsWith("PeakRecord")) continue;
                        // A positive delta means the recorded point was above the hit ground. For
                        // example, a recorded y of 105.3 over a hit at 103.1 logs "2.2".
                        float delta = recorded.y - hit.point.y;
                        diff.Append(delta.ToString("F1")).Append(' ');
                        shown++;
                    }
                }
                // Rays that miss or that hit the plugin's own objects are left out of shown, so
                // the count can be below the number of rays cast.
                Plugin.Log?.LogInfo("回放一致性自检: 记录高度-回放地形高度 = [" + diff + "](共 " + shown + " 个采样点; 接近 0 表示同一张地图)。");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("回放一致性自检失败: " + ex.Message); }
        }

        // 列表中是否有点落在 target 的 radius 范围内
        private static bool IsNearAnyPosition(List<Vector3> list, Vector3 target, float radius)
        {
            try
            {
                // Squared distances avoid a square root. A negative radius squares to the same
                // value, so it behaves like its absolute value.
                float r2 = radius * radius;
                for (int i = 0; i < list.Count; i++)
                    if ((list[i] - target).sqrMagnitude <= r2) return true;
            }
            catch { }
            return false;
        }

        // 预处理哪些物品会被收进背包: 同一物品可能被多名玩家收纳, 取最早时间
        private void BuildStoredItems()
        {
            // Clearing first makes a repeated call a full rebuild rather than a merge.
            _storedItems.Clear();
            if (Data == null || Data.Events == null) return;
            for (int i = 0; i < Data.Events.Count; i++)
            {
                RecordEvent ev = Data.Events[i];
                if (ev == null || ev.Type != RecordEventType.BackpackStored) continue;
                // Events with an empty Guid cannot identify an item, so they are skipped.
                if (ev.ItemGuid == Guid.Empty) continue;
                // When several players stored the same item, the earliest time wins. For example,
                // stores at 5000 ms and 3000 ms leave 3000.
                if (_storedItems.TryGetValue(ev.ItemGuid, out int prev))
                {
                    if (ev.TimeMs < prev) _storedItems[ev.ItemGuid] = ev.TimeMs;
                }
                else
                {
                    _storedItems[ev.ItemGuid] = ev.TimeMs;
                }
            }
            if (_storedItems.Count > 0) Plugin.Log?.LogInfo($"回放: 记录里有 {_storedItems.Count} 件物品被收进背包, 到点会隐藏它们的世界替身。");
        }

        // ---------- 物品栏快照回放 ----------

        private void BuildInventoryTracks()
        {
            // The applied indexes are cleared together with the tracks, so stale indexes from
            // earlier data cannot suppress the new snapshots.
            _invTracks.Clear();
            _invApplied.Clear();
            if (Data == null || Data.Inventories == null) return;
            for (int i = 0; i < Data.Inventories.Count; i++)
            {
                InventorySnapshot snap = Data.Inventories[i];
                if (snap == null) continue;
                List<InventorySnapshot> list;
                if (!_invTracks.TryGetValue(snap.Actor, out list))
                {
                    list = new List<InventorySnapshot>();
                    _invTracks[snap.Actor] = list;
                }
                // Snapshots are appended in record order, and ApplyInventories stops at the first
                // later time. The lists therefore need to be in ascending TimeMs order.
                list.Add(snap);
            }
            Plugin.Log?.LogInfo($"回放物品栏: 记录 {Data.Inventories.Count} 条采样, 覆盖 {_invTracks.Count} 个玩家。");
        }

        /// <summary>
        /// 按当前模拟时间同步各玩家的物品栏/背包到记录中的状态。
        /// </summary>
        private void ApplyInventories(int now)
        {
            if (_invTracks.Count == 0) return;
            foreach (KeyValuePair<int, List<InventorySnapshot>> kv in _invTracks)
            {
                int actor = kv.Key;
                List<InventorySnapshot> list = kv.Value;
                int applyIndex = -1;
                // This finds the latest snapshot at or before now. For example, with times 0, 4000
                // and 9000 and now at 5000, the index becomes 1.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].TimeMs > now) break;
                    applyIndex = i;
                }
                if (applyIndex < 0) continue;
                int cur;
                // A snapshot is applied only when its index changes, so seeking backward to an
                // earlier index applies that older state again.
                if (_invApplied.TryGetValue(actor, out cur) && cur == applyIndex) continue;
                // The index is recorded before the player lookup, so if the player is missing this
                // snapshot is not retried until the index changes.
                _invApplied[actor] = applyIndex;
                try
                {
                    Player player = PlayerHandler.GetPlayer(actor);
                    if (player == null) continue;
                    ApplyInventorySnapshot(player, list[applyIndex]);
                }
                catch (Exception ex) { LogReplayError("应用物品栏", ex); }
            }
        }

        private void ApplyInventorySnapshot(Player player, InventorySnapshot snapshot)
        {
            int changed = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                try
                {
                    // Slots are found by the recorded slot id, and any slot the player does not
                    // have is skipped.
                    ItemSlot slot = player.GetItemSlot(snapshot.SlotIds[i]);
                    if (slot == null) continue;
                    ushort id = snapshot.ItemIds[i];
                    // A slot that already holds the same item id is left alone, which keeps its
                    // current instance data.
                    if (slot.prefab != null && slot.prefab.itemID == id) continue;
                    // An item id of 0 means the slot is empty, and a slot is cleared only if it is
                    // not already empty.
                    if (id == 0)
                    {
                        if (!slot.IsEmpty())
                        {
                            slot.SetItem(null, null);
                            changed++;
                        }
                        continue;
                    }
                    Item prefab;
                    // Ids missing from the item database are skipped without counting a change.
                    if (!ItemDatabase.TryGetItem(id, out prefab) || prefab == null) continue;
                    // 为新物品登记一份新的 ItemInstanceData, 供按 guid 查找实例数据的游戏逻辑使用。
                    ItemInstanceData instance = new ItemInstanceData(Guid.NewGuid());
                    // Each replaced item gets a new Guid and fresh instance data; recorded
                    // per-item data such as uses is not restored here.
                    ItemInstanceDataHandler.AddInstanceData(instance);
                    slot.SetItem(prefab, instance);
                    changed++;
                }
                catch { }
            }
            // 背包本体同样随快照变化
            try
            {
                BackpackSlot bp = player.backpackSlot;
                if (bp != null)
                {
                    ushort bid = snapshot.BackpackItemId;
                    // A backpack id of 0 clears the backpack slot and resets its type to None, but
                    // only when the slot is not already empty.
                    if (bid == 0)
                    {
                        if (!bp.IsEmpty())
                        {
                            bp.SetItem(null, null);
                            bp.backpackType = BackpackSlot.BackpackType.None;
                            changed++;
                        }
                    }
                    else
                    {
                        Item prefab;
                        Backpack backpackItem = null;
                        // An id that resolves to an item that is not a Backpack leaves the
                        // backpack slot unchanged.
                        if (ItemDatabase.TryGetItem(bid, out prefab)) backpackItem = prefab as Backpack;
                        if (backpackItem != null)
                        {
                            if (bp.prefab == null || bp.prefab.itemID != bid)
                            {
                                ItemInstanceData instance = new ItemInstanceData(Guid.NewGuid());
                                ItemInstanceDataHandler.AddInstanceData(instance);
                                // The backpack type is set before SetItem, so the slot's type
                                // matches the new item when the item is placed.
                                bp.backpackType = backpackItem.backpackType;
                                bp.SetItem(backpackItem, instance);
                                changed++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { LogReplayError("应用背包本体", ex); }
            if (changed > 0)
            {
                // The change callback fires once per applied snapshot, and only when at least one
                // slot or the backpack actually changed.
                try { if (player.itemsChangedAction != null) player.itemsChangedAction(player.itemSlots); } catch { }
                Plugin.Log?.LogInfo($"回放物品栏已更新: 玩家 {player.photonView.OwnerActorNr} 变更 {changed} 个槽位(背包本体 #{snapshot.BackpackItemId})。");
            }
        }

        // ---------- 世界物品绳索(手持绳索)可视化 ----------

        /// <summary>
        /// 构建各物品的绳索时间轨: 按 Guid 分组的 LineSnapshot, 忽略少于两个点的采样。
        /// </summary>
        private void BuildWorldLineTracks()
        {
            _worldLineTracks.Clear();
            if (Data == null || Data.Lines == null || Data.Lines.Count == 0) return;
            for (int i = 0; i < Data.Lines.Count; i++)
            {
                LineSnapshot snap = Data.Lines[i];
                // Snapshots with fewer than two points are dropped, so every kept sample can form
                // at least one segment.
                if (snap == null || snap.Points == null || snap.Points.Length < 2) continue;
                List<LineSnapshot> list;
                if (!_worldLineTracks.TryGetValue(snap.Guid, out list))
                {
                    list = new List<LineSnapshot>();
                    _worldLineTracks[snap.Guid] = list;
                }
                list.Add(snap);
            }
            Plugin.Log?.LogInfo($"回放绳索可视化: 记录 {Data.Lines.Count} 个采样, 覆盖 {_worldLineTracks.Count} 个物品。");
        }

        /// <summary>
        /// 按当前模拟时间驱动各物品绳索的独立轨迹线: 取 time ≤ now 中最晚的采样, 写入 LineRenderer。
        /// </summary>
        private void UpdateWorldLines(int now)
        {
            if (_worldLineTracks.Count == 0) return;
            foreach (KeyValuePair<Guid, List<LineSnapshot>> kv in _worldLineTracks)
            {
                // 已交给游戏原生 Rope 组件驱动的绳索不再手动出线, 避免与原生轨迹冲突双线。
                if (_nativeLineDriven.Contains(kv.Key))
                {
                    LineRenderer done;
                    // The manual renderer is kept but emptied, so it draws nothing once the native
                    // rope takes over.
                    if (_worldLineRenderers.TryGetValue(kv.Key, out done) && done != null) done.positionCount = 0;
                    continue;
                }
                List<LineSnapshot> list = kv.Value;
                LineSnapshot cur = null;
                for (int i = 0; i < list.Count; i++)
                {
                    // The latest sample at or before now is chosen, and the scan assumes samples
                    // are in ascending TimeMs order.
                    if (list[i].TimeMs > now) break;
                    cur = list[i];
                }
                LineRenderer line;
                if (!_worldLineRenderers.TryGetValue(kv.Key, out line) || line == null)
                {
                    // A renderer is created only once the item has a sample at or before now, so
                    // items that appear later have no line object yet.
                    if (cur == null) continue;
                    try
                    {
                        GameObject lineGo = new GameObject("PeakRecord_Line");
                        lineGo.transform.SetParent(base.transform, false);
                        line = lineGo.AddComponent<LineRenderer>();
                        line.material = CreateMaterial();
                        line.useWorldSpace = true;
                        line.startWidth = 0.06f;
                        line.endWidth = 0.06f;
                        line.numCapVertices = 2;
                        // Every manual rope line uses the same fixed colour and width, whichever
                        // item it belongs to.
                        line.startColor = new UnityEngine.Color(0.85f, 0.8f, 0.7f, 1f);
                        line.endColor = new UnityEngine.Color(0.85f, 0.8f, 0.7f, 1f);
                        _worldLineRenderers[kv.Key] = line;
                    }
                    catch (Exception ex) { LogReplayError("创建绳索可视化", ex); continue; }
                }
                // After seeking back to before an item's first sample, the existing line is
                // emptied rather than destroyed.
                if (cur == null)
                {
                    line.positionCount = 0;
                    continue;
                }
                // The point count is only reset when it differs, and then every point is rewritten
                // each call.
                if (line.positionCount != cur.Points.Length) line.positionCount = cur.Points.Length;
                for (int pi = 0; pi < cur.Points.Length; pi++) line.SetPosition(pi, cur.Points[pi]);
            }
        }

        /// <summary>
        /// 构建外观(披风/冰爪)状态时间轨: 按玩家分组。
        /// </summary>
        private void BuildVisualTracks()
        {
            // Like the other Build methods, this clears first and groups samples by actor in
            // record order.
            _visualTracks.Clear();
            if (Data == null || Data.Visuals == null) return;
            for (int i = 0; i < Data.Visuals.Count; i++)
            {
                VisualStateSample v = Data.Visuals[i];
                if (v == null) continue;
                List<VisualStateSample> list;
                if (!_visualTracks.TryGetValue(v.Actor, out list))
                {
                    list = new List<VisualStateSample>();
                    _visualTracks[v.Actor] = list;
                }
                list.Add(v);
            }
            Plugin.Log?.LogInfo($"回放外观状态: 记录 {Data.Visuals.Count} 条采样, 覆盖 {_visualTracks.Count} 个玩家。");
        }
        /// <summary>
        /// 判断给定位置的 radius 范围内是否有任意回放玩家替身。
        /// </summary>
        private bool IsAnyAvatarNear(Vector3 p, float radius)
        {
            try
            {
                float r2 = radius * radius;
                for (int i = 0; i < _avatars.Count; i++)
                {
                    ReplayAvatar avatar = _avatars[i];
                    if (avatar == null) continue;
                    // The check uses each avatar's CurrentPosition in full 3D with squared
                    // distances, and skips null entries.
                    if ((avatar.CurrentPosition - p).sqrMagnitude <= r2) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>按物品 Guid 解析其身上的原生 Rope 组件(回放中已激活, 可查)。</summary>
        private Rope ResolveRope(Guid guid)
        {
            // Guids in _lineRopeLookup have already been searched, and the cached result may be
            // null. A Guid with no matching world object is not recorded, so it is searched again
            // on the next call.
            if (_lineRopeLookup.Contains(guid)) { Rope cached; _lineRopes.TryGetValue(guid, out cached); return cached; }
            if (_worldObjects.Count == 0) return null;
            try
            {
                for (int i = 0; i < _worldObjects.Count; i++)
                {
                    ReplayWorldObject o = _worldObjects[i];
                    if (o == null || o.Go == null || o.Guid != guid) continue;
                    // Only the first world object with this Guid is examined, and the lookup falls
                    // back to inactive children.
                    Rope rope = o.Go.GetComponent<Rope>();
                    if (rope == null) rope = o.Go.GetComponentInChildren<Rope>(true);
                    _lineRopeLookup.Add(guid);
                    if (rope != null)
                    {
                        _lineRopes[guid] = rope;
                        Plugin.Log?.LogInfo("回放绳索: 找到物品 " + o.Go.name + " 上的 Rope 组件(绳段 " + rope.SegmentCount + " 段, 远端段预制件=" + (rope.remoteSegmentPrefab != null ? "有" : "无") + "), 改为原生驱动。");
                        return rope;
                    }
                    return null;
                }
            }
            catch (Exception ex) { LogReplayError("查找 Rope 组件", ex); }
            return null;
        }

        /// <summary>
        /// 把记录中绳索各点的位置与朝向交给游戏原生 Rope.SetSyncData 驱动;
        /// 同一物品失败两次后不再尝试。
        /// </summary>
        private void DriveNativeLines(int now)
        {
            // Nothing runs until the net replay is ready.
            if (_worldLineTracks.Count == 0 || !NetReplay.Ready) return;
            foreach (KeyValuePair<Guid, List<LineSnapshot>> kv in _worldLineTracks)
            {
                // A rope already driven is skipped, so SetSyncData is called once per Guid, using
                // the sample current at that moment.
                if (_nativeLineDriven.Contains(kv.Key)) continue;
                int fails;
                if (_lineNativeFailures.TryGetValue(kv.Key, out fails) && fails >= 2) continue;
                List<LineSnapshot> list = kv.Value;
                LineSnapshot cur = null;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].TimeMs > now) break;
                    cur = list[i];
                }
                if (cur == null || cur.Points == null || cur.Points.Length < 2) continue;
                Rope rope = ResolveRope(kv.Key);
                if (rope == null || rope.creatorLeft) continue;
                // A rope with no segments and no remote segment prefab is marked with the failure
                // cap straight away, so it is never tried again.
                if (rope.SegmentCount == 0 && rope.remoteSegmentPrefab == null) { _lineNativeFailures[kv.Key] = 2; continue; }
                try
                {
                    RopeSyncData sync = new RopeSyncData();
                    sync.isVisible = true;
                    sync.updateVisualizerManually = false;
                    // One segment is created per recorded point.
                    sync.segments = new RopeSyncData.SegmentData[cur.Points.Length];
                    for (int p = 0; p < cur.Points.Length; p++)
                    {
                        Vector3 pos = cur.Points[p];
                        Quaternion rot = Quaternion.identity;
                        // Each segment faces the next point. The last point, and any point within
                        // 0.001 units of the next (squared distance 1e-6), keeps the identity
                        // rotation.
                        if (p + 1 < cur.Points.Length)
                        {
                            Vector3 d = cur.Points[p + 1] - pos;
                            if (d.sqrMagnitude > 1e-6f) rot = Quaternion.LookRotation(d.normalized, Vector3.up);
                        }
                        sync.segments[p] = new RopeSyncData.SegmentData { position = pos, rotation = rot };
                    }
                    rope.SetSyncData(sync);
                    _nativeLineDriven.Add(kv.Key);
                    Plugin.Log?.LogInfo("回放绳索原生驱动成功: 物品 " + kv.Key + " 绳段 " + cur.Points.Length + " 段。");
                }
                catch (Exception ex)
                {
                    // When no entry exists, TryGetValue left fails at 0, so the first failure
                    // stores 1 and the second failure reaches the cap.
                    _lineNativeFailures[kv.Key] = (fails + 1);
                    LogReplayError("原生驱动绳索", ex);
                }
            }
        }

        /// <summary>
        /// 为角色解析(并按玩家缓存)挂件路径到下标的映射: 以相对角色根的层级路径为 key。
        /// </summary>
        private Dictionary<string, int> BuildPathMap(ReplayAvatar avatar, Transform[] all)
        {
            Dictionary<string, int> map;
            // The map is cached per actor after the first call, and later calls return it without
            // reading the all array they are given.
            if (_visualMaps.TryGetValue(avatar.Actor, out map) && map != null) return map;
            map = new Dictionary<string, int>();
            try
            {
                // If the avatar has no Character, the exception is caught and an empty map is
                // cached for that actor.
                Transform root = avatar.Character.transform;
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null) continue;
                    string path = BuildPathOf(t, root);
                    // For duplicate paths the first index wins. For example, two siblings both
                    // named "Cape" under the same parent map to the earlier one.
                    if (!string.IsNullOrEmpty(path) && !map.ContainsKey(path)) map[path] = i;
                }
            }
            catch { }
            _visualMaps[avatar.Actor] = map;
            return map;
        }

        /// <summary>
        /// The path is built from the node up to, but not including, root, with names joined by
        /// '/'. For example, a node under root/Hips/Spine/Cape yields "Hips/Spine/Cape".
        /// </summary>
        private static string BuildPathOf(Transform node, Transform root)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(node.name);
                Transform p = node.parent;
                int guard = 0;
                // The guard caps the walk at 32 ancestors. If root is not an ancestor, the walk
                // continues toward the scene root until the cap or a null parent stops it.
                while (p != null && p != root && guard++ < 32)
                {
                    sb.Insert(0, '/');
                    sb.Insert(0, p.name);
                    p = p.parent;
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        // 位置到玩家路径的最近水平距离; 路径为空时返回 0
        private float DistanceToPlayerPath(Vector3 p)
        {
            // Only x and z are compared, so height differences are ignored. Squared distances are
            // compared first and the square root is taken once at the end.
            float best = float.MaxValue;
            for (int i = 0; i < _playerPath.Count; i++)
            {
                float dx = _playerPath[i].x - p.x;
                float dz = _playerPath[i].z - p.z;
                float d = dx * dx + dz * dz;
                if (d < best) best = d;
            }
            if (best == float.MaxValue) return 0f;
            // For example, a nearest path point at (3, y, 4) and p at the origin give 5.
            return Mathf.Sqrt(best);
        }
    }
}
