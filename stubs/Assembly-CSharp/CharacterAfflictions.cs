// Stand-in for the game's CharacterAfflictions (the status array and the list of timed
// afflictions of one character) and the Peak.Afflictions.Affliction base class.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Curse,
        Drowsy,
        Weight,
        Hot,
        Thorns,
        Spores,
        Web,
        Arrow,
        Stone,
        Snare
    }

    public const int StatusCount = 15;

    public Character character;
    public float[] currentStatuses = new float[StatusCount];
    public List<Affliction> afflictionList = new List<Affliction>();
    public Color colorInjury = new Color(0.85f, 0.25f, 0.25f);
    public Color colorHunger = new Color(0.9f, 0.6f, 0.2f);
    public Color colorCold = new Color(0.45f, 0.75f, 1f);
    public Color colorPoison = new Color(0.55f, 0.85f, 0.25f);
    public Color colorCrab = new Color(0.95f, 0.45f, 0.35f);
    public Color colorCurse = new Color(0.55f, 0.25f, 0.7f);
    public Color colorDrowsy = new Color(0.75f, 0.55f, 0.9f);
    public Color colorWeight = new Color(0.6f, 0.45f, 0.3f);
    public Color colorHot = new Color(1f, 0.4f, 0.1f);
    public Color colorThorns = new Color(0.35f, 0.6f, 0.3f);
    public Color colorSpores = new Color(0.8f, 0.7f, 0.5f);
    public Color colorWeb = new Color(0.85f, 0.85f, 0.85f);
    public Color colorArrow = new Color(0.7f, 0.5f, 0.3f);
    public Color colorStone = new Color(0.62f, 0.62f, 0.72f);
    public Color colorSnare = new Color(0.5f, 0.4f, 0.35f);

    public float statusSum
    {
        get
        {
            float sum = 0f;
            for (int i = 0; i < currentStatuses.Length; i++) sum += currentStatuses[i];
            return sum;
        }
    }

    private void Awake()
    {
        character = GetComponent<Character>();
        currentStatuses = new float[StatusCount];
        afflictionList = new List<Affliction>();
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public float GetStatusCap(STATUSTYPE statusType)
    {
        return 1f;
    }

    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + amount, 0f, GetStatusCap(statusType));
    }

    public void ClearAllStatus(bool excludeCurse, bool sendRpc)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Curse) continue;
            currentStatuses[i] = 0f;
        }
    }

    public void RemoveAffliction(Affliction affliction, bool immediate, bool fromRpc)
    {
        if (afflictionList.Remove(affliction)) affliction.OnRemoved();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!character.IsLocal) return;
        float dt = Time.deltaTime;
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction affliction = afflictionList[i];
            if (affliction.bonusTime > 0f) affliction.bonusTime -= dt;
            else affliction.timeElapsed += dt;
            if (affliction.timeElapsed >= affliction.totalTime) RemoveAffliction(affliction, true, false);
            else affliction.UpdateEffect();
        }
    }
}

namespace Peak.Afflictions
{
    [Serializable]
    public class Affliction
    {
        public float totalTime;
        public float timeElapsed;
        public float bonusTime;

        public virtual void UpdateEffect()
        {
        }

        public virtual void OnRemoved()
        {
        }
    }
}
