/*
 * Moves a physics character from keyboard and mouse input. Update reads input into moveInput and
 * time deadlines each frame, and FixedUpdate turns them into forces and velocities on the
 * Rigidbody. A downward sphere cast sets the ground state and refreshes the coyote deadline that
 * Update's jump check reads. A right-click dash overwrites horizontal velocity until dashEndAt,
 * and HandleMovement stands aside while it runs.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Animator))]
public class S4RigidbodyController : MonoBehaviour
{
    [Header("Movement")]
    public float moveSpeed = 8f;
    public float sprintSpeed = 11f;
    public float acceleration = 30f;
    public float airControl = 0.4f;

    [Header("Jump")]
    public float jumpForce = 7f;
    public float coyoteTime = 0.12f;
    public float jumpBuffer = 0.12f;

    [Header("Dash")]
    public float dashForce = 20f;
    public float dashDuration = 0.15f;
    public float dashCooldown = 0.4f;

    [Header("Ground Check")]
    public float groundRadius = 0.25f;
    public float groundDistance = 0.3f;
    public LayerMask groundMask = ~0;

    [Header("Refs")]
    public Transform cameraTransform;
    public Transform groundCheck;

    [Header("Debug")]
    public bool debugGround = false;

    private Rigidbody rb;
    private Animator animator;

    /// <summary>
    /// These are absolute Time.time deadlines. A jump needs Time.time below coyoteUntil, and a dash
    /// needs it at or above dashReadyAt.
    /// </summary>
    private float coyoteUntil;
    private float jumpBufferedUntil;
    private float dashEndAt;
    private float dashReadyAt;
    private bool isDashing;
    private bool grounded;
    private Vector3 moveInput;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        animator = GetComponent<Animator>();

        if (!cameraTransform)
            cameraTransform = Camera.main ? Camera.main.transform : null;

        rb.freezeRotation = true;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        Debug.Log("SPACE OK");

    if (Input.GetButtonDown("Jump"))
        Debug.Log("JUMP BUTTON OK");
        HandleInput();
        UpdateAnimator();
    }

    private void FixedUpdate()
    {
        // CheckGround runs first so that HandleMovement's control factor uses this step's ground
        // state.
        CheckGround();
        HandleMovement();
        HandleDash();
    }

    private void HandleInput()
    {
        float h = Input.GetAxisRaw("Horizontal");
        float v = Input.GetAxisRaw("Vertical");

        Vector3 forward = cameraTransform ? cameraTransform.forward : transform.forward;
        Vector3 right = cameraTransform ? cameraTransform.right : transform.right;

        // Flattening before normalizing keeps walking speed when the camera is pitched, so a
        // forward of (0, -0.6, 0.8) becomes (0, 0, 1).
        forward.y = 0;
        right.y = 0;
        forward.Normalize();
        right.Normalize();

        moveInput = forward * v + right * h;
        // Diagonal input (1, 1) has length of about 1.41 and is scaled back to 1, while partial
        // analog input below 1 keeps its size.
        if (moveInput.sqrMagnitude > 1f) moveInput.Normalize();

        // Jump fires on a Space press only while grounded or within coyoteTime of leaving the
        // ground, so there is no jump mid-air.
        if (Input.GetKeyDown(KeyCode.Space) && Time.time < coyoteUntil)
        {
            HandleJump();
        }

        // The cooldown counts from the start of the dash. With the defaults, a new dash can begin
        // 0.4 s after the last began, which is 0.25 s after it ended.
        if (Input.GetMouseButtonDown(1) && Time.time >= dashReadyAt)
        {
            isDashing = true;
            dashEndAt = Time.time + dashDuration;
            dashReadyAt = Time.time + dashCooldown;
            animator.SetTrigger("Dash");
        }
    }

    private void CheckGround()
    {
        if (!groundCheck)
        {
            grounded = false;
            return;
        }

        RaycastHit hit;
        grounded = Physics.SphereCast(
            groundCheck.position,
            groundRadius,
            Vector3.down,
            out hit,
            groundDistance,
            groundMask,
            QueryTriggerInteraction.Ignore
        );

        if (debugGround)
        {
            Debug.DrawRay(groundCheck.position, Vector3.down * groundDistance, grounded ? Color.green : Color.red);
        }

        // Each grounded step pushes the deadline forward, so it lapses coyoteTime after the last
        // grounded step.
        if (grounded) coyoteUntil = Time.time + coyoteTime;
    }

    private void HandleMovement()
    {
        if (isDashing) return;

        float speed = Input.GetKey(KeyCode.LeftShift) ? sprintSpeed : moveSpeed;
        Vector3 targetVel = moveInput * speed;

        Vector3 vel = rb.linearVelocity;
        // Only horizontal velocity is steered, and vertical velocity from gravity and jumps is
        // left alone.
        Vector3 deltaVel = targetVel - new Vector3(vel.x, 0, vel.z);

        float control = grounded ? 1f : airControl;
        // The force grows with the gap. Starting at rest toward 8 m/s, the first step applies 240
        // m/s² on the ground, or 96 in the air with airControl 0.4.
        rb.AddForce(deltaVel * acceleration * control, ForceMode.Acceleration);

        // With no input on the ground, horizontal speed is also cut to 85% every physics step, on
        // top of the force pulling it toward zero.
        if (moveInput.sqrMagnitude < 0.001f && grounded)
        {
            Vector3 v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(v.x * 0.85f, v.y, v.z * 0.85f);
        }

        if (moveInput.sqrMagnitude > 0.01f)
        {
            Quaternion lookRot = Quaternion.LookRotation(moveInput);
            // At 0.02 s steps the fraction is 0.3, so each step closes 30% of the remaining turn.
            transform.rotation = Quaternion.Slerp(transform.rotation, lookRot, Time.fixedDeltaTime * 15f);
        }
    }

    private void HandleJump()
    {
        jumpBufferedUntil = 0f;
        coyoteUntil = 0f;

        // Clearing vertical velocity first gives the same jump whether the body was falling inside
        // the coyote window or standing.
        rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
        rb.AddForce(Vector3.up * jumpForce, ForceMode.Impulse);

        animator.SetTrigger("Jump");
    }

    private void HandleDash()
    {
        if (!isDashing) return;

        if (Time.time <= dashEndAt)
        {
            // The dash follows the current moveInput and holds vertical velocity at zero. With no
            // movement input, the dash holds the body still.
            rb.linearVelocity = new Vector3(moveInput.x, 0, moveInput.z) * dashForce;
        }
        else
        {
            isDashing = false;
        }
    }

    private void UpdateAnimator()
    {
        animator.SetBool("IsMoving", moveInput.sqrMagnitude > 0.01f);
        animator.SetBool("Grounded", grounded);
        animator.SetBool("IsDashing", isDashing);
        animator.SetFloat("VerticalVelocity", rb.linearVelocity.y);
    }
}
