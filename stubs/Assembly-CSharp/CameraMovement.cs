// Stand-in for the game's MainCameraMovement (puts the main camera at the eyes of the local or
// spectated character) with its static spectate target, and its FreeCam camera component.
using UnityEngine;

public class MainCameraMovement : MonoBehaviour
{
    public static Character specCharacter { get; set; }

    static MainCameraMovement()
    {
        StandInLoop.Resetting += () => specCharacter = null;
    }

    private void LateUpdate()
    {
        Character target = specCharacter != null ? specCharacter : Character.localCharacter;
        if (target == null || target.data == null) return;
        Vector3 look = target.data.lookDirection.sqrMagnitude > 0.0001f ? target.data.lookDirection : Vector3.forward;
        transform.SetPositionAndRotation(target.GetCameraPos(0f), Quaternion.LookRotation(look, Vector3.up));
    }
}

public class FreeCam : MonoBehaviour
{
}
