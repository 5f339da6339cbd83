using UnityEngine;

/// <summary>
/// Keeps a fast rigidbody from passing through thin colliders between physics steps: each step
/// casts from the last position to the new one and, on a hit, puts the body back just before
/// the hit. A deliberate jump (a scene transition, a teleport) calls
/// SynchronizeAfterSceneTransition so the jump itself is not taken for motion.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public sealed class DontGoThroughThings : MonoBehaviour
{
    [SerializeField] private LayerMask layerMask = ~0;
    [SerializeField, Range(0.01f, 1f)] private float skinWidth = 0.1f;
    private Rigidbody body;
    private Collider ownCollider;
    private Vector3 previousPosition;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        ownCollider = GetComponent<Collider>();
        previousPosition = body ? body.position : transform.position;
    }

    public void SynchronizeAfterSceneTransition()
    {
        previousPosition = body ? body.position : transform.position;
    }

    private void FixedUpdate()
    {
        if (!body) return;
        Vector3 step = body.position - previousPosition;
        float distance = step.magnitude;
        if (distance > 0.0001f && Physics.Raycast(previousPosition, step / distance, out RaycastHit hit, distance + skinWidth, layerMask, QueryTriggerInteraction.Ignore)
            && hit.collider != ownCollider)
        {
            body.position = hit.point - step / distance * skinWidth;
        }

        previousPosition = body.position;
    }
}
