// Stand-in for the game's HUD stamina bar (StaminaBar) and its per-status segments
// (BarAffliction), sized from the observed character every frame.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar;
    public RectTransform staminaBar;
    public RectTransform extraBarStamina;
    public BarAffliction[] afflictions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character observed = Character.observedCharacter;
        if (observed == null || observed.data == null) return;
        float full = fullBar.sizeDelta.x;
        float height = fullBar.sizeDelta.y;
        staminaBar.sizeDelta = new Vector2(full * Mathf.Clamp01(observed.data.currentStamina), height);
        extraBarStamina.sizeDelta = new Vector2(full * Mathf.Clamp01(observed.data.extraStamina), height);
        for (int i = 0; i < afflictions.Length; i++)
        {
            BarAffliction bar = afflictions[i];
            float value = bar.isPetrify
                ? observed.data.petrifyAmount / 100f
                : observed.refs.afflictions.GetCurrentStatus(bar.afflictionType);
            bar.size = full * Mathf.Clamp01(value);
            bar.rtf.sizeDelta = new Vector2(bar.size, height);
        }
    }
}

public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public bool isPetrify;
    public float size;
    public RectTransform rtf;
    public Image icon;
}
