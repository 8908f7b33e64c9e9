using System;
using System.IO;
using System.Reflection;
using GalriDex;
using UnityEngine;
using Xunit;

namespace DuelDesChateaux.Tests
{
    /// <summary>The reusable scripts through the stand-in's player loop, one fixed step (0.02 s) a frame.</summary>
    public class ReusableScriptsTests
    {
        /// <summary>
        /// Each frame defaults to 0.02 s, one fixed step.
        /// </summary>
        static void Run(int frames, float frameTime = 0.02f) { for (int i = 0; i < frames; i++) StandInPlayer.Frame(frameTime); }

        /// <summary>
        /// Compares vectors by the length of their difference, within 0.01 by default.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"attendu {expected}, obtenu {actual}");

        [Fact]
        public void ControllerMovesWithTheCameraJumpsOnlyFromTheGroundAndDashesWithCooldown()
        {
            StandInPlayer.Reset();
            var view = new GameObject("Main Camera", typeof(Camera));
            // A yaw of 90° makes the camera face +x.
            view.transform.rotation = Quaternion.Euler(0, 90, 0);
            var player = new GameObject("Player");
            var controller = player.AddComponent<S4RigidbodyController>();
            var feet = new GameObject("GroundCheck");
            feet.transform.SetParent(player.transform, false);
            // The ground probe sits 0.3 above the player's origin and is assigned before the first
            // frame.
            feet.transform.localPosition = new Vector3(0, 0.3f, 0);
            controller.groundCheck = feet.transform;
            var body = player.GetComponent<Rigidbody>();
            var animator = player.GetComponent<Animator>();
            // Horizontal velocity only, so jumps and falls do not affect the speed checks.
            Vector3 Flat() => new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z);

            // Camera looks along +x, so forward + right is (+x, -z), held to walking speed.
            Input.SetAxis("Horizontal", 1);
            Input.SetAxis("Vertical", 1);
            Run(30);
            // The diagonal input is normalized: walking speed 8 is split evenly, about 5.66 on
            // each axis.
            Near(new Vector3(1, 0, -1) * (8 / MathF.Sqrt(2)), Flat());
            // The player turns to face its movement, the unit vector (1, 0, -1)/√2.
            Near(new Vector3(1, 0, -1) * (1 / MathF.Sqrt(2)), player.transform.forward);
            Assert.True(animator.GetBool("Grounded"));

            // Space is also the Jump button.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Input.SetKey(KeyCode.Space, true);
            Run(1);
            Console.SetOut(console);
            Assert.Contains("JUMP BUTTON OK", log.ToString());
            Input.SetKey(KeyCode.Space, false);
            // After 45 frames, 0.9 s, the player is past the top of the jump: still above 1 and
            // falling.
            Run(45);
            Assert.False(animator.GetBool("Grounded"));
            Assert.True(body.linearVelocity.y < 0 && player.transform.position.y > 1);
            // A press in the air is refused: only gravity acts.
            float falling = body.linearVelocity.y;
            Input.SetKey(KeyCode.Space, true);
            Run(2);
            Input.SetKey(KeyCode.Space, false);
            // Two frames of gravity alone: from -3.0, for example, the velocity reaches -3.0 - 2 ×
            // 9.81 × 0.02 ≈ -3.392, compared to 3 decimals.
            Assert.Equal(falling - 2 * 9.81f * 0.02f, body.linearVelocity.y, 3);
            // Steps one frame at a time until the player is down, at most 200 frames, then runs
            // one more before Grounded is read.
            for (int i = 0; i < 200 && player.transform.position.y > 0; i++) Run(1);
            Run(1);
            Assert.True(animator.GetBool("Grounded"));

