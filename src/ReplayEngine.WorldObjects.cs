/*
 * Rebuilds the recorded world objects (luggage, items and other prefabs) as inactive replay
 * objects and answers, per playback time, which slot track drives each item. BuildWorldObjects
 * first invokes the game's own static map-initialisation methods by reflection, then groups item
 * snapshots into time-ordered per-slot tracks in _itemTracks and walks Data.Spawns: luggage is
 * attached to nearby scene luggage or cloned, and items take over a matching live scene Item or
 * are built from a prefab or a primitive proxy. Objects sharing a Guid merge into one
 * ReplayWorldObject holding several slots, and slots seen only in tracks still get an object.
 * Finally, zero-position objects are dropped and ApplyTrackLifetimes trims spawn and despawn times
 * from the tracks. TrySampleObject and SampleHolderForObject later read _itemTracks through the
 * Slots list built here.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        private void BuildWorldObjects()
        {
            // The whole rebuild sits in one try: an exception anywhere logs a single warning, and
            // whatever was already added to _itemTracks, _worldObjects, _worldByGuid and ViewMap
            // before the failure stays there.
            try
            {
                // 先模拟游戏自己的地图初始化:静态生成不会被记录下来
                RunGameMapInitialization();
                LogTerrainConsistency();

                // Snapshots are appended in their stored order, so each slot's track is
                // time-ordered only if Data.ItemSnapshots is. Later code reads track[0] as the
                // earliest sample and the last entry as the latest.
                for (int i = 0; i < Data.ItemSnapshots.Count; i++)
                {
                    WorldItemSnapshot snap = Data.ItemSnapshots[i];
                    for (int j = 0; j < snap.Items.Count; j++)
                    {
                        WorldItemState item = snap.Items[j];
                        List<KeyValuePair<int, WorldItemState>> track;
                        if (!_itemTracks.TryGetValue(item.Slot, out track))
                        {
                            track = new List<KeyValuePair<int, WorldItemState>>();
                            _itemTracks[item.Slot] = track;
                        }
                        track.Add(new KeyValuePair<int, WorldItemState>(snap.TimeMs, item));
                    }
                }

                BuildWorldLineTracks();

                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < Data.Tracks.Count; i++)
                {
                    ActorTrack track = Data.Tracks[i];
                    for (int j = 0; j < track.Samples.Count; j++)
                    {
                        float y = track.Samples[j].Position.y;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
                Plugin.Log?.LogInfo("回放物品轨迹: 保持记录原始坐标(已不再做贴地/高度带修正), 采样 "
                    + _itemTracks.Count + " 条轨迹。");

                // Counts scene items taken over by ReuseSceneItem; it is passed by ref and only
                // feeds the summary log.
                int reusedSourceCount = 0;
                // 场景里当前存活的物品(已激活 + 经 Resources 取回的非激活资源).
                List<Item> pool = new List<Item>();
                // Each scene Item can be claimed by one spawn record only; ReuseSceneItem skips
                // members of this set.
                HashSet<Item> poolUsed = new HashSet<Item>();
                try
                {
                    // FindObjectsOfTypeAll also returns inactive objects and prefab assets. The
                    // loaded-scene check keeps only instances that live in a scene, because assets
                    // have no valid scene.
                    Object[] allItems = Resources.FindObjectsOfTypeAll(typeof(Item));
                    for (int pi = 0; pi < allItems.Length; pi++)
                    {
                        Item item = allItems[pi] as Item;
                        if (item == null || item.gameObject == null) continue;
                        Scene scene = item.gameObject.scene;
                        if (scene.IsValid() && scene.isLoaded)
                            pool.Add(item);
                    }
                }
                catch { }
                // Diagnostic only: logs the first three pool items with positions and the first
                // three named item records (Kind 0), so name mismatches between recording and
                // scene show up in the log.
                try
                {
                    System.Text.StringBuilder poolNames = new System.Text.StringBuilder();
                    for (int pn = 0; pn < pool.Count && pn < 3; pn++)
                        poolNames.Append(pool[pn].gameObject.name).Append('@').Append(pool[pn].transform.position).Append("  ");
                    System.Text.StringBuilder sampleNames = new System.Text.StringBuilder();
                    int sampleCount = 0;
                    for (int si = 0; si < Data.Spawns.Count && sampleCount < 3; si++)
                    {
                        if (Data.Spawns[si].Kind == 0 && !string.IsNullOrEmpty(Data.Spawns[si].Name))
                        {
                            sampleNames.Append(Data.Spawns[si].Name).Append("  ");
                            sampleCount++;
                        }
                    }
                    Plugin.Log?.LogInfo("回放: 场景可复用物品 " + pool.Count + " 个 [" + poolNames + "] / 记录物品名样例 [" + sampleNames + "]");
                }
                catch { }

                int existingLuggage = 0;
                // Positions of every non-null scene luggage, used as the reference set when
                // deciding whether a recorded luggage belongs to this map.
                List<Vector3> mapLuggage = new List<Vector3>();
                try
                {
                    List<Luggage> all = Luggage.ALL_LUGGAGE;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (all[i] == null) continue;
                        existingLuggage++;
                        mapLuggage.Add(all[i].transform.position);
                    }
                }
                catch { }
                int luggageInMap = 0;

                // ---------- 箱子: 能对上场景里现有的箱子就直接接管, 否则生成替身 ----------
                int seedCount = 0;
                int rebuilt = 0;
                HashSet<int> reusedSlots = new HashSet<int>();
                // Taken from the first sample of the first track and used only in the height log;
                // it stays at zero when there are no tracks or the first track is empty.
                Vector3 playerStart = Vector3.zero;
                if (Data.Tracks.Count > 0 && Data.Tracks[0].Count > 0)
                    playerStart = Data.Tracks[0].Samples[0].Position;
                // Appears in the summary log as a skip count.
                int pooledSkipped = 0;
                int spawnMatched = 0;

                // 玩家轨迹每 4 个采样取一个点
                _playerPath.Clear();
                for (int i = 0; i < Data.Tracks.Count; i++)
                {
                    ActorTrack track = Data.Tracks[i];
                    // Every fourth sample keeps the path light; a track with 10 samples
                    // contributes indices 0, 4 and 8. IsPooledItem measures distances against this
                    // list.
                    for (int j = 0; j < track.Samples.Count; j += 4)
                        _playerPath.Add(track.Samples[j].Position);
                }

                for (int i = 0; i < Data.Spawns.Count; i++)
                {
                    WorldSpawnRecord record = Data.Spawns[i];

                    // Kind 1 records are luggage. IsNearAnyPosition is given the scene luggage
                    // positions with a 6.0 radius; on a hit the scene luggage is reused, otherwise
                    // a separate luggage object is built.
                    if (record.Kind == 1)
                    {
                        seedCount++;
                        Vector3 luggagePos = new Vector3(record.Px, record.Py, record.Pz);
                        if (IsNearAnyPosition(mapLuggage, luggagePos, 6.0f))
                        {
                            luggageInMap++;
                            // The nearest scene luggage within 6 units receives the recorded view
                            // id, so replayed network events addressed to that id reach the real
                            // scene object. No ReplayWorldObject is created in this case.
                            Luggage sceneLuggage = FindSceneLuggageNear(luggagePos, 6.0f);
                            if (sceneLuggage != null)
                            {
                                ApplyReplayViewId(sceneLuggage.gameObject, record.ViewId, record.Prefix, record.CreatorActor, true);
                                if (record.ViewId != 0)
                                    ViewMap[record.ViewId] = sceneLuggage.gameObject;
                            }
                        }
                        else
                        {
                            // This branch adds nothing to Slots. TrySampleObject therefore returns
                            // false for the object, and ApplyTrackLifetimes can only shorten its
                            // lifetime through RemovedMs.
                            ReplayWorldObject luggageObj = new ReplayWorldObject();
                            luggageObj.Guid = System.Guid.Empty;
                            luggageObj.SpawnMs = record.TimeMs;
                            luggageObj.DespawnMs = int.MaxValue;
                            luggageObj.RemovedMs = record.Removed ? record.RemovedTimeMs : int.MaxValue;
                            luggageObj.Position = luggagePos;
                            luggageObj.Go = CreateLuggageVisual(record);
                            if (luggageObj.Go != null)
                            {
                                ApplyReplayViewId(luggageObj.Go, record.ViewId, record.Prefix, record.CreatorActor, true);
                                if (record.ViewId != 0)
                                    ViewMap[record.ViewId] = luggageObj.Go;
                                luggageObj.Go.SetActive(false);
                                _worldObjects.Add(luggageObj);
                            }
                            else
                            {
                                // Counted as missing in the summary log when not even a proxy
                                // could be built.
                                rebuilt++;
                            }
                        }
                        continue;
                    }

                    // When several item records share a slot, only the first one is processed. The
                    // set also keeps the later track-only pass from building a second object for
                    // that slot.
                    if (record.Kind == 0 && record.Slot >= 0)
                    {
                        if (reusedSlots.Contains(record.Slot)) continue;
                        reusedSlots.Add(record.Slot);
                    }

                    GameObject visual = null;
                    bool fromScene = false;
                    ReplayWorldObject existingObj;
                    // A record whose Guid already produced a live object is folded into it: the
                    // slot is added to that object's Slots and no new visual is made. One physical
                    // item can therefore follow several slot tracks.
                    if (record.Kind == 0 && record.Guid != System.Guid.Empty && _worldByGuid.TryGetValue(record.Guid, out existingObj))
                    {
                        if (existingObj != null && existingObj.Go != null)
                        {
                            if (record.Slot >= 0 && !existingObj.Slots.Contains(record.Slot))
                                existingObj.Slots.Add(record.Slot);
                            spawnMatched++;
                            continue;
                        }
                    }

                    if (record.Kind == 0)
                    {
                        // Scene items are tried first so that an item already placed on the map is
                        // animated in place instead of being duplicated.
                        visual = ReuseSceneItem(record, pool, poolUsed, ref reusedSourceCount);
                        fromScene = visual != null;
                    }
                    if (visual == null)
                        visual = record.Kind == 0 ? CreateItemVisual(record) : CreatePrefabVisual(record);

                    ReplayWorldObject obj = new ReplayWorldObject();
                    // Non-item records get a unique negative slot from their record index, so
                    // record 5 gets -6. ApplyTrackLifetimes and TrySampleObject skip negative
                    // slots, so these objects keep the lifetime taken from their record.
                    obj.Slot = record.Kind == 0 ? record.Slot : -1 - i;
                    obj.Guid = record.Guid;
                    obj.ItemId = record.ItemId;
                    obj.SpawnMs = record.TimeMs;
                    obj.DespawnMs = int.MaxValue;
                    obj.RemovedMs = record.Removed ? record.RemovedTimeMs : int.MaxValue;
                    obj.Position = new Vector3(record.Px, record.Py, record.Pz);
                    obj.Go = visual;
                    if (obj.Go != null)
                    {
                        obj.Slots.Add(obj.Slot);
                        if (record.Kind == 0 && obj.Guid != System.Guid.Empty)
                            _worldByGuid[obj.Guid] = obj;
                        if (fromScene)
                        {
                            obj.FromScene = true;
                            obj.OriginalPosition = obj.Go.transform.position;
                            obj.OriginalRotation = obj.Go.transform.rotation;
                            obj.OriginalActive = obj.Go.activeSelf;
                            try
                            {
                                PhotonView pv = obj.Go.GetComponent<PhotonView>();
                                obj.OriginalViewId = pv == null ? 0 : pv.ViewID;
                            }
                            catch { }
                        }
                        // Every rebuilt object starts inactive and is only shown by the playback
                        // code between its spawn and despawn times.
                        obj.Go.SetActive(false);
                        _worldObjects.Add(obj);
                    }
                    else
                    {
                        rebuilt++;
                    }
                }

                // 轨迹里没有出生记录的物品也要还原
                int trackSlots = 0;
                // Slots that appear in snapshots but had no spawn record, or whose record was
                // skipped, still need an object. Already claimed slots are skipped, and a Guid
                // match again merges the slot into an existing object.
                foreach (KeyValuePair<int, List<KeyValuePair<int, WorldItemState>>> pair in _itemTracks)
                {
                    if (reusedSlots.Contains(pair.Key)) continue;
                    if (pair.Value.Count == 0) continue;

                    WorldItemState first = pair.Value[0].Value;
                    ReplayWorldObject mergedObj;
                    if (first.Guid != System.Guid.Empty && _worldByGuid.TryGetValue(first.Guid, out mergedObj))
                    {
                        if (mergedObj != null && mergedObj.Go != null)
                        {
                            if (!mergedObj.Slots.Contains(pair.Key))
                                mergedObj.Slots.Add(pair.Key);
                            reusedSlots.Add(pair.Key);
                            spawnMatched++;
                            continue;
                        }
                    }

                    // A synthetic record is built from the track's first sample, which supplies
                    // spawn time, Guid, ItemId and position, so CreateItemVisual can be reused. It
                    // carries no Name, so a prefab is found by whatever PrefabResolver returns for
                    // it or through ItemDatabase by ItemId.
                    WorldSpawnRecord fake = new WorldSpawnRecord();
                    fake.TimeMs = pair.Value[0].Key;
                    fake.Kind = 0;
                    fake.Slot = pair.Key;
                    fake.Guid = first.Guid;
                    fake.ItemId = first.ItemId;
                    fake.Px = first.Px; fake.Py = first.Py; fake.Pz = first.Pz;
                    ReplayWorldObject obj = new ReplayWorldObject();
                    obj.Slot = pair.Key;
                    obj.Guid = first.Guid;
                    obj.ItemId = first.ItemId;
                    obj.SpawnMs = fake.TimeMs;
                    obj.DespawnMs = int.MaxValue;
                    obj.Position = first.Position;
                    obj.Go = CreateItemVisual(fake);
                    if (obj.Go != null)
                    {
                        obj.Slots.Add(obj.Slot);
                        if (obj.Guid != System.Guid.Empty)
                            _worldByGuid[obj.Guid] = obj;
                        obj.Go.SetActive(false);
                        _worldObjects.Add(obj);
                        reusedSlots.Add(pair.Key);
                        trackSlots++;
                    }
                }

                // 丢弃坐标全零的替身。
                int dropped = 0;
                float minYFinal = float.MaxValue;
                float maxYFinal = float.MinValue;
                // The loop runs backwards so RemoveAt does not shift entries that have not been
                // visited yet. Entries without a GameObject are removed silently.
                for (int i = _worldObjects.Count - 1; i >= 0; i--)
                {
                    ReplayWorldObject obj = _worldObjects[i];
                    if (obj.Go == null)
                    {
                        _worldObjects.RemoveAt(i);
                        continue;
                    }

                    Vector3 p = obj.Go.transform.position;
                    // Anything within 0.01 of the origin on all three axes is treated as an
                    // unplaced object and destroyed. For example, (0.005, 0, -0.003) is dropped,
                    // but (0.02, 0, 0) is kept.
                    if (Mathf.Abs(p.x) < 0.01f && Mathf.Abs(p.y) < 0.01f && Mathf.Abs(p.z) < 0.01f)
                    {
                        Object.Destroy(obj.Go);
                        _worldObjects.RemoveAt(i);
                        dropped++;
                        continue;
                    }
                    if (p.y < minYFinal) minYFinal = p.y;
                    if (p.y > maxYFinal) maxYFinal = p.y;
                }

                // 物品生命周期按所属槽位轨迹的首末时间修正.
                ApplyTrackLifetimes();

                Plugin.Log?.LogInfo("回放世界物体位置体检: Y 范围 ["
                    + minYFinal.ToString("F1") + ", " + maxYFinal.ToString("F1") + "] (玩家所在高度约 "
                    + playerStart.y.ToString("F1") + "), 丢弃全零坐标 " + dropped + " 个(不再做贴地/抬升修正)。");
                // Compares how many recorded luggage positions matched scene luggage with the
                // total luggage records; a low ratio means recorded absolute coordinates do not
                // fit the loaded map.
                Plugin.Log?.LogInfo("回放地图一致性: 箱子位置能对上 " + luggageInMap + "/" + seedCount
                    + " 个(接近全部 = 同一张地图, 很少 = 是另一张随机岛, 绝对坐标不可用)。");
                Plugin.Log?.LogInfo("回放世界物体重建: 记录 " + Data.Spawns.Count + " 条(箱子 " + seedCount
                    + " 条 / 场景已有箱子 " + existingLuggage + " 个, 剔除物品池库存 " + pooledSkipped + " 条), 复用地图真实物品 "
                    + reusedSourceCount + " 个, 同实例合并 " + spawnMatched + " 条, 生成替身 " + _worldObjects.Count
                    + " 个(其中仅靠轨迹补齐 " + trackSlots + " 个, 缺失 " + rebuilt + "), 物品轨迹 " + _itemTracks.Count + " 条。");
            }
            catch (System.Exception ex)
            {
                // Only the message is logged; the stack trace is not.
                Plugin.Log?.LogWarning("重建世界物体失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 先用场景里现成的第一个箱子当模板(保证视觉效果一致),没有才回退到预制件加载。
        /// </summary>
        private static GameObject FindLuggageTemplate()
        {
            // Returns the first non-null scene luggage, or null when the list is empty or reading
            // it throws.
            try
            {
                List<Luggage> all = Luggage.ALL_LUGGAGE;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] != null) return all[i].gameObject;
                }
            }
            catch { }
            return null;
        }

        private GameObject CreateLuggageVisual(WorldSpawnRecord record)
        {
            try
            {
                GameObject template = FindLuggageTemplate();
                if (template != null)
                {
                    // The template is deactivated around Instantiate because Unity clones the
                    // source's active state. The clone therefore starts inactive and its
                    // components are not enabled before StripAndFreeze runs. Restoring wasActive
                    // afterwards leaves the real scene luggage as it was.
                    bool wasActive = template.activeSelf;
                    template.SetActive(false);
                    GameObject clone = Object.Instantiate(
                        template,
                        new Vector3(record.Px, record.Py, record.Pz),
                        Quaternion.Euler(0.0f, HalfUtil.Decode(record.Yaw), 0.0f));
                    template.SetActive(wasActive);
                    clone.name = "PeakRecord_Luggage";
                    StripAndFreeze(clone, true);
                    return clone;
                }

                // Without scene luggage, the recorded name is tried first, then the generic
                // "Luggage" name. If neither resolves, or anything throws, the code falls through
                // to the cube proxy.
                GameObject prefab = PrefabResolver.Load(record.Name);
                if (prefab == null)
                    prefab = PrefabResolver.Load("Luggage");
                if (prefab != null)
                {
                    GameObject clone = Object.Instantiate(
                        prefab,
                        new Vector3(record.Px, record.Py, record.Pz),
                        Quaternion.Euler(0.0f, HalfUtil.Decode(record.Yaw), 0.0f));
                    clone.name = "PeakRecord_Luggage";
                    StripAndFreeze(clone, true);
                    return clone;
                }
            }
            catch (System.Exception ex)
            {
                LogReplayError("创建箱子替身", ex);
            }

            try
            {
                // Last resort is a brown cube scaled 1.10 × 0.78 × 0.78 at the recorded spot, with
                // its collider destroyed immediately so it cannot collide with anything during
                // playback. Returns null only if even this fails.
                GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                proxy.name = "PeakRecord_LuggageProxy";
                proxy.transform.position = new Vector3(record.Px, record.Py, record.Pz);
                proxy.transform.rotation = Quaternion.Euler(0.0f, HalfUtil.Decode(record.Yaw), 0.0f);
                proxy.transform.localScale = new Vector3(1.10f, 0.78f, 0.78f);
                Collider collider = proxy.GetComponent<Collider>();
                if (collider != null) Object.DestroyImmediate(collider);
                Material material = CreateMaterial();
                if (material != null)
                {
                    material.color = new Color(0.45f, 0.32f, 0.20f);
                    proxy.GetComponent<Renderer>().material = material;
                }
                return proxy;
            }
            catch
            {
                return null;
            }
        }

        private GameObject CreatePrefabVisual(WorldSpawnRecord record)
        {
            try
            {
                // Records without a name cannot be resolved, so they produce no visual and are
                // counted as missing by the caller.
                if (string.IsNullOrEmpty(record.Name)) return null;

                GameObject prefab = PrefabResolver.Load(record.Name);
                if (prefab == null)
                {
                    // HashSet.Add returns false for a name already logged, so each missing prefab
                    // is warned about once. Because Add runs before the size check, warnings stop
                    // for good once the set holds 40 entries.
                    if (_loggedReplayErrors.Add("missingprefab|" + record.Name) && _loggedReplayErrors.Count < 40)
                        Plugin.Log?.LogWarning("回放找不到预制件: " + record.Name);
                    return null;
                }

                // Unlike luggage, generic prefabs restore the full recorded pitch, yaw and roll.
                Quaternion rotation = Quaternion.Euler(
                    HalfUtil.Decode(record.Pitch),
                    HalfUtil.Decode(record.Yaw),
                    HalfUtil.Decode(record.Roll));
                GameObject clone = Object.Instantiate(
                    prefab,
                    new Vector3(record.Px, record.Py, record.Pz),
                    rotation);
                clone.name = "PeakRecord_Prefab_" + record.Name;
                StripAndFreeze(clone, false);

                // 记下 ViewId → 替身
                ApplyReplayViewId(clone, record.ViewId, record.Prefix, record.CreatorActor, true);
                if (record.ViewId != 0)
                    ViewMap[record.ViewId] = clone;

                return clone;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("创建预制件替身失败(" + record.Name + "): " + ex.Message);
                return null;
            }
        }

        private static Luggage FindSceneLuggageNear(Vector3 position, float maxDistance)
        {
            try
            {
                List<Luggage> all = Luggage.ALL_LUGGAGE;
                Luggage best = null;
                // Distances are compared squared to avoid square roots: with maxDistance 6, only
                // luggage whose squared distance is below 36 qualifies, and the closest one wins.
                // Returns null when none is close enough or the list cannot be read.
                float bestDistanceSqr = maxDistance * maxDistance;
                for (int i = 0; i < all.Count; i++)
                {
                    Luggage luggage = all[i];
                    if (luggage == null) continue;

                    float distanceSqr = (luggage.transform.position - position).sqrMagnitude;
                    if (distanceSqr < bestDistanceSqr)
                    {
                        bestDistanceSqr = distanceSqr;
                        best = luggage;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        private GameObject CreateItemVisual(WorldSpawnRecord record)
        {
            try
            {
                // The prefab is looked up by recorded name first; the ItemDatabase lookup by
                // numeric ItemId is tried only when the name fails and the id is non-zero.
                GameObject prefab = PrefabResolver.Load(record.Name);
                if (prefab == null && record.ItemId != 0)
                {
                    Item itemPrefab;
                    if (ItemDatabase.TryGetItem(record.ItemId, out itemPrefab) && itemPrefab != null)
                        prefab = itemPrefab.gameObject;
                }
                if (prefab != null)
                {
                    Quaternion rotation = Quaternion.Euler(
                        HalfUtil.Decode(record.Pitch),
                        HalfUtil.Decode(record.Yaw),
                        HalfUtil.Decode(record.Roll));
                    GameObject clone = Object.Instantiate(
                        prefab,
                        new Vector3(record.Px, record.Py, record.Pz),
                        rotation);
                    // The clone name uses the numeric item id, not the recorded name.
                    clone.name = "PeakRecord_Item_" + record.ItemId;
                    StripAndFreeze(clone, true);
                    ApplyReplayViewId(clone, record.ViewId, record.Prefix, record.CreatorActor, true);
                    if (record.ViewId != 0)
                        ViewMap[record.ViewId] = clone;
                    return clone;
                }
                // This warning is logged for every record that reaches the fallback, with no
                // de-duplication, just before the sphere proxy is built.
                Plugin.Log?.LogWarning("回放找不到物品预制件: " + record.Name + " (#" + record.ItemId + "), 使用小球代替。");
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("创建物品替身失败: " + ex.Message);
            }

            try
            {
                // The fallback is a 0.22-scale sphere without a collider. It is also used when
                // building the prefab clone threw an exception.
                GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                proxy.name = "PeakRecord_ItemProxy_" + record.ItemId;
                proxy.transform.position = new Vector3(record.Px, record.Py, record.Pz);
                proxy.transform.localScale = Vector3.one * 0.22f;
                Collider collider = proxy.GetComponent<Collider>();
                if (collider != null) Object.DestroyImmediate(collider);
                return proxy;
            }
            catch
            {
                return null;
            }
        }

        private GameObject ReuseSceneItem(WorldSpawnRecord record, List<Item> pool, HashSet<Item> used, ref int reusedCount)
        {
            try
            {
                Item best = null;
                // This is a squared-distance limit: 9.0 means a scene item must lie within 3 units
                // of the recorded position. An item 2.5 units away (6.25 squared) can be taken;
                // one 3.2 units away (10.24) cannot.
                float bestDist = 9.0f;
                Vector3 target = new Vector3(record.Px, record.Py, record.Pz);
                for (int i = 0; i < pool.Count; i++)
                {
                    Item item = pool[i];
                    if (item == null || used.Contains(item)) continue;

                    string baseName = "";
                    // Unity appends "(Clone)" to instantiated objects, so it is removed before
                    // comparing with the recorded name. If reading the name throws, the name stays
                    // empty and only the item id can match.
                    try { baseName = item.gameObject.name.Replace("(Clone)", "").Trim(); } catch { }
                    // A candidate qualifies when either its cleaned name equals a non-empty
                    // recorded name, or its itemID equals a non-zero recorded ItemId.
                    if (!(!string.IsNullOrEmpty(record.Name) && baseName == record.Name)
                     && !(record.ItemId != 0 && item.itemID == record.ItemId))
                        continue;

                    float d = (item.transform.position - target).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = item;
                    }
                }

                if (best == null) return null;

                // The item is claimed before any setup so no later record can take it. It is
                // activated because it may have come from the inactive part of the pool; the
                // caller deactivates it again after capturing its original state.
                used.Add(best);
                GameObject go = best.gameObject;
                if (!go.activeSelf) go.SetActive(true);
                StripAndFreeze(go, true);
                ApplyReplayViewId(go, record.ViewId, record.Prefix, record.CreatorActor, true);
                if (record.ViewId != 0) ViewMap[record.ViewId] = go;
                reusedCount++;
                return go;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 判断物品是否属于物品池库存: 整条轨迹从未被人拿起, 且离玩家轨迹最近也超过 60 米。
        /// </summary>
        private bool IsPooledItem(WorldSpawnRecord record)
        {
            try
            {
                // Null records, non-item slots (negative), an empty player path or a slot without
                // a track all count as not pooled.
                if (record == null || record.Slot < 0 || _playerPath.Count == 0) return false;

                List<KeyValuePair<int, WorldItemState>> track;
                if (!_itemTracks.TryGetValue(record.Slot, out track) || track.Count == 0) return false;

                float nearest = float.MaxValue;
                for (int i = 0; i < track.Count; i++)
                {
                    WorldItemState state = track[i].Value;
                    // A single sample with a holder, HolderActor 0 or above, proves the item was
                    // picked up, so the check stops at once.
                    if (state.HolderActor >= 0) return false;

                    float d = DistanceToPlayerPath(state.Position);
                    if (d < nearest) nearest = d;
                }

                // Only items whose closest approach to the sampled player path exceeds 60 units
                // count as pooled; an item that came 59 units from the path does not.
                return nearest > 60.0f;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 先模拟游戏自己的地图初始化,通过反射调用游戏里无参的静态初始化方法。
        /// </summary>
        private void RunGameMapInitialization()
        {
            string[] initTypeNames =
            {
                "MapHandler",
                "Peak.MapHandler",
                "ItemOptimizationManager",
                "Peak.ItemOptimizationManager"
            };
            string[] initMethodNames =
            {
                "InitializeMap",
                "SpawnItems",
                "PlaceItems",
                "InitializeItems",
                "RegisterAllItems"
            };

            int invoked = 0;
            // Every type name is paired with every method name, so up to 20 lookups run and every
            // match is invoked. One failing call is logged and skipped, and the remaining ones
            // still run.
            for (int t = 0; t < initTypeNames.Length; t++)
            {
                System.Type type = FindTypeByName(initTypeNames[t]);
                if (type == null) continue;

                for (int m = 0; m < initMethodNames.Length; m++)
                {
                    try
                    {
                        // Only parameterless static methods match (public or non-public), because
                        // of EmptyTypes and the Static flag. Instance methods and overloads with
                        // parameters are ignored.
                        System.Reflection.MethodInfo method = type.GetMethod(
                            initMethodNames[m],
                            System.Reflection.BindingFlags.NonPublic
                                | System.Reflection.BindingFlags.Public
                                | System.Reflection.BindingFlags.Static,
                            null,
                            System.Type.EmptyTypes,
                            null);
                        if (method == null) continue;

                        method.Invoke(null, null);
                        invoked++;
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log?.LogWarning("回放: 调用 " + initTypeNames[t] + "." + initMethodNames[m] + "() 失败: "
                            + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            Plugin.Log?.LogInfo("回放: 地图初始化调用完成 " + invoked + " 个方法。");
        }

        private static System.Type FindTypeByName(string typeName)
        {
            try
            {
                // Searches every loaded assembly and returns the first one defining the exact full
                // name. GetType with throwOnError false returns null instead of throwing, and each
                // assembly is wrapped again so one failing assembly does not stop the search.
                System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    System.Reflection.Assembly assembly = assemblies[i];
                    if (assembly == null) continue;
                    try
                    {
                        System.Type type = assembly.GetType(typeName, false);
                        if (type != null) return type;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private void ApplyTrackLifetimes()
        {
            for (int i = 0; i < _worldObjects.Count; i++)
            {
                ReplayWorldObject obj = _worldObjects[i];
                if (obj == null) continue;

                // int.MinValue marks "no track seen yet"; found separately records whether any
                // non-negative slot had samples.
                int despawnMs = int.MinValue;
                bool found = false;

                for (int s = 0; s < obj.Slots.Count; s++)
                {
                    int slot = obj.Slots[s];
                    if (slot < 0) continue;

                    List<KeyValuePair<int, WorldItemState>> track;
                    if (!_itemTracks.TryGetValue(slot, out track) || track.Count == 0) continue;

                    found = true;
                    int lastMs = track[track.Count - 1].Key;
                    int firstMs = track[0].Key;
                    // The spawn time can only move earlier, to the first sample of any merged
                    // slot; the despawn candidate is the latest last sample over all of the
                    // object's slots.
                    if (firstMs < obj.SpawnMs) obj.SpawnMs = firstMs;
                    if (lastMs > despawnMs) despawnMs = lastMs;
                }

                // The object disappears 1200 ms after its last tracked sample unless an earlier
                // despawn is already set: a last sample at 50000 gives min(DespawnMs, 51200).
                // Without usable tracks, a recorded removal time between 0 and int.MaxValue is
                // used instead.
                if (found && despawnMs > int.MinValue)
                    obj.DespawnMs = Mathf.Min(obj.DespawnMs, despawnMs + 1200);
                else if (obj.RemovedMs > 0 && obj.RemovedMs < int.MaxValue)
                    obj.DespawnMs = Mathf.Min(obj.DespawnMs, obj.RemovedMs);
            }
        }

        private bool TrySampleObject(ReplayWorldObject obj, int timeMs, out WorldItemState state)
        {
            state = default(WorldItemState);
            // Objects with no slots, such as luggage built from its record, never yield a sample,
            // so callers fall back to their own handling.
            if (obj == null || obj.Slots.Count == 0) return false;

            int bestSlot = -1;
            long bestGap = long.MaxValue;
            int bestFirstMs = int.MinValue;

            for (int i = 0; i < obj.Slots.Count; i++)
            {
                int slot = obj.Slots[i];
                if (slot < 0) continue;

                List<KeyValuePair<int, WorldItemState>> track;
                if (!_itemTracks.TryGetValue(slot, out track) || track.Count == 0) continue;

                int firstMs = track[0].Key;
                int lastMs = track[track.Count - 1].Key;
                // The gap is 0 while timeMs lies inside the track's time span; otherwise it is the
                // distance to the nearer end. The slot with the smallest gap drives the object.
                long gap = 0;
                if (timeMs < firstMs)
                    gap = firstMs - timeMs;
                else if (timeMs > lastMs)
                    gap = timeMs - lastMs;

                // On equal gaps the later-starting track wins. With slot A covering 1000 to 5000
                // and slot B covering 6000 to 9000, t = 5500 gives both a gap of 500, and B is
                // chosen because it starts at 6000.
                if (gap < bestGap || (gap == bestGap && firstMs > bestFirstMs))
                {
                    bestGap = gap;
                    bestSlot = slot;
                    bestFirstMs = firstMs;
                }
            }

            if (bestSlot < 0) return false;
            return TrySampleItem(bestSlot, timeMs, out state);
        }

        /// <summary>
        /// Returns -1 when no slot can be sampled, the same value a held-by-nobody state uses,
        /// since IsPooledItem treats only 0 and above as a holder.
        /// </summary>
        private sbyte SampleHolderForObject(ReplayWorldObject obj, int timeMs)
        {
            WorldItemState state;
            if (!TrySampleObject(obj, timeMs, out state)) return -1;
            return state.HolderActor;
        }
    }
}
