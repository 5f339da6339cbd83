/*
 * Checks for obstacles by testing a sphere placed ahead of the parent transform, and searches for
 * a clear heading when that test fails. The probe starts at the front of the body, and both its
 * distance ahead and its size grow with the speed passed in. IsObstacleAhead stores its result,
 * and DrawGizmo colours its sphere by that stored result. FindAWay turns four candidate headings
 * step by step until one of them has a clear probe.
 */
using UnityEngine;
namespace FishAlive
{
    public class Avoidance
    {
        Vector3 _startPosLocal;
        float _radius;
        float _castDistance;
        RaycastHit _hit;
        bool _lastCastCheck;
        public bool drawDebug=true;
        public Transform Parent{get;set;}
        public bool Avoiding { get; set; }
        public Avoidance(float bodyRadius, Transform parent)
        {
            // Dividing by the z scale cancels the scaling that TransformPoint applies, so the
            // probe starts about bodyRadius ahead of the pivot.
            _startPosLocal = new Vector3(0, 0, bodyRadius / parent.localScale.z);
            _castDistance = 0.6f * bodyRadius + 0.46f;
            _radius = Mathf.Abs(bodyRadius*2);
            Parent = parent;
            _lastCastCheck = false;
        }
        /// <summary>
        /// Example: bodyRadius 0.5 gives _radius 1, so at speed 2 the probe radius is 0.5 + 0.2 =
        /// 0.7.
        /// </summary>
        private float RadiusCheck(float objSpeed)
        {
            return _radius * 0.5f + objSpeed * 0.1f;
        }
        public void DrawGizmo(float objSpeed)
        {
            if (!drawDebug)
            {
                return;
            }
            // The colour shows the result of the last IsObstacleAhead call, so it is only current
            // if that call ran first in the same frame.
            Vector3 castPoint = Parent.TransformPoint(_startPosLocal)+ Parent.forward * (_castDistance * objSpeed);
            if (_lastCastCheck)
            {
                Gizmos.color = Color.red;
            }
            else
            {
                Gizmos.color = Color.green;
            }
            Gizmos.DrawWireSphere(castPoint, RadiusCheck(objSpeed));
        }
        public bool IsObstacleAhead(float objSpeed)
        {
            Vector3 start = Parent.TransformPoint(_startPosLocal);
            // Layer mask 1 limits the test to layer 0, so colliders on other layers are never
            // counted as obstacles.
            _lastCastCheck = Physics.CheckSphere(start + _castDistance * objSpeed * Parent.forward, RadiusCheck(objSpeed), 1);
            return _lastCastCheck;
        }
        public (bool,Vector3, int) FindAWay(float objSpeed)
        {
            Vector3[] forwards = new Vector3[4];
            for (int i = 0;i< forwards.Length;i++)
            {
                forwards[i] = Parent.forward;
            }
            bool flag = false;
            // Returned as a reverse heading if no candidate is found clear after every round.
            Vector3 forward = -Parent.forward;
            int times = 5;
            int count = 0;
            float angle = 20;
            // The four candidates turn left, right, and pitch about the parent's up and right
            // axes, taken once at call time.
            Quaternion[] rotations = new Quaternion[4] {
                Quaternion.AngleAxis(angle,Parent.up),
                Quaternion.AngleAxis(-angle,Parent.up),
                Quaternion.AngleAxis(angle,Parent.right),
                Quaternion.AngleAxis(-angle,Parent.right) };
            Vector3 origin=Parent.TransformPoint(_startPosLocal);
                do
                {
                for(int i=0;i< forwards.Length; i++)
                {
                    // Rotations add up each round, so round k tests 20·k degrees off forward, up
                    // to 100 degrees after five rounds.
                    forwards[i] = rotations[i] * forwards[i];
                    flag = !Physics.CheckSphere(origin + _castDistance * objSpeed * forwards[i], RadiusCheck(objSpeed), 1);
                    if (flag)
                    {
                        if (drawDebug)
                        {
                            Debug.DrawRay(origin, _castDistance * objSpeed * forwards[i], Color.green, 0.2f);
                        }
                        forward = forwards[i];
                        flag = true;
                        break;
                    }
                    if (drawDebug)
                    {
                        Debug.DrawRay(origin, _castDistance * objSpeed * forwards[i], Color.red, 0.2f);
                    }
                }
                count++;
            }
            while (!flag && count < times);
            // The count is the round that succeeded, or 5 if none did.
            return (flag,forward,count);
        }
    }
}