            // Holds the right mouse button for one frame, reads IsDashing straight after it and
            // then runs the extra frames.
            bool Dash(int framesAfter)
            {
                Input.SetMouseButton(1, true);
                Run(1);
                Input.SetMouseButton(1, false);
                bool dashing = animator.GetBool("IsDashing");
                Run(framesAfter);
                return dashing;
            }
            // Presses at 0, 0.28 s (cooldown 0.4 s from the start of the dash) and 0.42 s.
            Assert.True(Dash(3));
            // Dash speed 20 along the same diagonal, about 14.14 on each axis.
            Near(new Vector3(1, 0, -1) * (20 / MathF.Sqrt(2)), Flat());
            Run(10);
            Assert.False(animator.GetBool("IsDashing"));
            // The clock is at 1 + 3 + 10 = 14 frames, 0.28 s, still inside the cooldown.
            Assert.False(Dash(6));
            // Now at 14 + 1 + 6 = 21 frames, 0.42 s, just past the cooldown.
            Assert.True(Dash(0));
        }

        [Fact]
        public void CameraOrbitsTheTargetWithPitchClamped()
        {
            StandInPlayer.Reset();
            var target = new GameObject("Target");
            target.transform.position = new Vector3(1, 0, 2);
            var orbit = new GameObject("Camera").AddComponent<S4StyleCamera>();
            orbit.target = target.transform;
            orbit.sensitivity = 8;
            // 8° a frame per unit of axis, whatever the frame time: yaw 90°, pitch pushed far down
            // then far up.
            Input.SetAxis("Mouse X", 2.25f);
            Input.SetAxis("Mouse Y", -5);
            Run(2);
            // Five frames in all, so yaw turns 5 × 8 × 2.25 = 90° although the frame times differ;
            // pitch would move 5 × 8 × 5 = 200°.
            Run(3, 0.005f);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Near(new Vector3(1 - 0.1144f, 3.3981f, 2), orbit.transform.position);
            // Forward points 60° below the horizon (y = -sin 60°), where the pitch clamp stopped
            // it.
            Near(new Vector3(0.5f, -0.866f, 0), orbit.transform.forward);
            Input.SetAxis("Mouse X", 0);
            Input.SetAxis("Mouse Y", 5);
            // Ten frames up would add 400°; forward stops about 40° above the horizon, with sin
            // 40° ≈ 0.6428.
            Run(10);
            Near(new Vector3(0.766f, 0.6428f, 0), orbit.transform.forward);
        }

        [Fact]
        public void SpineProxyKeepsTheStartOffsetAndIdlesWithoutOriginal()
        {
            StandInPlayer.Reset();
            var original = new GameObject("Spine");
            original.transform.rotation = Quaternion.Euler(0, 10, 0);
            var copy = new GameObject("Spine copy");
            copy.transform.rotation = Quaternion.Euler(0, 40, 0);
            // Kept inactive while the private originalSpine field is set by reflection, so the
            // field is in place before the component is enabled.
            copy.SetActive(false);
            var proxy = copy.AddComponent<SpineProxy>();
            typeof(SpineProxy).GetField("originalSpine", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(proxy, original.transform);
            copy.SetActive(true);
            // Rotated after the start offset was taken, giving the next frame something to copy.
            copy.transform.rotation = Quaternion.Euler(30, 120, 0);
            Run(1);
            // Euler(30, 120, 0) * Euler(0, -30, 0), the start offset applied after the copy.
            Near(new Vector3(0.8995f, -0.433f, 0.058f), original.transform.forward);

            // Error output is captured to show that a proxy without an original logs nothing.
            TextWriter console = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                var alone = new GameObject("Spine alone");
                alone.AddComponent<SpineProxy>();
                alone.transform.rotation = Quaternion.Euler(0, 45, 0);
                Run(2);
                // Its own rotation is left as set: forward at a yaw of 45°.
                Near(new Vector3(0.7071f, 0, 0.7071f), alone.transform.forward);
            }
            finally { Console.SetError(console); }
            Assert.Equal("", errors.ToString());
        }
    }
}
