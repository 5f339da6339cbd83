/*
 * Keeps a queue of recent motion segments, each a direction and a length, limited both by an item
 * capacity and by a total length. Add records the newest segment as Head and drops the oldest ones
 * until both limits hold again. Tail holds the segment most recently removed, or the first one
 * added before any removal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FishAlive
{
    class MotionBendTracking
    {
        Queue<MotionData> _queue;
        public struct MotionData
        {
            public Vector3 direction;
            public float length;
            public MotionData(Vector3 dir,float len)
            {
                direction = dir;
                length = len;
            }
        }
        public int Count => _queue.Count;
        public int Capacity => _capacity;
        int _capacity;
        public float trackingLength = 10;
        public float totalLength;
        public MotionData Head;
        public MotionData Tail;
        bool _first = true;
        public MotionBendTracking(int capacity=256)
        {
            // A capacity below 1 is replaced with 10.
            if (capacity < 1) capacity = 10;
            _capacity = capacity;
            _queue = new Queue<MotionData>(capacity);
            Head.direction = Vector3.forward;
            Tail.direction = Vector3.forward;
            Head.length = 0.01f;
            Tail.length = 0.01f;
        }
        public void Add(Vector3 dir,float len)
        {
            // Zero or negative lengths are ignored, so totalLength only grows.
            if (len <= 0)
            {
                return;
            }
            if (_queue.Count == _capacity)
            {
                RemoveOldest();
            }
            Head = new MotionData(dir, len);
            _queue.Enqueue(Head);
            if (_first)
            {
                Tail = Head;
                _first = false;
            }
            totalLength += len;
            if (totalLength > trackingLength)
            {
                // Example: with trackingLength 10, adding 4, 4, 4 gives 12, so one segment of 4 is
                // removed, leaving 8. A single segment longer than trackingLength removes itself
                // and leaves the queue empty.
                while (_queue.Count > 0&& (totalLength > trackingLength))
                {
                    RemoveOldest();
                }
            }
        }
        void RemoveOldest()
        {
            if (_queue.Count == 0)
            {
                throw new InvalidOperationException("The buffer is empty.");
            }
            Tail = _queue.Dequeue();
            totalLength -= Tail.length;
        }
    }
}
