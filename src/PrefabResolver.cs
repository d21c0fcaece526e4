/*
 * Turns a prefab id or path into a Resources path or a live GameObject. ResolvePath tries the id
 * as given, then each folder prefix, then an index of all Resources GameObjects, and caches the
 * result per id. Load checks its own object cache first. It then tries Resources (which calls
 * ResolvePath and scans 0_Items), then Photon's PrefabPool through reflection, then a one-time
 * index of loaded AssetBundle assets and every GameObject Unity reports. The reflected method and
 * the fallback index share IndexLock, while each cache dictionary locks on itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// PeakRecord - 预制件解析器。
    /// PEAK 不同版本的预制件路径会变化。
    /// 这里先记忆 Resources.Load 成功的路径,再依次尝试常见目录前缀。
    /// 本文件保留预制件查找与解析逻辑。
    /// </summary>
    public static class PrefabResolver
    {
        /// <summary>
        /// Maps a requested name to Probe's answer and stores misses too, as the name itself, so a
        /// failed probe is never repeated for that name.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();

        // 对象级缓存: 同一预制件会被生成多次, 查找结果缓存一份
        private static readonly Dictionary<string, GameObject> ObjectCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Tried in order and the first path that loads wins; the empty prefix comes first, so the
        /// bare name is tried before any folder.
        /// </summary>
        private static readonly string[] Prefixes =
        {
            "",
            "0_Items/",
            "1_Items/",
            "2_Items/",
            "3_Items/",
            "Items/",
            "Prefabs/",
            "Spawnables/",
            "Networked/",
            "Interactables/",
            "World/",
            "Level/",
            "FX/",
            "Effects/",
            "UI/",
        };

        // 预制件全名索引(首次查找时建立一次): 按资源名重新定位。
        private static Dictionary<string, string> _fullIndex;

        /// <summary>
        /// Guards both the reflected LoadPrefab lookup and the fallback index build and reads.
        /// </summary>
        private static readonly object IndexLock = new object();

        /// <summary>
        /// 回退用的运行时对象索引: 扫描已加载的 AssetBundle 与场景/资源中已存在的 GameObject,
        /// 按名字(含去掉 "(Clone)" 后的名字)建索引。
        /// </summary>
        private static Dictionary<string, GameObject> _fallbackIndex;

        /// <summary>
        /// Set before the scan starts, so the fallback index is built at most once and bundles
        /// loaded later are never added.
        /// </summary>
        private static bool _fallbackTried;

        public static string ResolvePath(string name)
        {
            // Null or empty names are returned unchanged and never enter the cache.
            if (string.IsNullOrEmpty(name)) return name;

            lock (Cache)
            {
                if (Cache.TryGetValue(name, out string cached)) return cached;

                // Probe runs while the cache lock is held, so concurrent callers for any name wait
                // on these Resources loads.
                string resolved = Probe(name);
                Cache[name] = resolved;
                return resolved;
            }
        }

        private static string Probe(string name)
        {
            if (HasSlash(name))
            {
                try
                {
                    if (Resources.Load<GameObject>(name) != null) return name;
                }
                catch { }
            }

            for (int i = 0; i < Prefixes.Length; i++)
            {
                string candidate = Prefixes[i] + name;
                // A throwing Resources.Load is swallowed so one bad candidate does not stop the
                // remaining prefixes.
                try
                {
                    // For name "Rope" this tries "Rope", then "0_Items/Rope", then "1_Items/Rope"
                    // and so on, returning the first candidate that loads.
                    if (Resources.Load<GameObject>(candidate) != null) return candidate;
                }
                catch { }
            }

            string full = LookupFullIndex(name);
            if (!string.IsNullOrEmpty(full)) return full;

            // On a miss the input comes back unchanged; LoadFromResources compares the result with
            // its input to tell whether anything was resolved.
            return name;
        }

        private static bool HasSlash(string value)
        {
            for (int i = 0; i < value.Length; i++)
                if (value[i] == '/') return true;
            return false;
        }

        private static string BaseName(string value)
        {
            int slash = value.LastIndexOf('/');
            // "A/B/Rope" gives "Rope"; a string without a slash or ending in one, such as "A/", is
            // returned whole.
            return slash >= 0 && slash + 1 < value.Length ? value.Substring(slash + 1) : value;
        }

        private static string LookupFullIndex(string name)
        {
            try
            {
                if (_fullIndex == null)
                {
                    _fullIndex = new Dictionary<string, string>();
                    // An empty path loads every GameObject under any Resources folder, which is
                    // why the index is built only once.
                    GameObject[] all = Resources.LoadAll<GameObject>(string.Empty);
                    for (int i = 0; i < all.Length; i++)
                    {
                        var go = all[i];
                        if (go == null || string.IsNullOrEmpty(go.name)) continue;
                        // Key and value are both the asset name, and the first object with a given
                        // name is kept.
                        if (!_fullIndex.ContainsKey(go.name)) _fullIndex[go.name] = go.name;
                    }
                    Plugin.Log?.LogInfo($"预制件索引建立完成: {_fullIndex.Count} 个资源。");
                }

                // Returns "" on a miss or on any exception; the dictionary is assigned before the
                // loop, so an index left incomplete by an exception is not rebuilt.
                if (_fullIndex.TryGetValue(name, out string hit)) return hit;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("建立预制件索引失败: " + ex.Message);
            }
            return "";
        }

        // ---------------- 多源解析 ----------------

        /// <summary>
        /// 把预制件 id 解析成真实的 GameObject。
        /// 解析顺序：① 本地 Resources；② Photon 预制池 PhotonNetwork.PrefabPool；
        /// ③ 回退：已加载 AssetBundle 与场景/资源中已存在对象的名字索引。
        /// </summary>
        public static GameObject Load(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;

            lock (ObjectCache)
            {
                // Unity's null check treats destroyed objects as null, so a destroyed cached
                // prefab falls through and is resolved again.
                if (ObjectCache.TryGetValue(nameOrPath, out GameObject cached) && cached != null)
                    return cached;
            }

            // Routes run in order and stop at the first non-null result.
            GameObject go = LoadFromResources(nameOrPath);
            if (go == null) go = TryLoadFromPhotonPool(nameOrPath);
            if (go == null) go = LookupFallback(nameOrPath);

            // Misses are not cached, so an unknown id runs all three routes again on every call.
            if (go != null)
            {
                lock (ObjectCache)
                {
                    ObjectCache[nameOrPath] = go;
                }
            }

            return go;
        }

        private static GameObject LoadFromResources(string nameOrPath)
        {
            try
            {
                GameObject go = Resources.Load<GameObject>(nameOrPath);
                if (go != null) return go;
            }
            catch { }

            // 先试自身、常见 0_Items 等前缀，再按全名索引重定位。
            string resolved = ResolvePath(nameOrPath);
            // Reloading only makes sense when ResolvePath produced a different path; an unchanged
            // result already failed the direct load above.
            if (resolved != nameOrPath)
            {
                try
                {
                    GameObject go = Resources.Load<GameObject>(resolved);
                    if (go != null) return go;
                }
                catch { }
            }

            // 最后在 0_Items 目录下按名字查找。
            try
            {
                // Loads the whole 0_Items folder and matches by exact object name; this runs on
                // every call that gets this far.
                GameObject[] all = Resources.LoadAll<GameObject>("0_Items");
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].name == nameOrPath) return all[i];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Photon 预制池路由：经反射调用 PhotonNetwork.PrefabPool.LoadPrefab(id)，
        /// 解析 Resources 中找不到的预制件。
        /// </summary>
        private static GameObject TryLoadFromPhotonPool(string nameOrPath)
        {
            try
            {
                object pool = PhotonNetwork.PrefabPool;
                // No prefab pool configured means this route simply yields nothing.
                if (pool == null) return null;

                GameObject go = InvokePoolLoad(pool, nameOrPath);
                // "0_Items/Rope" is retried in the pool as "Rope".
                if (go == null && HasSlash(nameOrPath))
                {
                    // 带路径的 id 再按文件名在池中查一次。
                    go = InvokePoolLoad(pool, BaseName(nameOrPath));
                }
                if (go != null) Plugin.Log?.LogInfo($"[兼容性] 预制件 {nameOrPath} 由 Photon 预制池解析。");
                return go;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[兼容性] 查询 Photon 预制池失败: " + ex.Message);
                return null;
            }
        }

        private static GameObject InvokePoolLoad(object pool, string id)
        {
            MethodInfo method = GetPoolLoadMethod(pool.GetType());
            if (method == null) return null;
            try
            {
                // A return value that is not a GameObject becomes null.
                return method.Invoke(pool, new object[] { id }) as GameObject;
            }
            catch (Exception ex)
            {
                // TargetInvocationException 的真正原因在 InnerException, 不解包就看不出池为什么拒绝
                Exception real = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Plugin.Log?.LogWarning($"[兼容性] Photon 预制池 LoadPrefab({id}) 异常: {real.Message}");
                return null;
            }
        }

        /// <summary>
        /// The reflected method is cached per pool type; if PrefabPool is replaced by an object of
        /// another type, the lookup is redone.
        /// </summary>
        private static Type _poolLoadType;
        private static MethodInfo _poolLoadMethod;
        private static bool _poolLoadChecked;

        private static MethodInfo GetPoolLoadMethod(Type poolType)
        {
            lock (IndexLock)
            {
                // A null result is cached too, so a pool type without LoadPrefab is not reflected
                // on again.
                if (_poolLoadChecked && _poolLoadType == poolType) return _poolLoadMethod;
                _poolLoadChecked = true;
                _poolLoadType = poolType;
                _poolLoadMethod = poolType.GetMethod("LoadPrefab",
                    BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (_poolLoadMethod == null)
                {
                    // An explicitly implemented interface method is not public on the class, so
                    // each interface is searched; invoking the interface method on the pool
                    // dispatches to its implementation.
                    Type[] ifaces = poolType.GetInterfaces();
                    for (int i = 0; i < ifaces.Length; i++)
                    {
                        _poolLoadMethod = ifaces[i].GetMethod("LoadPrefab",
                            BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                        if (_poolLoadMethod != null) break;
                    }
                }
                return _poolLoadMethod;
            }
        }

        /// <summary>
        /// 回退：已加载 AssetBundle 与场景/资源中已存在对象的名字索引。
        /// 建立索引的遍历有成本，但只在前两条路由都找不到时才触发，且全程只做一次。
        /// </summary>
        private static GameObject LookupFallback(string nameOrPath)
        {
            EnsureFallbackIndex();
            lock (IndexLock)
            {
                // The hit must still be alive; a destroyed object is treated as not found.
                if (_fallbackIndex != null && _fallbackIndex.TryGetValue(nameOrPath, out GameObject hit) && hit != null)
                {
                    Plugin.Log?.LogInfo($"[兼容性] 预制件 {nameOrPath} 由 mod/运行时对象索引解析。");
                    return hit;
                }
            }
            // Only ids containing a path get a second try under their file name.
            if (HasSlash(nameOrPath))
            {
                string baseName = BaseName(nameOrPath);
                lock (IndexLock)
                {
                    if (_fallbackIndex != null && _fallbackIndex.TryGetValue(baseName, out GameObject byBase) && byBase != null)
                    {
                        Plugin.Log?.LogInfo($"[兼容性] 预制件 {nameOrPath} 由 mod/运行时对象索引按文件名 {baseName} 解析。");
                        return byBase;
                    }
                }
            }
            return null;
        }

        private static void EnsureFallbackIndex()
        {
            lock (IndexLock)
            {
                if (_fallbackTried) return;
                _fallbackTried = true;

                // Ordinal comparison, so names must match exactly, including case.
                var index = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                int bundleCount = 0;
                try
                {
                    foreach (AssetBundle ab in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        if (ab == null) continue;
                        bundleCount++;
                        // A bundle that fails to load its assets is skipped without aborting the
                        // scan of the others.
                        try
                        {
                            GameObject[] objs = ab.LoadAllAssets<GameObject>();
                            if (objs != null)
                            {
                                for (int i = 0; i < objs.Length; i++) AddToIndex(index, objs[i]);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[兼容性] 扫描已加载 AssetBundle 失败: " + ex.Message);
                }

                // Counts index keys after the bundle pass, so alias names stripped of "(Clone)"
                // are included.
                int bundleCandidates = index.Count;

                try
                {
                    // Returns loaded assets and inactive objects as well as active scene objects,
                    // so runtime clones are indexed alongside prefabs.
                    GameObject[] objs = Resources.FindObjectsOfTypeAll<GameObject>();
                    if (objs != null)
                    {
                        for (int i = 0; i < objs.Length; i++) AddToIndex(index, objs[i]);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("[兼容性] 扫描运行时对象失败: " + ex.Message);
                }

                // Published even when both scans failed, leaving a partial or empty index that is
                // never rebuilt.
                _fallbackIndex = index;
                Plugin.Log?.LogInfo($"[兼容性] 预制件回退索引建立完成: AssetBundle {bundleCount} 个({bundleCandidates} 个预制件), 合计 {index.Count} 个对象。");
            }
        }

        private static void AddToIndex(Dictionary<string, GameObject> index, GameObject go)
        {
            if (go == null) return;
            string name = go.name;
            if (string.IsNullOrEmpty(name)) return;
            AddName(index, name, go);
            const string clone = "(Clone)";
            // "Rope(Clone)" is also indexed as "Rope", and "Rope (Clone)" becomes "Rope" after
            // TrimEnd; a name that is exactly "(Clone)" gets no alias.
            if (name.Length > clone.Length && name.EndsWith(clone, StringComparison.Ordinal))
            {
                string bare = name.Substring(0, name.Length - clone.Length).TrimEnd();
                if (bare.Length > 0 && bare != name) AddName(index, bare, go);
            }
        }

        private static void AddName(Dictionary<string, GameObject> index, string name, GameObject go)
        {
            // A missing or destroyed entry is overwritten; otherwise the first object registered
            // under a name keeps it.
            if (!index.TryGetValue(name, out GameObject existing) || existing == null)
            {
                index[name] = go;
                return;
            }
            // 已索引的是 "(Clone)" 实例而这一个是干净预制件时, 把索引挪到干净预制件上
            if (existing.name.EndsWith("(Clone)", StringComparison.Ordinal) && !go.name.EndsWith("(Clone)", StringComparison.Ordinal))
                index[name] = go;
        }
    }
}
