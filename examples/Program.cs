/*
 * Sets up a camera object and a player object, then scripts keyboard and mouse input over runs of
 * 1/60-second frames. After each phase it prints the player's position, horizontal speed, facing,
 * animator parameters and the camera's angles and offset. Each input stays set until a later line
 * changes it, so the forward axis stays at 1 until the release phase. A last part links two bones
 * through a private field and prints the angle between them before and after the copy turns.
 */
using System;
using System.Reflection;
using GalriDex;
using UnityEngine;

namespace DuelDesChateaux.Examples
{
    /// <summary>
    /// The reusable scripts in one scene: a player (S4RigidbodyController) with its orbiting camera
    /// (S4StyleCamera) fed keyboard and mouse input frame by frame, then a pair of bones (SpineProxy).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Read by Frames for its printout, so Main sets both before the first call.
        /// </summary>
        static GameObject player, view;

        static void Main()
        {
            view = new GameObject("Main Camera");
            view.AddComponent<Camera>();
            var orbit = view.AddComponent<S4StyleCamera>();
            player = new GameObject("Player");
            // RequireComponent brings the Rigidbody and the Animator; Awake takes Camera.main.
            var controller = player.AddComponent<S4RigidbodyController>();
            // A child 0.3 units above the player's origin, so the ground check moves with the
            // player.
            var feet = new GameObject("GroundCheck");
            feet.transform.SetParent(player.transform, false);
            feet.transform.localPosition = new Vector3(0, 0.3f, 0);
            controller.groundCheck = feet.transform;
            orbit.target = player.transform;

            Input.SetAxis("Vertical", 1);
            Frames(30, "Marche avant 0,5 s");
            Input.SetKey(KeyCode.LeftShift, true);
            Frames(30, "Sprint 0,5 s");
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetAxis("Mouse X", 0.45f);
            Input.SetAxis("Mouse Y", -0.1f);
            Frames(30, "Souris 0,5 s (90° à droite, 20° vers le bas), toujours en avant");
            Input.SetAxis("Mouse X", 0);
            Input.SetAxis("Mouse Y", 0);
            Tap(KeyCode.Space, 0, "Saut (l'impulsion attend le pas physique suivant)");
            Frames(20, "En l'air +0,35 s");
            Tap(KeyCode.Space, 0, "Second saut en l'air, refusé");
            // Steps single frames until the player's height reaches 0 or below, capped at 200
            // frames (about 3.3 s), so the landing report comes right after touchdown.
            for (int i = 0; i < 200 && player.transform.position.y > 0; i++) StandInPlayer.Frame(1f / 60);
            Frames(1, "Atterrissage");
            // The dash labels count frames after the tap's own frame: 8 frames are 0.13 s, 8 + 6 =
            // 14 are 0.23 s, the next tap is frame 15 (0.25 s), and 9 more plus that tap give 25
            // frames, about 0.42 s.
            Tap(KeyCode.None, 1, "Dash (clic droit)");
            Frames(8, "Dash +0,13 s");
            Frames(6, "Dash fini +0,23 s");
            Tap(KeyCode.None, 1, "Clic droit à +0,25 s, recharge en cours");
            Frames(9, null);
            Tap(KeyCode.None, 1, "Clic droit à +0,42 s, recharge finie");
            Input.SetAxis("Vertical", 0);
            Frames(30, "Relâché 0,5 s");

            var original = new GameObject("Spine (original)");
            original.transform.rotation = Quaternion.Euler(10, 0, 0);
            var copy = new GameObject("Spine (copie)");
            copy.transform.rotation = Quaternion.Euler(0, 30, 0);
            // As Unity's serialization would, the private field is set before Awake.
            copy.SetActive(false);
            var proxy = copy.AddComponent<SpineProxy>();
            typeof(SpineProxy).GetField("originalSpine", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(proxy, original.transform);
            copy.SetActive(true);
            Console.WriteLine($"Os : écart de départ {Gap(copy, original):F1}°");
            copy.transform.rotation = Quaternion.Euler(25, 80, -15);
            // One frame lets the proxy respond to the copy's new rotation before the gap is
            // measured again.
            StandInPlayer.Frame(1f / 60);
            Console.WriteLine($"Os : copie tournée, l'original suit (avant {original.transform.forward}), écart {Gap(copy, original):F1}°");
        }

        static void Frames(int count, string label)
        {
            for (int i = 0; i < count; i++) StandInPlayer.Frame(1f / 60);
            // A null label only advances time, as Main's silent wait uses.
            if (label == null) return;
            Vector3 p = player.transform.position, v = player.GetComponent<Rigidbody>().linearVelocity, f = player.transform.forward;
            var a = player.GetComponent<Animator>();
            Vector3 c = view.transform.position - p, cf = view.transform.forward;
            // Speed leaves out vertical velocity; the pitch is positive when the camera looks
            // down; c is the camera's offset from the player in world axes.
            Console.WriteLine($"{label} :\n  joueur {p}, vitesse {new Vector3(v.x, 0, v.z).magnitude:F2} m/s, face {Deg(Yaw(f))}°"
                + $"\n  animator IsMoving={a.GetBool("IsMoving")} Grounded={a.GetBool("Grounded")} IsDashing={a.GetBool("IsDashing")}"
                + $" VerticalVelocity={a.GetFloat("VerticalVelocity"):F2} Jump={a.GetBool("Jump")} Dash={a.GetBool("Dash")}"
                + $"\n  caméra yaw {Deg(Yaw(cf))}°, pitch {Deg(Mathf.Atan2(-cf.y, new Vector2(cf.x, cf.z).magnitude) * Mathf.Rad2Deg)}°, à {c} du joueur");
        }

        /// <summary>One frame with the key (or the mouse button) down, released after it.</summary>
        static void Tap(KeyCode key, int mouseButton, string label)
        {
            if (key != KeyCode.None) Input.SetKey(key, true); else Input.SetMouseButton(mouseButton, true);
            Frames(1, label);
            if (key != KeyCode.None) Input.SetKey(key, false); else Input.SetMouseButton(mouseButton, false);
        }

        /// <summary>
        /// Heading about the vertical axis: +z gives 0 and +x gives Atan2(1, 0) = 90.
        /// </summary>
        static float Yaw(Vector3 forward) => Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        /// <summary>
        /// Adding 0f turns a rounded −0 into +0, so −0.3 prints as 0, not -0.
        /// </summary>
        static float Deg(float angle) => MathF.Round(angle) + 0f;

        /// <summary>The angle of the rotation taking the copy's rotation to the original's.</summary>
        static float Gap(GameObject copy, GameObject original)
        {
            Quaternion q = Quaternion.Inverse(copy.transform.rotation) * original.transform.rotation;
            // q and −q are the same rotation, so |w| picks the smaller angle and keeps the result
            // within 0..180°; Min keeps Acos defined if |w| rounds above 1. Equal rotations give w
            // = 1, a gap of 0°.
            return 2 * (float)Math.Acos(Math.Min(1, Math.Abs(q.w))) * Mathf.Rad2Deg;
        }
    }
}
