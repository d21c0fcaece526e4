/*
 * Finds an operating-system font that can draw Chinese and applies it to the mod's menu, and
 * builds the menu window. For TextMeshPro text, candidate family names are resolved against the
 * installed font list and turned into font assets. An asset is kept only if it holds every
 * character in CjkProbeChars. For the IMGUI HUD, a dynamic OS font is checked the same way and
 * cached once. AdoptGameFont picks the working asset in _font, attaches _cjkFont as a fallback and
 * pushes the font onto every text under _root. BuildWindow lays out the panel under _root, so
 * _root and _canvas must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace PeakRecord;

public static partial class RecordUI
{
    /// <summary>
    /// Builds the family list in three passes. First come exact or prefix matches of
    /// CjkFontCandidates against installed names. Next come installed names that look Chinese,
    /// until the list holds 24. Last come the raw candidate names, until it holds 28, even though
    /// those may not be installed. Each family is tried with three styles in order. The first asset
    /// that passes validation is returned, and null is returned when none passes.
    /// </summary>
    private static TMP_FontAsset? CreateCjkFontAssetFromFamilies()
    {
        string[] installed = SafeGetInstalledFontNames();
        var families = new List<string>();
        for (int i = 0; i < CjkFontCandidates.Length; i++)
        {
            string real = FindInstalledFontName(installed, CjkFontCandidates[i]);
            if (!string.IsNullOrEmpty(real) && !families.Contains(real)) families.Add(real);
        }
        // The 24 cap applies to the list as a whole, so if the candidate pass alone yields 24
        // names, no installed names are added here.
        for (int i = 0; i < installed.Length && families.Count < 24; i++)
        {
            string name = installed[i];
            if (string.IsNullOrEmpty(name)) continue;
            if (!NameLooksLikeCjk(name)) continue;
            if (!families.Contains(name)) families.Add(name);
        }
        // These names are added whether or not they were found installed, so creation for them may
        // throw or produce an asset without Chinese glyphs. Both outcomes are handled below.
        for (int i = 0; i < CjkFontCandidates.Length && families.Count < 28; i++)
        {
            if (!families.Contains(CjkFontCandidates[i])) families.Add(CjkFontCandidates[i]);
        }

        Plugin.Log?.LogInfo($"系统字体枚举: {installed.Length} 个; 中文字体族候选: {families.Count} 个。");

        string[] styles = { "Regular", "Normal", "Bold" };
        for (int i = 0; i < families.Count; i++)
        {
            for (int s = 0; s < styles.Length; s++)
            {
                TMP_FontAsset? asset = null;
                try
                {
                    // 90 is the sampling point size of the generated atlas. Creation is wrapped
                    // because an unknown family or style can throw, and the loop must move on to
                    // the next style.
                    asset = TMP_FontAsset.CreateFontAsset(families[i], styles[s], 90);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"按字体族创建失败 {families[i]} {styles[s]}: {ex.Message}");
                }

                if (asset == null) continue;
                if (ValidateCreatedCjkFont(asset, families[i] + " " + styles[s]))
                {
                    Plugin.Log?.LogInfo($"中文字体: 系统字体族 {families[i]} ({styles[s]}) 可用。");
                    return asset;
                }
                // A rejected asset is destroyed so failed attempts across up to 28 × 3 tries do
                // not pile up in memory.
                try { UnityEngine.Object.Destroy(asset); } catch { }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty array, never null, on a null result or an exception, so callers can loop
    /// and read Length without checks.
    /// </summary>
    private static string[] SafeGetInstalledFontNames()
    {
        try
        {
            string[]? list = Font.GetOSInstalledFontNames();
            if (list != null) return list;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"枚举系统字体失败: {ex.Message}");
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// An asset passes only when every probe character is present in the asset itself, with
    /// fallbacks ignored. DontUnloadUnusedAsset keeps a runtime-created asset from being removed by
    /// an unused-asset sweep. A failure while renaming or flagging is ignored and still counts as
    /// valid.
    /// </summary>
    private static bool ValidateCreatedCjkFont(TMP_FontAsset asset, string source)
    {
        if (asset == null) return false;
        if (!HasChineseGlyphs(asset))
        {
            Plugin.Log?.LogWarning($"字体 {source} 不覆盖简体中文，已丢弃。");
            return false;
        }
        try
        {
            asset.name = $"PeakRecord CJK ({source})";
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Lowercases the name and returns true on the first hint that is a substring. Short hints such
    /// as "sc" and "cjk" also match unrelated names that contain those letters. This only widens
    /// the candidate list, because glyph validation makes the final decision. The Chinese hints are
    /// not changed by ToLowerInvariant.
    /// </summary>
    private static bool NameLooksLikeCjk(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        string lower = name.ToLowerInvariant();
        string[] hints =
        {
            "yahei", "ya hei", "simhei", "simsun", "dengxian", "deng xian",
            "jhenghei", "noto sans sc", "noto sans cjk", "source han",
            "sarasa", "arial unicode", "heiti", "songti", "kaiti", "fangsong",
            "pingfang", "malgun", "gulim", "sc", "cjk", "chinese", "simplified",
            "黑体", "宋体", "楷体", "仿宋", "等线", "雅黑", "思源", "苹方", "文泉驿", "方正", "华文"
        };
        for (int i = 0; i < hints.Length; i++)
            if (lower.Contains(hints[i])) return true;
        return false;
    }

    /// <summary>
    /// Produces a diagnostic suffix with a leading space, meant to be appended to another log
    /// message. It lists at most 8 names that look Chinese. It returns an empty string if
    /// enumeration throws.
    /// </summary>
    private static string DescribeInstalledCjkSample()
    {
        try
        {
            string[]? list = Font.GetOSInstalledFontNames();
            if (list == null || list.Length == 0) return " (系统字体枚举为空)";
            var sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < list.Length && count < 8; i++)
            {
                if (!NameLooksLikeCjk(list[i])) continue;
                if (count > 0) sb.Append(", ");
                sb.Append(list[i]);
                count++;
            }
            return $" 系统字体 {list.Length} 个{(count > 0 ? "，疑似中文字体: " + sb : "")}";
        }
        catch { return ""; }
    }

    /// <summary>
    /// _imGuiFontTried is set before any work, so the search runs at most once per session. After a
    /// failed search every later call returns null at once instead of scanning fonts again.
    /// </summary>
    internal static Font? GetImGuiCjkFont()
    {
        if (_imGuiFont != null || _imGuiFontTried) return _imGuiFont;
        _imGuiFontTried = true;
        try
        {
            string[] installed = SafeGetInstalledFontNames();
            var families = new List<string>();
            // Unlike the TMP path, a candidate that is not installed is inserted at its own
            // position in this same pass, which keeps the candidate order for the creation loop.
            for (int i = 0; i < CjkFontCandidates.Length; i++)
            {
                string real = FindInstalledFontName(installed, CjkFontCandidates[i]);
                if (!string.IsNullOrEmpty(real) && !families.Contains(real)) families.Add(real);
                else if (string.IsNullOrEmpty(real) && !families.Contains(CjkFontCandidates[i])) families.Add(CjkFontCandidates[i]);
            }
            for (int i = 0; i < installed.Length && families.Count < 24; i++)
            {
                if (NameLooksLikeCjk(installed[i]) && !families.Contains(installed[i])) families.Add(installed[i]);
            }

            for (int i = 0; i < families.Count; i++)
            {
                Font? font = null;
                // A created font is not accepted until FontSupportsChinese confirms the probe
                // characters. Creation failures and nulls simply move on to the next family.
                try { font = Font.CreateDynamicFontFromOSFont(families[i], 18); } catch { }
                if (font == null) continue;
                if (!FontSupportsChinese(font)) continue;
                _imGuiFont = font;
                Plugin.Log?.LogInfo($"HUD 中文字体: {families[i]}。");
                return _imGuiFont;
            }
            Plugin.Log?.LogInfo("HUD 中文字体: 没有系统字体通过中文校验，HUD 保持原字体。");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"创建 HUD 中文字体失败: {ex.Message}");
        }
        return _imGuiFont;
    }

    /// <summary>
    /// The probe characters are requested into the dynamic font texture at size 18 first, because
    /// GetCharacterInfo only reports characters already rendered there. Any one missing character,
    /// or any exception, makes the result false.
    /// </summary>
    private static bool FontSupportsChinese(Font font)
    {
        if (font == null) return false;
        try
        {
            string probe = new string(CjkProbeChars);
            font.RequestCharactersInTexture(probe, 18);
            for (int i = 0; i < CjkProbeChars.Length; i++)
            {
                CharacterInfo info;
                if (!font.GetCharacterInfo(CjkProbeChars[i], out info)) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Requires every probe character. includeFallbacks extends the lookup into the asset's
    /// fallback table. The final true lets a dynamic asset try to add a missing glyph on demand
    /// before answering. If CjkProbeChars were empty, the loop would pass and the result would be
    /// true.
    /// </summary>
    private static bool HasChineseGlyphs(TMP_FontAsset? asset, bool includeFallbacks = false)
    {
        if (asset == null) return false;
        try
        {
            for (int i = 0; i < CjkProbeChars.Length; i++)
            {
                if (!asset.HasCharacter(CjkProbeChars[i], includeFallbacks, true)) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a log label: the asset name, or a placeholder when unnamed, followed by a bracketed
    /// yes/no Chinese coverage flag. The flag carries an extra marker when fallbacks were counted.
    /// </summary>
    private static string DescribeFont(TMP_FontAsset? asset, bool includeFallbacks = false)
    {
        if (asset == null) return "(无)";
        string name = string.IsNullOrEmpty(asset.name) ? "(未命名)" : asset.name;
        return name + " [中文" + (includeFallbacks ? "+后备" : "") + "=" + (HasChineseGlyphs(asset, includeFallbacks) ? "是" : "否") + "]";
    }

    /// <summary>
    /// Does nothing until _fontChineseOk confirms the font can show Chinese. The true argument
    /// includes inactive objects, so hidden tabs and rows are converted too. The shared material is
    /// set along with the font so each text draws from this font's atlas material and not the one
    /// it had before. Any exception ends the whole pass silently.
    /// </summary>
    private static void ApplyFontToExistingTexts()
    {
        if (_root == null || _font == null || !_fontChineseOk) return;
        try
        {
            TMP_Text[] all = _root.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < all.Length; i++)
            {
                TMP_Text t = all[i];
                if (t == null) continue;
                if (t.font != _font) t.font = _font;
                if (_font.material != null && t.fontSharedMaterial != _font.material) t.fontSharedMaterial = _font.material;
                t.SetAllDirty();
            }
        }
        catch { }
    }

    /// <summary>
    /// Forces every text under _root to regenerate its mesh. It then counts the ones that still
    /// produce zero characters despite having non-empty text. Each text has its own try block, so
    /// one failing text does not stop the rest. Only the first 8 blank texts are logged in detail,
    /// and a single summary line gives the total.
    /// </summary>
    private static void RefreshAllTextMeshes()
    {
        if (_root == null) return;
        int blank = 0;
        try
        {
            TMP_Text[] all = _root.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < all.Length; i++)
            {
                TMP_Text t = all[i];
                if (t == null) continue;
                try
                {
                    t.SetAllDirty();
                    t.ForceMeshUpdate(true, true);
                    if (!string.IsNullOrEmpty(t.text) && t.textInfo != null && t.textInfo.characterCount == 0)
                    {
                        RectTransform rect = t.rectTransform;
                        Vector2 offset = rect.offsetMax;
                        // Moving offsetMax by 0.01 and restoring it raises a rect dimension change
                        // while leaving the final layout as it was. This is a second way to make
                        // the text rebuild before it is counted as blank.
                        rect.offsetMax = offset + new Vector2(0.01f, 0f);
                        rect.offsetMax = offset;
                        t.SetAllDirty();
                        t.ForceMeshUpdate(true, true);
                    }
                    if (!string.IsNullOrEmpty(t.text) && t.textInfo != null && t.textInfo.characterCount == 0)
                    {
                        blank++;
                        if (blank <= 8)
                        {
                            string mat = t.fontSharedMaterial == null ? "null" : t.fontSharedMaterial.name;
                            Plugin.Log?.LogWarning($"[字体诊断] 文本空白: \"{t.text}\" 字体={(t.font == null ? "null" : t.font.name)} 材质={mat} 尺寸={t.rectTransform.rect.size} 激活={t.gameObject.activeInHierarchy} 启用={t.enabled}");
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("刷新菜单文本失败: " + ex.Message);
        }
        if (blank > 0) Plugin.Log?.LogWarning($"[字体诊断] 菜单仍有 {blank} 个空白文本(已强制重建网格)。");
    }

    /// <summary>
    /// Two passes, so an exact case-insensitive match anywhere in the list wins over a prefix match
    /// earlier in the list. The prefix test requires a following space. For example, candidate
    /// "Foo" matches "Foo Bold" but not "Foobar". Returns an empty string when nothing matches or
    /// an input is empty.
    /// </summary>
    private static string FindInstalledFontName(string[] installed, string candidate)
    {
        if (installed == null || installed.Length == 0 || string.IsNullOrEmpty(candidate)) return "";
        for (int i = 0; i < installed.Length; i++)
        {
            string name = installed[i];
            if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase)) return name;
        }
        for (int i = 0; i < installed.Length; i++)
        {
            string name = installed[i];
            if (string.IsNullOrEmpty(name)) continue;
            if (name.StartsWith(candidate + " ", StringComparison.OrdinalIgnoreCase)) return name;
        }
        return "";
    }

    private static void AttachCjkFallbackToFont()
    {
        // Skipped when either font is missing or both are the same asset, so a font is never made
        // its own fallback.
        if (_cjkFont == null || _font == null || _font == _cjkFont) return;
        try
        {
            if (_font.fallbackFontAssetTable == null) _font.fallbackFontAssetTable = new List<TMP_FontAsset?>();
            while (_font.fallbackFontAssetTable.Count < 2) _font.fallbackFontAssetTable.Add(null);

            int existingIndex = -1;
            for (int i = 0; i < _font.fallbackFontAssetTable.Count; i++)
            {
                if (_font.fallbackFontAssetTable[i] == null) { existingIndex = i; break; }
            }

            // The CJK font goes into the first null slot. It is appended only when there is no
            // null slot and the table does not already hold it.
            if (existingIndex >= 0) _font.fallbackFontAssetTable[existingIndex] = _cjkFont;
            else if (!_font.fallbackFontAssetTable.Contains(_cjkFont)) _font.fallbackFontAssetTable.Add(_cjkFont);

            Plugin.Log?.LogInfo("已添加中文后备字体: " + DescribeFont(_cjkFont, true) + " → " + DescribeFont(_font, true));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("挂载中文后备字体失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the current _font if it already covers Chinese, counting fallbacks. Otherwise it
    /// prefers the game's main font when that covers Chinese, and falls back to the given
    /// candidate.
    /// </summary>
    private static void AdoptGameFont(TMP_FontAsset? candidate)
    {
        if (candidate == null) return;
        try
        {
            TMP_FontAsset? main = GetGameMainFont();
            if (_font == null || !HasChineseGlyphs(_font, true))
            {
                if (main != null && HasChineseGlyphs(main, true)) candidate = main;
                _font = candidate;
                _fontSourceName = string.IsNullOrEmpty(candidate.name) ? "(未命名)" : candidate.name;
            }
            // The first call after _root exists runs EnsureCjkFontFallback exactly once, since the
            // flag is set first. Every other call attaches the fallback, recomputes _fontChineseOk
            // and reapplies the font to existing texts.
            if (!_fontFallbackTried && _root != null)
            {
                _fontFallbackTried = true;
                EnsureCjkFontFallback();
            }
            else
            {
                AttachCjkFallbackToFont();
                // True also when a CJK asset exists at all, even if its attachment above failed
                // with a logged warning.
                _fontChineseOk = HasChineseGlyphs(_font, true) || _cjkFont != null;
                ApplyFontToExistingTexts();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("采用游戏字体失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks each UTF-16 code unit against three Unicode blocks. 2E80–9FFF spans CJK radicals, CJK
    /// symbols and punctuation, kana, and the unified ideographs. F900–FAFF holds the compatibility
    /// ideographs, and FF00–FFEF holds the halfwidth and fullwidth forms. A fullwidth comma alone
    /// therefore counts as CJK. Characters encoded as surrogate pairs are not matched.
    /// </summary>
    private static bool ContainsCjk(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if ((c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF))
                return true;
        }
        return false;
    }

    private static void ApplyUiFont(TMP_Text? label, string? text)
    {
        if (label == null || _font == null) return;
        // While Chinese support is unconfirmed, a label with CJK text keeps whatever font it had,
        // instead of being switched to a font that may draw blanks. Text without CJK is switched
        // regardless.
        if (!_fontChineseOk && ContainsCjk(text)) return;
        try
        {
            if (label.font != _font) label.font = _font;
            if (_font.material != null && label.fontSharedMaterial != _font.material) label.fontSharedMaterial = _font.material;
            label.SetAllDirty();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("设置界面字体失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The window's anchors leave a 6% margin on every side of _root. Its children are laid out as
    /// fixed-pixel bands measured from the window's top and bottom edges. The title takes the top
    /// 64 pixels, the tabs sit 66–120 from the top, the status area takes the bottom 158, and the
    /// scroll list fills the space between.
    /// </summary>
    private static void BuildWindow()
    {
        _window = new GameObject("PeakRecord_Window");
        RectTransform wrt = _window.AddComponent<RectTransform>();
        wrt.SetParent(_root!.transform, false);
        wrt.anchorMin = new Vector2(0.06f, 0.06f);
        wrt.anchorMax = new Vector2(0.94f, 0.94f);
        wrt.offsetMin = Vector2.zero;
        wrt.offsetMax = Vector2.zero;

        Image winImg = _window.AddComponent<Image>();
        winImg.color = new Color(0.07f, 0.07f, 0.08f, 0.98f);
        winImg.raycastTarget = true;

        GameObject titleBar = NewRect("Title", _window.transform);
        RectTransform trt = titleBar.GetComponent<RectTransform>();
        trt.anchorMin = new Vector2(0f, 1f); trt.anchorMax = new Vector2(1f, 1f); trt.pivot = new Vector2(0.5f, 1f);
        trt.offsetMin = new Vector2(0f, -64f); trt.offsetMax = Vector2.zero;
        AddImage(titleBar, new Color(0.12f, 0.12f, 0.14f, 1f));
        TMP_Text title = AddText(titleBar, "PEAK RECORD", 30f, TextAnchor.MiddleLeft);
        title.enableWordWrapping = false;
        title.overflowMode = TextOverflowModes.Ellipsis;
        SetOffsets(title.rectTransform, 0f, 0f, 24f, -8f, 720f, 48f);

        Button close = MakeButton(titleBar.transform, Loc.T("Close"), new Color(0.35f, 0.15f, 0.16f, 1f), CloseWindow, false);
        RectTransform crt = close.GetComponent<RectTransform>();
        // Anchored to the title bar's right middle: 140×44 pixels, 14 pixels in from the right
        // edge.
        crt.anchorMin = new Vector2(1f, 0.5f); crt.anchorMax = new Vector2(1f, 0.5f); crt.pivot = new Vector2(1f, 0.5f);
        crt.sizeDelta = new Vector2(140f, 44f); crt.anchoredPosition = new Vector2(-14f, 0f);

        GameObject tabsHost = NewRect("Tabs", _window.transform);
        _tabsHost = tabsHost;
        RectTransform tabsRect = tabsHost.GetComponent<RectTransform>();
        tabsRect.anchorMin = new Vector2(0f, 1f);
        tabsRect.anchorMax = new Vector2(1f, 1f);
        tabsRect.pivot = new Vector2(0.5f, 1f);
        tabsRect.offsetMin = new Vector2(0f, -120f);
        tabsRect.offsetMax = new Vector2(0f, -66f);
        // Forced width expansion with child control gives every tab added to _tabsHost an equal
        // share of the row, after 16-pixel side padding and 10-pixel gaps.
        HorizontalLayoutGroup tabsLayout = tabsHost.AddComponent<HorizontalLayoutGroup>();
        tabsLayout.spacing = 10f;
        tabsLayout.padding = new RectOffset(16, 16, 6, 6);
        tabsLayout.childForceExpandWidth = true;
        tabsLayout.childForceExpandHeight = true;
        tabsLayout.childControlWidth = true;
        tabsLayout.childControlHeight = true;

        _timelineHost = NewRect("Timeline", _window.transform);
        RectTransform timelineRect = _timelineHost.GetComponent<RectTransform>();
        timelineRect.anchorMin = new Vector2(0f, 1f);
        timelineRect.anchorMax = new Vector2(1f, 1f);
        timelineRect.pivot = new Vector2(0.5f, 1f);
        // The timeline band runs from 122 to 414 pixels below the top. It covers the same region
        // as the upper 292 pixels of the scroll list and starts inactive.
        timelineRect.offsetMin = new Vector2(0f, -414f);
        timelineRect.offsetMax = new Vector2(0f, -122f);
        AddImage(_timelineHost, new Color(0.1f, 0.1f, 0.13f, 0.98f));
        _timelineHost.SetActive(false);

        GameObject statusBar = NewRect("Status", _window.transform);
        RectTransform srt = statusBar.GetComponent<RectTransform>();
        srt.anchorMin = new Vector2(0f, 0f); srt.anchorMax = new Vector2(1f, 0f); srt.pivot = new Vector2(0.5f, 0f);
        srt.offsetMin = Vector2.zero; srt.offsetMax = new Vector2(0f, 158f);
        AddImage(statusBar, new Color(0.1f, 0.1f, 0.12f, 1f));

        GameObject statusLine = NewRect("StatusLine", statusBar.transform);
        RectTransform stline = statusLine.GetComponent<RectTransform>();
        stline.anchorMin = new Vector2(0f, 0f); stline.anchorMax = new Vector2(1f, 0f); stline.pivot = new Vector2(0.5f, 0f);
        // The status line is the bottom 72 pixels of the 158-pixel status bar. _liveText is placed
        // in the status bar's upper part with a larger bottom inset.
        stline.offsetMin = new Vector2(0f, 0f); stline.offsetMax = new Vector2(0f, 72f);
        AddImage(statusLine, new Color(0.14f, 0.14f, 0.17f, 1f));

        _statusText = AddText(statusLine, _status, 18f, TextAnchor.UpperLeft);
        SetStretch(_statusText.rectTransform, 16f, 6f, 16f, 6f);
        _statusText.color = new Color(0.95f, 0.9f, 0.65f, 1f);
        _statusText.overflowMode = TextOverflowModes.Ellipsis;
        _statusText.enableWordWrapping = true;

        _liveText = AddText(statusBar, "", 18f, TextAnchor.UpperLeft);
        SetStretch(_liveText.rectTransform, 16f, 80f, 16f, 8f);
        _liveText.color = new Color(0.7f, 0.85f, 0.7f, 1f);
        _liveText.overflowMode = TextOverflowModes.Ellipsis;
        _liveText.enableWordWrapping = true;

        GameObject scrollObj = NewRect("Scroll", _window.transform);
        RectTransform scrt = scrollObj.GetComponent<RectTransform>();
        _scrollHostRect = scrt;
        scrt.anchorMin = new Vector2(0f, 0f); scrt.anchorMax = new Vector2(1f, 1f);
        // The list sits 160 pixels above the bottom and 122 below the top. That leaves 2-pixel
        // gaps to the status bar, whose top is at 158, and to the tabs, whose bottom is at 120.
        scrt.offsetMin = new Vector2(0f, 160f); scrt.offsetMax = new Vector2(0f, -122f);

        GameObject viewport = NewRect("Viewport", scrollObj.transform);
        RectTransform vrt = viewport.GetComponent<RectTransform>();
        vrt.anchorMin = Vector2.zero; vrt.anchorMax = Vector2.one;
        vrt.offsetMin = new Vector2(12f, 8f);
        // The 26-pixel right inset keeps rows clear of the scrollbar, which occupies 6–20 pixels
        // in from the right edge.
        vrt.offsetMax = new Vector2(-26f, -8f);
        // RectMask2D clips rows that scroll outside the viewport rectangle.
        viewport.AddComponent<RectMask2D>();

        GameObject contentObj = NewRect("Content", viewport.transform);
        _content = contentObj.GetComponent<RectTransform>();
        _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        _content.offsetMin = Vector2.zero; _content.offsetMax = Vector2.zero;
        // Child height is controlled without forced expansion, so each row takes its own preferred
        // height. The ContentSizeFitter then sizes Content to the total. Because the pivot is at
        // the top, growth extends downward, and the ScrollRect's range tracks the number of rows.
        VerticalLayoutGroup vlg = contentObj.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 8f; vlg.padding = new RectOffset(2, 2, 2, 2);
        vlg.childAlignment = TextAnchor.UpperCenter;
        vlg.childControlWidth = true; vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
        ContentSizeFitter fitter = contentObj.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        _scroll = scrollObj.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.viewport = vrt;
        _scroll.horizontal = false;
        _scroll.vertical = true;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 30f;

        _scroll.verticalScrollbar = BuildListScrollbar(scrollObj.transform);
        // Permanent visibility keeps the scrollbar shown even when the content fits. The
        // viewport's fixed right inset then always matches the space it takes.
        _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

        AddListBorder(scrollObj.transform);

        // The scroller receives the ScrollRect, the list area used as its hover region, and the
        // canvas. All three are assigned after they exist, so this must stay the last step.
        _scroller = scrollObj.AddComponent<RecordMenuScroller>();
        _scroller.scroll = _scroll;
        _scroller.hoverArea = scrt;
        _scroller.canvas = _canvas;
    }

    /// <summary>
    /// The track is 14 pixels wide on the parent's right edge, inset 8 pixels at top and bottom.
    /// The sliding area is inset 2 more pixels on each side. The handle starts fully anchored, and
    /// the Scrollbar resizes it by rewriting its anchors from size and value. BottomToTop matches
    /// the vertical ScrollRect, where a value of 0 means the bottom. Navigation is None so keyboard
    /// or gamepad navigation never lands on the bar.
    /// </summary>
    private static Scrollbar BuildListScrollbar(Transform parent)
    {
        GameObject sbObj = NewRect("Scrollbar", parent);
        RectTransform sbrt = sbObj.GetComponent<RectTransform>();
        sbrt.anchorMin = new Vector2(1f, 0f);
        sbrt.anchorMax = new Vector2(1f, 1f);
        sbrt.pivot = new Vector2(1f, 0.5f);
        sbrt.offsetMin = new Vector2(-20f, 8f);
        sbrt.offsetMax = new Vector2(-6f, -8f);

        Image track = sbObj.AddComponent<Image>();
        track.color = new Color(0.12f, 0.13f, 0.16f, 0.95f);
        track.raycastTarget = true;

        GameObject slidingArea = NewRect("Sliding Area", sbObj.transform);
        RectTransform sarect = slidingArea.GetComponent<RectTransform>();
        sarect.anchorMin = Vector2.zero; sarect.anchorMax = Vector2.one;
        sarect.offsetMin = new Vector2(2f, 2f);
        sarect.offsetMax = new Vector2(-2f, -2f);

        GameObject handle = NewRect("Handle", slidingArea.transform);
        RectTransform hrt = handle.GetComponent<RectTransform>();
        hrt.anchorMin = Vector2.zero; hrt.anchorMax = Vector2.one;
        hrt.offsetMin = Vector2.zero; hrt.offsetMax = Vector2.zero;
        Image handleImg = handle.AddComponent<Image>();
        handleImg.color = new Color(0.42f, 0.55f, 0.72f, 0.95f);
        handleImg.raycastTarget = true;

        Scrollbar bar = sbObj.AddComponent<Scrollbar>();
        bar.handleRect = hrt;
        bar.targetGraphic = handleImg;
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        return bar;
    }

    /// <summary>
    /// Draws a 2-pixel frame inside the list area's edges. The top strip, for example, is anchored
    /// to y = 1 with offsetMin.y = −2 and offsetMax.y = 0, making it a 2-pixel band along the top.
    /// </summary>
    private static void AddListBorder(Transform parent)
    {
        var c = new Color(0.30f, 0.42f, 0.58f, 0.95f);
        AddBorderStrip(parent, "BorderTop", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -2f), Vector2.zero, c);
        AddBorderStrip(parent, "BorderBottom", new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 2f), c);
        AddBorderStrip(parent, "BorderLeft", new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(2f, 0f), c);
        AddBorderStrip(parent, "BorderRight", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-2f, 0f), Vector2.zero, c);
    }

    /// <summary>
    /// The strip's Image has raycasting off, so the frame drawn over the list edges never blocks
    /// clicks or wheel scrolling on the rows or the scrollbar beneath it.
    /// </summary>
    private static void AddBorderStrip(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
    {
        GameObject strip = NewRect(name, parent);
        RectTransform rt = strip.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
        Image img = strip.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
    }
}
