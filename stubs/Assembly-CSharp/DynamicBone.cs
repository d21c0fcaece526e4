// Stand-in for DynamicBone, the spring-bone library the game ships: bones under m_Root lag behind
// their rest pose and spring back; far from the reference object the update is skipped.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public float m_Damping = 0.2f;
    public bool m_DistantDisable;
    public Transform m_ReferenceObject;
    public float m_DistanceToObject = 20f;
    private readonly List<Transform> _bones = new List<Transform>();
    private readonly List<Vector3> _restPositions = new List<Vector3>();
    private readonly List<Vector3> _positions = new List<Vector3>();
    private float _elapsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_Root == null) m_Root = transform;
        foreach (Transform bone in m_Root.GetComponentsInChildren<Transform>(true))
        {
            if (bone == m_Root) continue;
            _bones.Add(bone);
            _restPositions.Add(bone.localPosition);
            _positions.Add(bone.position);
        }
    }

    private void LateUpdate()
    {
        if (m_DistantDisable && m_ReferenceObject != null
            && Vector3.Distance(m_ReferenceObject.position, transform.position) > m_DistanceToObject) return;
        _elapsed += Time.deltaTime;
        if (m_UpdateRate <= 0f || _elapsed < 1f / m_UpdateRate) return;
        _elapsed = 0f;
        for (int i = 0; i < _bones.Count; i++)
        {
            if (_bones[i] == null) continue;
            Vector3 rest = _bones[i].parent.TransformPoint(_restPositions[i]);
            // Each step only pulls each bone a fixed 1 - m_Damping of the way toward its rest
            // point. The library's DynamicBone also simulates inertia, elasticity, stiffness,
            // gravity and colliders, which this stub lacks.
            _positions[i] = Vector3.Lerp(_positions[i], rest, 1f - m_Damping);
            _bones[i].position = _positions[i];
        }
    }
}
