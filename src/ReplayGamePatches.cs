/*
 * Harmony patches that adapt game behaviour during replay, plus PatchRegistry, the list of patch
 * classes Plugin applies. Most patches test PeakRecorder.ReplayActive. Some prefixes return false
 * to skip the game method during replay. Others briefly set Character.localCharacter to the
 * watched character so that code written for the local player runs for that character, then set it
 * back in the postfix. The StaminaBar postfix draws percentage numbers on the bars during replay
 * and hides them otherwise.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Photon.Realtime;

namespace PeakRecord
{
    // ==============================================================================
    // Patches
    // ==============================================================================

    [HarmonyPatch(typeof(StaminaBar), "Update")]
    static class Patch_StaminaBarNumbers
    {
        /// <summary>
        /// One label per key, created on first use and reused every frame afterwards. Static, so
        /// labels persist across calls.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, TextMeshProUGUI> BarTexts =
            new System.Collections.Generic.Dictionary<string, TextMeshProUGUI>();

        static TextMeshProUGUI _text;
        static StaminaBar _owner;

        [HarmonyPostfix]
        static void Postfix(StaminaBar __instance)
        {
            try
            {
                // Outside replay the labels are hidden but kept, so they reappear when replay
                // starts again.
                if (!PeakRecorder.ReplayActive)
                {
                    HideAllBarTexts();
                    return;
                }

                Character observed = Character.observedCharacter;
                if (observed == null || observed.data == null || __instance == null || __instance.fullBar == null)
                    return;

                // At least 1 so the width ratios below never divide by zero.
                float full = Mathf.Max(1f, __instance.fullBar.sizeDelta.x);

                // Stamina is clamped to 0 to 1 and scaled. For example, 0.734 becomes 73.4, which
                // is shown as "73".
                SetBarText(__instance.staminaBar, __instance.staminaBar.name,
                    Mathf.Clamp01(observed.data.currentStamina) * 100f);

                // Extra stamina has no direct value here, so it is taken from bar width. A width
                // of 50 on a full bar of 200 gives 25.
                float extraWidth = __instance.extraBarStamina == null ? 0f : __instance.extraBarStamina.sizeDelta.x;
                SetBarText(__instance.extraBarStamina, "ExtraStamina",
                    Mathf.Clamp01(extraWidth / full) * 100f);

                if (__instance.afflictions != null)
                {
                    for (int i = 0; i < __instance.afflictions.Length; i++)
                    {
                        BarAffliction affliction = __instance.afflictions[i];
                        if (affliction == null) continue;

                        float value;
                        if (affliction.isPetrify)
                        {
                            // Petrify is divided by 100 before clamping. For example, 40 gives
                            // 0.4, which is shown as "40".
                            value = Mathf.Clamp01(observed.data.petrifyAmount / 100f);
                        }
                        else if (observed.refs != null && observed.refs.afflictions != null)
                        {
                            value = Mathf.Clamp01(observed.refs.afflictions.GetCurrentStatus(affliction.afflictionType));
                        }
                        else
                        {
                            // Used when the character has no afflictions reference, falling back
                            // to the segment's width relative to the full bar.
                            value = Mathf.Clamp01(affliction.size / full);
                        }

                        SetBarText(affliction.rtf, affliction.gameObject.name, value * 100f);
                    }
                }
            }
            catch
            {
            }
        }

        // 不在回放时把所有数字藏起来, 直到下一次进入回放才恢复.
        static void HideAllBarTexts()
        {
            try
            {
                foreach (System.Collections.Generic.KeyValuePair<string, TextMeshProUGUI> kv in BarTexts)
                {
                    // Only deactivates the labels. The objects stay in the cache for reuse.
                    if (kv.Value != null && kv.Value.gameObject.activeSelf)
                        kv.Value.gameObject.SetActive(false);
                }
            }
            catch
            {
            }
        }

        static void SetBarText(RectTransform bar, string key, float value)
        {
            try
            {
                if (bar == null || string.IsNullOrEmpty(key))
                    return;

                TextMeshProUGUI text;
                // Also recreates the label when the cached one has been destroyed, because a
                // destroyed Unity object compares equal to null.
                if (!BarTexts.TryGetValue(key, out text) || text == null)
                {
                    GameObject textObject = new GameObject("PeakRecord_BarText");
                    // worldPositionStays is false, so the anchors set below are measured against
                    // the bar itself.
                    textObject.transform.SetParent(bar, false);
                    text = textObject.AddComponent<TextMeshProUGUI>();
                    text.fontSize = 16f;
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 7f;
                    text.fontSizeMax = 16f;
                    text.alignment = TextAlignmentOptions.Center;
                    text.raycastTarget = false;

                    RectTransform rect = text.rectTransform;
                    // Anchors stretch the label across the bar's full width, 16 units tall and
                    // vertically centred.
                    rect.anchorMin = new Vector2(0f, 0.5f);
                    rect.anchorMax = new Vector2(1f, 0.5f);
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = new Vector2(0f, 16f);

                    BarTexts[key] = text;
                }

                string formatted = Mathf.RoundToInt(value).ToString();

                // Values below 0.5 hide the label, so empty bars show no number.
                bool shouldShow = value >= 0.5f;
                if (text.gameObject.activeSelf != shouldShow)
                    text.gameObject.SetActive(shouldShow);

                // The text is only written while visible. A hidden label keeps its last number
                // until shown again.
                if (shouldShow)
                    text.text = formatted;
            }
            catch
            {
            }
        }
    }

    // 回放期间跳过幽灵球生成器的 Update 与 ForceSpawnGhost.
    [HarmonyPatch(typeof(Peak.GhostBallSpawner), "Update")]
    static class Patch_GhostBallSpawnerUpdate
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Returning false skips the original Update during replay.
            return !PeakRecorder.ReplayActive;
        }

        /// <summary>
        /// The method-level HarmonyPatch points this second prefix in the same class at
        /// ForceSpawnGhost.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Peak.GhostBallSpawner), "ForceSpawnGhost")]
        static bool ForceSpawnGhostPrefix()
        {
            return !PeakRecorder.ReplayActive;
        }
    }

    // 回放的第一人称视角下, 临时把 Character.localCharacter 换成当前观察的角色,
    // 让 HideTheBody.Update 按被观察者工作; Postfix 里换回.
    [HarmonyPatch(typeof(HideTheBody), "Update")]
    static class Patch_HideTheBodyObserved
    {
        /// <summary>
        /// A separate flag is needed because the saved original can itself be null, so __state
        /// alone cannot show whether a swap happened.
        /// </summary>
        static bool _swapped;

        [HarmonyPrefix]
        static void Prefix(out Character __state)
        {
            __state = null;
            // Reset on every call so that a skipped swap never leads to a restore in the postfix.
            _swapped = false;

            if (!PeakRecorder.ReplayActive)
                return;

            if (ReplayCameraController.Mode != ReplayCameraController.ViewMode.FirstPerson)
                return;

            Character observed = ReplayCameraController.Watched;
            // No swap is needed when the watched character is already the local one.
            if (observed == null || Character.localCharacter == observed)
                return;

            __state = Character.localCharacter;
            Character.localCharacter = observed;
            _swapped = true;
        }

        [HarmonyPostfix]
        static void Postfix(Character __state)
        {
            if (!_swapped)
                return;

            _swapped = false;
            // Restores the original even if it was null.
            Character.localCharacter = __state;
        }
    }

    // 回放期间临时把 Character.localCharacter 换成 Character.observedCharacter,
    // 让状态特效按被观察的角色更新; Postfix 里换回.
    [HarmonyPatch(typeof(StatusEmitter), "Update")]
    static class Patch_StatusEmitterObserved
    {
        /// <summary>
        /// Carries the original and the swap flag per call through Harmony's __state, so no static
        /// field is needed.
        /// </summary>
        struct LocalSwapState
        {
            public Character Original;
            public bool Swapped;
        }

        [HarmonyPrefix]
        static void Prefix(out LocalSwapState __state)
        {
            __state = new LocalSwapState();
            try
            {
                if (!PeakRecorder.ReplayActive) return;
                Character watched = Character.observedCharacter;
                if (watched == null || watched == Character.localCharacter) return;
                // The swap is skipped unless the watched character has afflictions, so the emitter
                // never runs for a character missing them.
                if (watched.refs == null || watched.refs.afflictions == null) return;

                __state = new LocalSwapState
                {
                    Original = Character.localCharacter,
                    Swapped = true
                };
                Character.localCharacter = watched;
            }
            catch
            {
            }
        }

        [HarmonyPostfix]
        static void Postfix(LocalSwapState __state)
        {
            try
            {
                if (__state.Swapped)
                    Character.localCharacter = __state.Original;
            }
            catch
            {
            }
        }
    }

    // 回放的第一人称视角下, 在 CharacterBackpackHandler.LateUpdate 之后把被观察角色
    // 自己的背包/腰包/喷气背包/火箭背包视图关掉.
    [HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate")]
    static class Patch_BackpackViewObserved
    {
        [HarmonyPostfix]
        static void Postfix(CharacterBackpackHandler __instance)
        {
            if (!PeakRecorder.ReplayActive || __instance == null)
                return;

            if (ReplayCameraController.Mode != ReplayCameraController.ViewMode.FirstPerson)
                return;

            Character watched = ReplayCameraController.Watched;
            // Only the handler belonging to the watched character is changed. Other characters'
            // packs stay visible.
            if (watched == null || __instance.character != watched)
                return;

            // Runs after LateUpdate, so these calls override whatever the original set this frame.
            try
            {
                if (__instance.backpackVisuals != null)
                    __instance.backpackVisuals.SetViewActive(false);
                if (__instance.fannypackVisuals != null)
                    __instance.fannypackVisuals.SetViewActive(false);
                if (__instance.jetpackVisuals != null)
                    __instance.jetpackVisuals.SetViewActive(false);
                if (__instance.rocketpackVisuals != null)
                    __instance.rocketpackVisuals.SetViewActive(false);
            }
            catch
            {
            }
        }
    }

    // 回放期间跳过 NetworkConnector.OnDisconnected.
    [HarmonyPatch(typeof(NetworkConnector), "OnDisconnected")]
    static class Patch_ReplayDisableDisconnectedModal
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Skips the game's disconnect handling during replay.
            return !PeakRecorder.ReplayActive;
        }
    }

    // 回放期间跳过 MainMenuPageHandler.Update.
    [HarmonyPatch(typeof(MainMenuPageHandler), "Update")]
    static class Patch_ReplaySkipMainMenuDisconnected
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Skips the main menu page update for the whole replay.
            return !PeakRecorder.ReplayActive;
        }
    }

    public static class PatchRegistry
    {
        /// <summary>
        /// Plugin.Awake patches each entry one by one through CreateClassProcessor, so a patch
        /// class not listed here is never applied.
        /// </summary>
        public static readonly Type[] PatchTypes = new Type[]
        {
            typeof(Patch_RunManagerStartRun),
            typeof(Patch_RunManagerEndGame),
            typeof(Patch_ReplaySkipQuicksaveSave),
            typeof(Patch_ReplaySkipQuicksaveDestroy),
            typeof(Patch_ReplaySkipQuicksaveToast),
            typeof(Patch_ReplaySkipCharacterEndGame),
            typeof(Patch_MapHandlerInitializeMap),
            typeof(Patch_VoiceOnAudioFilterRead),
            typeof(Patch_LocalMicWrapperRead),
            typeof(Patch_LocalMicPusherPush),
            typeof(Patch_LocalMicWrapperPusherFilterRead),
            typeof(Patch_ReplayMuteLandImpactAudio),
            typeof(Patch_ReplayMuteFallAudio),
            typeof(Patch_ReplayMassAfflictionTarget),
            typeof(Patch_ReplayAfflictionLifetime),
            typeof(Patch_ItemConsume),
            typeof(Patch_CampfireLight),
            typeof(Patch_CampfireExtinguish),
            typeof(Patch_CarryStart),
            typeof(Patch_ItemPickup),
            typeof(Patch_ItemDropRpc),
            typeof(Patch_ItemThrown),
            typeof(Patch_ItemCooking),
            typeof(Patch_LuggageOpened),
            typeof(Patch_BackpackStore),
            typeof(Patch_BackpackStoreHandler),
            typeof(Patch_PlayerPing),
            typeof(Patch_PhotonInstantiate),
            typeof(Patch_ObjectInstantiatePositional),
            typeof(Patch_PhotonViewRpc),
            typeof(Patch_PhotonViewRpcTargeted),
            typeof(Patch_PhotonNetworkExecuteRpc),
            typeof(Patch_PhotonViewSerializeView),
            typeof(Patch_PhotonViewDeserializeView),
            typeof(Patch_PhotonNetworkRaiseEventInternal),
            typeof(Patch_LoadBalancingClientOnEvent),
            typeof(Patch_PhotonNetworkIsMasterClient),
            typeof(Patch_PlayerShaderParamsUpdate),
            typeof(Patch_StaminaBarNumbers),
            typeof(Patch_GhostBallSpawnerUpdate),
            typeof(Patch_HideTheBodyObserved),
            typeof(Patch_BackpackViewObserved),
            typeof(Patch_StatusEmitterObserved),
            typeof(Patch_GuiManagerUpdatePaused),
            typeof(Patch_PauseMenuHandlerOnEnable),
            typeof(Patch_PauseMenuQuit),
            typeof(Patch_ReplayBlockNewPlayerSpawn),
            typeof(Patch_ReplayBlockMiniRunSpawn),
            typeof(Patch_ReplayBlockReconnectSpawn),
            typeof(Patch_ReplayBlockSpawnMyPlayerCharacter),
            typeof(Patch_GuiManagerUpdateWindowStatus),
            typeof(Patch_GuiManagerUpdateReticle),
            typeof(Patch_InteractionLateUpdate),
            typeof(Patch_ModalOpen),
            typeof(Patch_ReplayDisableDisconnectedModal),
            typeof(Patch_ReplaySkipMainMenuDisconnected),
            typeof(Patch_PlayerSyncInventoryRpcForce),
            typeof(Patch_GuiManagerUpdateSpectate),
            typeof(Patch_AchievementAddToRunBasedInt),
            typeof(Patch_AchievementGetRunBasedInt),
            typeof(Patch_PointPingerReceivePoint),
            typeof(Patch_IsLookedAtThrottle),
            typeof(Patch_DynamicBoneDistantDisable),
            typeof(Patch_ReplayRagdollLod),
            typeof(Perf_GenericOptimizerUpdateOptimization),
            typeof(Perf_ItemOptimizationManagerUpdate),
            typeof(Perf_CharacterUpdate),
            typeof(Perf_CharacterMovementUpdate),
            typeof(Perf_CharacterAnimationsUpdate),
            typeof(Perf_CharacterAfflictionsUpdate),
            typeof(Perf_CharacterStatsUpdate),
            typeof(Perf_CharacterVoiceHandlerUpdate),
            typeof(Perf_CharacterGrabbingUpdate),
            typeof(Perf_CharacterCustomizationUpdate),
            typeof(Perf_CharacterSyncerUpdate),
            typeof(Perf_CharacterSyncerFixedUpdate),
            typeof(Perf_ItemPhysicsSyncerFixedUpdate),
            typeof(Perf_HideTheBodyUpdate),
            typeof(Perf_CharacterBackpackHandlerLateUpdate),
            typeof(Perf_StaminaBarUpdate),
            typeof(Perf_ReplayViewUpdate),
            typeof(Perf_ReplayViewLateUpdate),
        };
    }
}
