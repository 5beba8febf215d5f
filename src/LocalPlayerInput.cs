/*
 * Reads keyboard state each frame and turns it into a move intent for the PlayerMotor on the same
 * object, with reset and quit keys, and draws a fixed on-screen help panel. The intent is zeroed
 * when there is no keyboard, when the window loses focus and when the component is disabled, so
 * the motor does not keep moving on stale input.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    [RequireComponent(typeof(PlayerMotor))]
    public sealed class LocalPlayerInput : MonoBehaviour
    {
        PlayerMotor motor;
        GUIStyle titleStyle;
        GUIStyle bodyStyle;

        void Awake()
        {
            motor = GetComponent<PlayerMotor>();
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                motor.SubmitMoveIntent(Vector2.zero);
                return;
            }
            // Each axis is the difference of two 0-or-1 terms, so opposing keys cancel to 0;
            // holding D and W gives (1, 1), which the motor then clamps to length 1.
            float horizontal = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f)
                - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
            float vertical = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f)
                - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
            motor.SubmitMoveIntent(new Vector2(horizontal, vertical));
            // wasPressedThisFrame fires once per press, so holding R resets only once.
            if (keyboard.rKey.wasPressedThisFrame)
            {
                motor.ResetToSpawn();
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                Application.Quit();
            }
        }

        void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                motor.SubmitMoveIntent(Vector2.zero);
            }
        }

        void OnDisable()
        {
            if (motor != null)
            {
                motor.SubmitMoveIntent(Vector2.zero);
            }
        }

        void OnGUI()
        {
            // Styles are built lazily inside OnGUI because GUI.skin is only accessible during GUI
            // calls; after the first call they are reused.
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 24,
                    fontStyle = FontStyle.Bold
                };
                titleStyle.normal.textColor = new Color(0.45f, 0.9f, 0.94f);
                bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 16 };
            }
            GUI.Box(new Rect(18f, 18f, 370f, 116f), GUIContent.none);
            GUI.Label(new Rect(34f, 29f, 340f, 32f), "LABSCAVS", titleStyle);
            GUI.Label(new Rect(34f, 65f, 340f, 24f), "3D movement playground", bodyStyle);
            GUI.Label(new Rect(34f, 96f, 340f, 24f), "WASD / Arrows  Move    R  Reset    Esc  Exit", bodyStyle);
            GUI.Label(new Rect(22f, Screen.height - 38f, 620f, 26f), "Temporary graybox. Try the walls and the orange obstacles.", bodyStyle);
        }
    }
}
