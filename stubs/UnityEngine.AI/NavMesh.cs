// Stand-in for UnityEngine.AI: a navmesh of flat walkable ground at y = 0, and agents that walk straight to their destination each frame step.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        // the ground point below or above, found when within maxDistance
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored, and the whole plane at y = 0 counts as walkable.
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Mathf.Abs(sourcePosition.y) <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float stoppingDistance;
        public bool updateRotation = true;
        public int areaMask = -1;

        public Vector3 velocity { get; private set; }

        public Vector3 destination { get; private set; }

        public bool hasPath { get; private set; }

        // paths are found at once
        public bool pathPending
        {
            get { return false; }
        }

        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathInvalid;

        public bool isOnNavMesh
        {
            get { return enabled && NavMesh.SamplePosition(transform.position, out _, 0.5f, areaMask); }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = new Vector3(target.x, 0f, target.z);
            hasPath = true;
            pathStatus = NavMeshPathStatus.PathComplete;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            // targetPosition is ignored; Unity may find a path to it partial or invalid.
            path.status = isOnNavMesh ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return isOnNavMesh;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        // walks toward the destination at its speed and stops within stoppingDistance
        internal void Move(float deltaTime)
        {
            Vector3 toGo = destination - transform.position;
            float distance = toGo.magnitude;
            if (!hasPath || distance <= stoppingDistance + 1e-4f)
            {
                hasPath = false;
                velocity = Vector3.zero;
                return;
            }
            Vector3 direction = toGo / distance;
            // Moves at full speed along a straight line; a Unity agent accelerates and steers
            // around obstacles.
            float step = Mathf.Min(speed * deltaTime, distance - stoppingDistance);
            transform.position += direction * step;
            velocity = deltaTime > 0f ? direction * (step / deltaTime) : Vector3.zero;
            if (updateRotation && step > 0f) transform.rotation = Quaternion.LookRotation(new Vector3(direction.x, 0f, direction.z));
        }
    }
}
