/*
 * Polls game state for two kinds of special events: the scout's appearance and chase target, and
 * each gem item's power state and colour. Any transition it finds becomes a short text label meant
 * for a special marker on the active PeakRecorder. Tick drives the polling. SafePoll first makes
 * sure the gem callback is subscribed, then checks the scout, then the gems. Each change goes
 * through Emit with a dedupe key. Begin and Emit both keep automatic marking off, so Tick returns
 * at once and EmitNow is where labels would reach AddSpecialMarker. The class's static state lives
 * for the whole process, and End resets only part of it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeakRecord;

/// <summary>
/// All members are static, so one observer's state is shared by every caller; Begin, Tick and End
/// must be called from the same game thread that owns the scene objects they read.
/// </summary>
internal static class SpecialEventRecorder
{
    // ---------------------------------------------------------------
    // Tunables
    // ---------------------------------------------------------------
    private const float PollInterval = 0.4f;       // seconds between game-state polls

    /// <summary>
    /// Each dedupe window is passed to Emit together with a key, so repeats of the same key inside
    /// the window are meant to collapse into one marker.
    /// </summary>
    private const float ChaseDedupeSeconds = 5f;   // dedupe of scout chase / stop
    private const float SpawnDedupeSeconds = 10f;  // dedupe of scout spawn / respawn
    /// <summary>
    /// Also used as the window during which a gem activation seen by polling counts as a duplicate
    /// of the last gem callback.
    /// </summary>
    private const float GemDedupeSeconds = 2f;     // per-gem on/off debounce
    private const int MaxLabelLength = 40;         // maximum marker label length

    // ---------------------------------------------------------------
    // State
    // ---------------------------------------------------------------
    private static readonly Dictionary<string, float> _lastEmitTimes = new Dictionary<string, float>();
    /// <summary>
    /// Set to null by Begin and End; EmitNow reads it into a local so a concurrent End cannot null
    /// it mid-write.
    /// </summary>
    private static PeakRecorder? _recorder;
    private static bool _enabled;
    private static float _pollTimer;
    private static int _emitted;
    private static bool _errorLogged;

    // Scout / chase detection
    private static bool _scoutPresent;
    /// <summary>
    /// Never reset by End, so after the first sighting in the process every later appearance is
    /// reported as a reappearance, including in later recordings.
    /// </summary>
    private static bool _scoutSpawnRecorded;
    private static bool _hasTarget;
    /// <summary>
    /// GetInstanceID of the last chase target; 0 means none, and it is compared so that a switch
    /// between two characters is noticed even when no stop happens in between.
    /// </summary>
    private static int _lastTargetInstance;
    /// <summary>
    /// Set before the reflection probe runs, so a probe that throws is never retried and the direct
    /// property is used from then on.
    /// </summary>
    private static bool _targetAccessorResolved;
    private static PropertyInfo? _targetProperty;
    private static FieldInfo? _targetField;
    private static MethodInfo? _targetMethod;
    private static bool _targetAccessorLogged;

    // Gem detection
    private sealed class GemState
    {
        /// <summary>
        /// Last power state seen by polling for one gem item, compared on each poll to find on/off
        /// edges.
        /// </summary>
        public bool Active;
    }
    /// <summary>
    /// Keyed by the item's Unity instance id.
    /// </summary>
    private static readonly Dictionary<int, GemState> _gems = new Dictionary<int, GemState>();
    /// <summary>
    /// Rebuilt on every gem poll with the ids found in that pass; it is only ever a subset of the
    /// _gems keys, which is what the pruning test relies on.
    /// </summary>
    private static readonly HashSet<int> _gemsSeen = new HashSet<int>();
    /// <summary>
    /// Reused scratch list for ids to drop, because _gems cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<int> _gemPrune = new List<int>();
    /// <summary>
    /// The GlobalEvents.OnGemActivated value seen at the last check; EnsureGemHook compares it by
    /// reference to skip work when nothing has changed.
    /// </summary>
    private static Action<bool, Color>? _observedGemHook;
    private static bool _gemHookObserved;
    private static bool _gemHookErrorLogged;
    private static bool _gemSourceLogged;
    // Cached so the SAME delegate reference is added and removed. Recreating
    // `new Action<bool, Color>(HandleGemActivated)` per call would produce distinct
    // delegates and Delegate.Remove would then be a silent no-op (resubscription leak).
    private static readonly Action<bool, Color> GemHandler = new Action<bool, Color>(HandleGemActivated);
    /// <summary>
    /// Starts far in the past so that, with no callback yet, the check now minus this value being
    /// under 2 seconds fails and the first activation is not suppressed.
    /// </summary>
    private static float _lastGemCallbackTime = -999f;
    private static string _lastGemCallbackLabel = "";

    // Known target-access candidates, probed in order.
    private static readonly string[] TargetPropertyNames =
        new[] { "currentTarget", "targetCharacter", "chaseTarget", "currentTargetCharacter", "target" };
    /// <summary>
    /// Backing-field spellings with and without a leading underscore are both tried, because the
    /// probe uses both public and non-public binding flags.
    /// </summary>
    private static readonly string[] TargetFieldNames =
        new[] { "_currentTarget", "currentTarget", "_targetCharacter", "targetCharacter",
                "_chaseTarget", "chaseTarget", "_target", "target" };
    private static readonly string[] TargetMethodNames =
        new[] { "GetCurrentTarget", "GetTarget" };

    // ---------------------------------------------------------------
    // Toggle
    //
    // Automatic special-event markers are switched off.
    // ---------------------------------------------------------------
    private const bool AutoMarkSpecialEvents = false;

    /// <summary>
    /// Start observing once recording begins. Has no effect while
    /// AutoMarkSpecialEvents remains off; kept for source compatibility.
    /// </summary>
    public static void Begin(PeakRecorder recorder)
    {
        // A null recorder leaves the current state untouched; any other recorder clears the
        // reference and keeps the observer disabled, in line with AutoMarkSpecialEvents.
        if (recorder == null) return;
        _recorder = null;
        _enabled = false;
    }

    /// <summary>
    /// Stop observing, unsubscribe the gem callback and log a one-line summary.
    /// Safe to call when already inactive.
    /// </summary>
    public static void End()
    {
        // When already inactive only the recorder reference is dropped, so the summary and
        // unsubscription happen at most once per enable.
        if (!_enabled)
        {
            _recorder = null;
            return;
        }

        _enabled = false;

        // Unsubscribes first, so a callback arriving during the cleanup below cannot see a
        // half-cleared state while still attached.
        try { RemoveGemHook(); }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 退订宝石事件失败", ex); }

        if (_emitted > 0)
            Plugin.Log?.LogInfo(
                $"[特殊事件] 观察器已停用, 本次录制共写入 {_emitted} 条特殊事件标记。");

        // Clears gem and scout tracking so the next recording starts from a fresh baseline;
        // _scoutSpawnRecorded, _errorLogged and the resolved target accessor are kept.
        _recorder = null;
        _lastEmitTimes.Clear();
        _gems.Clear();
        _gemsSeen.Clear();
        _gemPrune.Clear();
        _scoutPresent = false;
        _hasTarget = false;
    }

    /// <summary>
    /// Driven once per frame. Polls game state every
    /// PollInterval seconds. Wrapped so it never throws into the game's frame loop.
    /// </summary>
    public static void Tick(float deltaTime)
    {
        // While disabled each frame costs only this check.
        if (!_enabled) return;

        var r = _recorder;
        // A recorder that is gone or has stopped recording ends the observer from inside the frame
        // loop, so End need not be called by the recorder itself.
        if (r == null || !r.IsRecording)
        {
            End();
            return;
        }

        // Example: at about 60 frames per second, deltas of 0.0167 s reach 0.4 s after about 24
        // frames and trigger one poll.
        _pollTimer += deltaTime;
        if (_pollTimer < PollInterval) return;
        // The timer is reset to zero rather than reduced by PollInterval, so any overshoot past
        // 0.4 s is discarded and polls drift slightly later.
        _pollTimer = 0f;

        // initial: false makes a first sighting during a recording count as a spawn rather than as
        // already present.
        SafePoll(initial: false);
    }

    // ---------------------------------------------------------------
    // Polling
    // ---------------------------------------------------------------
    private static void SafePoll(bool initial)
    {
        // Rechecked because End may have run between Tick's check and this call.
        if (!_enabled) return;
        try
        {
            // The order matters for gems: the hook is checked before the gems are polled, so a
            // subscription made here is in place for the same pass.
            EnsureGemHook();
            PollScoutmaster(initial);
            PollGems();
        }
        catch (Exception ex)
        {
            LogErrorOnce("[特殊事件] 轮询特殊事件失败", ex);
        }
    }

    private static void PollScoutmaster(bool initial)
    {
        bool found;
        // found can be true while the returned Scoutmaster is null, when a character is flagged as
        // the scout but lacks the component.
        Scoutmaster? scout = FindScoutmaster(out found);

        // A scout disappearing while it was chasing produces a stop label before the tracked
        // target is cleared.
        if (!found)
        {
            if (_scoutPresent)
            {
                if (_hasTarget)
                    Emit("领队停止追逐", ChaseDedupeSeconds, "scout-stop");
                _scoutPresent = false;
                _hasTarget = false;
                _lastTargetInstance = 0;
            }
            return;
        }

        // Only the absent-to-present edge emits; a scout that stays present adds nothing on later
        // polls.
        if (!_scoutPresent)
        {
            _scoutPresent = true;
            // The very first sighting uses the spawn or already-present label depending on
            // initial; later sightings use the reappearance key.
            if (!_scoutSpawnRecorded)
            {
                Emit(initial ? "领队已在场" : "领队生成", SpawnDedupeSeconds, "scout-spawn");
                _scoutSpawnRecorded = true;
            }
            else
            {
                // A respawn after a despawn/reset is separated from the very first appearance.
                Emit("领队再次出现", SpawnDedupeSeconds, "scout-respawn");
            }
        }

        // Presence was reported through the name or flag, but with no component there is no target
        // to read.
        if (scout == null) return;

        // A target that is destroyed or not a Character reads as null here and is treated as the
        // chase ending.
        Character? target = ReadScoutTarget(scout);
        if (target != null)
        {
            string name = CharacterName(target);
            int inst = target.GetInstanceID();
            // Emits when a chase starts or the instance id changes; the dedupe key includes the
            // name, so two targets with the same name share one 5-second window.
            if (!_hasTarget || inst != _lastTargetInstance)
            {
                // Re-emit on every target switch.
                Emit("领队追逐 " + name, ChaseDedupeSeconds, "scout-chase:" + name);
                _hasTarget = true;
                _lastTargetInstance = inst;
            }
        }
        else if (_hasTarget)
        {
            // A stop emits only if a chase was recorded, so repeated null reads add nothing.
            Emit("领队停止追逐", ChaseDedupeSeconds, "scout-stop");
            _hasTarget = false;
            _lastTargetInstance = 0;
        }
    }

    /// <summary>
    /// Locate the scout without referencing Character.IsScoutmaster.
    /// Prefers the static AllScoutmasters registry, then falls back to walking
    /// Character.AllCharacters and checking CharacterData.isScoutmaster or the
    /// GameObject name.
    /// </summary>
    private static Scoutmaster? FindScoutmaster(out bool present)
    {
        // present is reported separately from the return value, so callers can tell no scout apart
        // from a scout whose component could not be found.
        present = false;

        // 1. Primary: static registry maintained by Scoutmaster's lifecycle.
        try
        {
            // The first non-null entry wins; extra scouts in the registry are ignored.
            List<Scoutmaster> list = Scoutmaster.AllScoutmasters;
            if (list != null)
            {
                // An empty list or an all-null list falls through to the character walk.
                for (int i = 0; i < list.Count; i++)
                {
                    Scoutmaster s = list[i];
                    if (s != null)
                    {
                        present = true;
                        return s;
                    }
                }
            }
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 读取 Scoutmaster.AllScoutmasters 失败", ex); }

        // 2. Secondary: walk all characters, detect the scout flag, pull the
        //    Scoutmaster component off the same GameObject.
        try
        {
            // Reached only when the registry gave no scout or threw.
            List<Character> characters = Character.AllCharacters;
            if (characters != null)
            {
                for (int i = 0; i < characters.Count; i++)
                {
                    Character ch = characters[i];
                    if (ch == null) continue;

                    bool isScout = false;
                    // The data flag is checked before the case-insensitive name match, and either
                    // one marks the character as the scout.
                    if (ch.data != null && ch.data.isScoutmaster)
                        isScout = true;
                    // The name test skips characters whose data is null, so a character is still
                    // recognised when only its object name marks it.
                    if (!isScout
                        && ch.gameObject.name.IndexOf("Scoutmaster", StringComparison.OrdinalIgnoreCase) >= 0)
                        isScout = true;

                    if (!isScout) continue;

                    // present stays true even if this character has no component, and the loop
                    // keeps going in case a later scout does have one.
                    present = true;
                    var scoutComp = ch.GetComponent<Scoutmaster>();
                    // The first scout character that has a Scoutmaster component is returned.
                    if (scoutComp != null) return scoutComp;
                    // Scout exists but the component is missing; still report it as present.
                }
            }
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 从 Character.AllCharacters 查找领队失败", ex); }

        return null;
    }

    /// <summary>
    /// Read the Scoutmaster's current chase target across reflection-visible
    /// accessors. The answer is cached after the first resolution. When nothing
    /// is resolvable we fall back to the direct property.
    /// </summary>
    private static Character? ReadScoutTarget(Scoutmaster scout)
    {
        // At most one accessor is set by the probe, so the order of checks below only picks which
        // one is set; with none set, the compiled property is used.
        ResolveTargetAccessor();

        try
        {
            object? val = null;
            // Any reflection call that throws is logged once and read as no target for this poll.
            if (_targetMethod != null)
                val = _targetMethod.Invoke(scout, null);
            else if (_targetProperty != null)
                val = _targetProperty.GetValue(scout, null);
            else if (_targetField != null)
                val = _targetField.GetValue(scout);
            else
                val = scout.currentTarget;

            Character? c = val as Character;
            // Uses Unity's overloaded null comparison, so a destroyed Character becomes a plain
            // null before the caller compares instance ids.
            return c != null ? c : null;
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 读取领队目标失败", ex); return null; }
    }

    private static void ResolveTargetAccessor()
    {
        // Resolution runs on the first target read only, whatever its outcome.
        if (_targetAccessorResolved) return;
        _targetAccessorResolved = true;

        try
        {
            Type t = typeof(Scoutmaster);
            // Instance members of either visibility are searched, including private backing
            // fields.
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            for (int i = 0; i < TargetPropertyNames.Length; i++)
            {
                PropertyInfo p = t.GetProperty(TargetPropertyNames[i], Flags);
                // A property must be readable, not an indexer, and typed as Character or a
                // subclass; for example, an object-typed "target" property is skipped and the
                // probe goes on.
                if (p != null && p.CanRead && p.GetIndexParameters().Length == 0
                    && typeof(Character).IsAssignableFrom(p.PropertyType))
                {
                    _targetProperty = p;
                    LogTargetAccessor("属性 " + p.Name);
                    return;
                }
            }

            for (int i = 0; i < TargetFieldNames.Length; i++)
            {
                // The null-forgiving operator only silences the compiler; the null check on the
                // next line still handles a field that was not found.
                FieldInfo f = t.GetField(TargetFieldNames[i], Flags)!;
                if (f != null && typeof(Character).IsAssignableFrom(f.FieldType))
                {
                    _targetField = f;
                    LogTargetAccessor("字段 " + f.Name);
                    return;
                }
            }

            for (int i = 0; i < TargetMethodNames.Length; i++)
            {
                // Only parameterless overloads are matched, through Type.EmptyTypes.
                MethodInfo m = t.GetMethod(TargetMethodNames[i], Flags, null, Type.EmptyTypes, null);
                if (m != null && typeof(Character).IsAssignableFrom(m.ReturnType))
                {
                    _targetMethod = m;
                    LogTargetAccessor("方法 " + m.Name + "()");
                    return;
                }
            }

            // Logged once through LogTargetAccessor when no candidate matched.
            LogTargetAccessor("未找到, 使用直接属性 scout.currentTarget");
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 解析领队目标字段失败", ex); }
    }

    private static void LogTargetAccessor(string detail)
    {
        // Logs the chosen accessor only once per process, since the flag is never cleared.
        if (_targetAccessorLogged) return;
        _targetAccessorLogged = true;
        Plugin.Log?.LogInfo("[特殊事件] 领队目标读取方式: " + detail);
    }

    private static void PollGems()
    {
        // A null list makes polling skip gems entirely, and the message below is logged only once.
        List<Item> items = Item.ALL_ITEMS;
        if (items == null)
        {
            if (!_gemSourceLogged)
            {
                _gemSourceLogged = true;
                Plugin.Log?.LogInfo("[特殊事件] 未找到宝石状态源(Item.ALL_ITEMS 为空), 仅依赖 GlobalEvents.OnGemActivated。");
            }
            return;
        }

        // Cleared at the start of each pass, so after the loop it holds exactly the gem ids
        // present now.
        _gemsSeen.Clear();

        for (int i = 0; i < items.Count; i++)
        {
            Item it = items[i];
            if (it == null) continue;

            // Items count as gems only when one of their components is an AmuletBase; other items
            // never enter _gems.
            Peak.AmuletBase amulet = FindAmulet(it);
            if (amulet == null) continue;

            // The instance id is the key, so a respawned gem with a new id starts as first-seen.
            int id = it.GetInstanceID();
            _gemsSeen.Add(id);

            bool active = ReadGemActive(it);
            Color color = ReadGemColor(it, amulet);
            Character? holder = it.holderCharacter;

            GemState state;
            // A first-seen gem sets its baseline without an edge; an inactive gem is recorded
            // silently.
            if (!_gems.TryGetValue(id, out state))
            {
                state = new GemState();
                state.Active = active;
                _gems[id] = state;

                // First observed state. Only active gems carry meaning.
                bool suppressed = active && (Time.unscaledTime - _lastGemCallbackTime) < GemDedupeSeconds;
                // A gem already active on first sight emits an activation unless a callback fired
                // less than 2 seconds ago.
                if (active && !suppressed)
                    Emit(DescribeGem("宝石激活", color, holder), GemDedupeSeconds, "gem-state:" + id);
                continue;
            }

            // Only a change against the stored state emits, and the stored state is updated even
            // when the label is suppressed, so the same edge is not reported on the next poll.
            if (state.Active != active)
            {
                state.Active = active;

                // Suppress a duplicate of a just-fired callback so one physical
                // event does not write two markers.
                bool suppressed = active
                    && (Time.unscaledTime - _lastGemCallbackTime) < GemDedupeSeconds;
                // Deactivation is never suppressed; activation is suppressed when a callback came
                // within 2 s, e.g. a callback at t=100 and a poll at t=101.2 gives 1.2 < 2.
                if (!suppressed)
                    Emit(active ? DescribeGem("宝石激活", color, holder) : DescribeGem("宝石关闭", color, holder),
                        GemDedupeSeconds, "gem-state:" + id);
            }
        }

        // Forget gems that disappeared (destroyed, respawned) so recycled instance ids
        // do not inherit stale state.
        if (_gems.Count > _gemsSeen.Count)
        {
            // Runs only when some tracked id was not seen this pass, which is the case whenever
            // _gems has more keys than _gemsSeen.
            _gemPrune.Clear();
            foreach (KeyValuePair<int, GemState> kv in _gems)
            {
                if (!_gemsSeen.Contains(kv.Key)) _gemPrune.Add(kv.Key);
            }
            for (int i = 0; i < _gemPrune.Count; i++)
                _gems.Remove(_gemPrune[i]);
        }
    }

    /// <summary>
    /// Find the gem's amulet behaviour by walking item.itemComponents.
    /// </summary>
    private static Peak.AmuletBase FindAmulet(Item item)
    {
        try
        {
            // The first AmuletBase among the components is used; a null array or a throw yields
            // null and the item is skipped.
            ItemComponent[] comps = item.itemComponents;
            if (comps != null)
            {
                for (int i = 0; i < comps.Length; i++)
                {
                    Peak.AmuletBase a = comps[i] as Peak.AmuletBase;
                    if (a != null) return a;
                }
            }
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 读取物品组件失败", ex); }

        return null;
    }

    private static bool ReadGemActive(Item item)
    {
        try
        {
            // Reads the item's PowerEnabled bool entry; a missing data object or entry reads as
            // inactive.
            if (item.data != null
                && item.data.TryGetDataEntry<BoolItemData>(DataEntryKey.PowerEnabled, out BoolItemData? entry)
                && entry != null)
            {
                return entry.Value;
            }
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 读取宝石 PowerEnabled 失败", ex); }

        // Returns false on any failure, so a read error looks the same as a gem that is switched
        // off.
        return false;
    }

    private static Color ReadGemColor(Item item, Peak.AmuletBase amulet)
    {
        // Prefer the item's color data entry and fall back to the component's UI color.
        try
        {
            // The item's stored Color entry takes priority over the amulet's UI colour.
            if (item != null && item.data != null
                && item.data.TryGetDataEntry<ColorItemData>(DataEntryKey.Color, out ColorItemData? entry)
                && entry != null)
            {
                return entry.Value;
            }
        }
        catch (Exception ex) { LogErrorOnce("[特殊事件] 读取宝石颜色失败", ex); }

        // White is the last resort when there is neither a colour entry nor an amulet.
        if (amulet != null) return amulet.UIColor;
        return Color.white;
    }

    /// <summary>
    /// Subscribed as GemHandler through EnsureGemHook; its body is empty, so nothing here updates
    /// _lastGemCallbackTime.
    /// </summary>
    private static void HandleGemActivated(bool activated, Color color)
    {
        // Polling already covers the state change, so an extra event marker is avoided.
    }

    /// <summary>
    /// Subscribe only when this observer is active and a recording has started.
    /// </summary>
    private static void EnsureGemHook()
    {
        try
        {
            // The delegate field is read on every poll, because other code may replace or clear it
            // at any time.
            Action<bool, Color>? current = GlobalEvents.OnGemActivated;
            // If the field still holds the same reference recorded at the last check, the handler
            // is taken to be attached already.
            if (_gemHookObserved && ReferenceEquals(current, _observedGemHook)) return;
            _gemHookObserved = true;
            _observedGemHook = current;

            // An empty event field takes the handler directly, and the stored reference is read
            // back so the next check matches.
            if (current == null)
            {
                GlobalEvents.OnGemActivated = GemHandler;
                _observedGemHook = GlobalEvents.OnGemActivated;
                return;
            }

            // Walks the invocation list so the handler is never added twice when someone else has
            // already combined it in.
            Delegate[] list = current.GetInvocationList();
            for (int i = 0; i < list.Length; i++)
            {
                if (ReferenceEquals(list[i], (Delegate)GemHandler)) return;
            }

            // The combined delegate is a new object, so it is stored as the observed value to keep
            // the fast path working.
            GlobalEvents.OnGemActivated = (Action<bool, Color>)Delegate.Combine(current, GemHandler);
            _observedGemHook = GlobalEvents.OnGemActivated;
        }
        catch (Exception ex)
        {
            if (!_gemHookErrorLogged)
            {
                _gemHookErrorLogged = true;
                Plugin.Log?.LogWarning("[特殊事件] 订阅 GlobalEvents.OnGemActivated 失败: " + ex.Message);
            }
        }
    }

    private static void RemoveGemHook()
    {
        try
        {
            // Reads the field once, so the list search and the removal both work on the same
            // delegate.
            Action<bool, Color>? current = GlobalEvents.OnGemActivated;
            if (current == null) return;

            Delegate[] list = current.GetInvocationList();
            bool found = false;
            for (int i = 0; i < list.Length; i++)
            {
                if (ReferenceEquals(list[i], (Delegate)GemHandler))
                {
                    found = true;
                    break;
                }
            }
            // Removal only happens when the cached GemHandler is actually in the list.
            if (found)
                GlobalEvents.OnGemActivated = (Action<bool, Color>)Delegate.Remove(current, GemHandler);

            // Clearing the observed state forces the next EnsureGemHook to inspect the field again
            // instead of trusting a stale reference.
            _observedGemHook = null;
            _gemHookObserved = false;
        }
        catch (Exception ex)
        {
            LogErrorOnce("[特殊事件] 退订 GlobalEvents.OnGemActivated 失败", ex);
        }
    }

    // ---------------------------------------------------------------
    // Emission
    // ---------------------------------------------------------------
    /// <summary>
    /// Automatic markers are switched off, so this writes nothing.
    /// </summary>
    private static void Emit(string label, float dedupeSeconds, string dedupeKey)
    {
    }

    /// <summary>
    /// A label is written only when a recorder is set, no replay is running and the shortened label
    /// is non-empty; the counter goes up only after AddSpecialMarker returns without throwing.
    /// </summary>
    private static void EmitNow(string label)
    {
        try
        {
            PeakRecorder? r = _recorder;
            if (r == null) return;
            // Markers are not written while PeakRecorder reports a replay in progress.
            if (PeakRecorder.ReplayActive) return;

            string text = Shorten(label);
            if (string.IsNullOrEmpty(text)) return;

            r.AddSpecialMarker(text);
            // This count feeds the summary line that End logs.
            _emitted++;
        }
        catch (Exception ex)
        {
            LogErrorOnce("[特殊事件] 写入标记失败", ex);
        }
    }

    // ---------------------------------------------------------------
    // Label construction
    // ---------------------------------------------------------------
    private static string DescribeGem(string prefix, Color color, Character? holder)
    {
        // Builds prefix, colour word and holder name separated by spaces; with no holder the name
        // part is left out, and the result is cut to 40 characters.
        string label = prefix + " " + DescribeColor(color);
        string who = CharacterName(holder);
        if (!string.IsNullOrEmpty(who)) label += " " + who;
        return Shorten(label);
    }

    private static string DescribeColor(Color color)
    {
        try
        {
            // Nearly transparent colours, with alpha under 0.15, get the colourless word before
            // any hue is worked out.
            if (color.a < 0.15f) return "无色";

            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);

            // Achromatic gate first: low saturation wins over any hue.
            if (s < 0.25f)
            {
                // Within the low-saturation branch, value splits dark, grey and light: v 0.1 gives
                // the dark word and v 0.9 the light one.
                if (v < 0.2f) return "黑";
                if (v > 0.85f) return "白";
                return "灰";
            }

            // Hue goes from 0–1 to degrees, and red wraps around both ends: 350 and 10 degrees
            // both give red.
            float deg = h * 360f;
            if (deg < 15f || deg >= 345f) return "红";
            if (deg < 40f) return "橙";
            if (deg < 68f) return "黄";
            if (deg < 160f) return "绿";
            if (deg < 195f) return "青";
            if (deg < 255f) return "蓝";
            if (deg < 290f) return "紫";
            return "粉";
        }
        catch
        {
            // If the conversion throws, an uppercase hex RGB string is built from truncated
            // channels, e.g. (1, 0.5, 0) gives #FF7F00.
            return $"#{(int)(color.r * 255f):X2}{(int)(color.g * 255f):X2}{(int)(color.b * 255f):X2}";
        }
    }

    private static string CharacterName(Character? character)
    {
        try
        {
            // A null character, or any exception below, gives an empty string, which callers treat
            // as no name.
            if (character == null) return "";
            string name = character.characterName;
            if (string.IsNullOrEmpty(name))
                name = character.gameObject.name;
            if (string.IsNullOrEmpty(name)) return "";

            // Falls back to the GameObject name when characterName is empty.
            name = name.Trim();

            // Strip a common "Character [host:xxxx]" decoration if the game uses it.
            if (name.StartsWith("Character [", StringComparison.Ordinal))
            {
                // Example: "Character [abc:7]" has its closing bracket at index 16, so characters
                // 11 to 15 give "abc:7".
                int close = name.LastIndexOf(']');
                // The offset 11 is the length of "Character [", and close must come after it, so
                // an empty "Character []" is left whole.
                if (close > 11) name = name.Substring(11, close - 11);
                // Cuts at the last colon, turning "abc:7" into "abc"; a colon at index 0 is kept.
                int colon = name.LastIndexOf(':');
                if (colon > 0) name = name.Substring(0, colon);
            }

            return name.Trim();
        }
        catch
        {
            return "";
        }
    }

    private static string Shorten(string label)
    {
        // Null becomes empty, and line breaks become spaces so each label stays on one line.
        string s = (label ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The cut is by UTF-16 code units, so a longer label keeps its first 40 characters with no
        // ellipsis.
        if (s.Length > MaxLabelLength) s = s.Substring(0, MaxLabelLength);
        return s;
    }

    private static void LogErrorOnce(string context, Exception ex)
    {
        // One flag covers every context and is never reset, so only the first error in the process
        // is logged and later failures pass silently.
        if (_errorLogged) return;
        _errorLogged = true;
        Plugin.Log?.LogWarning(context + ": " + (ex != null ? ex.Message : "unknown"));
    }
}
